using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using Newtonsoft.Json;
using System.Text;
using PelraLix;

namespace LorvoNo {
  internal class TransactionCode {
    internal string Code, ShortDesc, LongDesc;
  }

  internal class TransactionCodeDefaults {
    internal string TypeOfService, PlaceOfService, RevenueCode;
    internal bool Taxable;
    internal string Mod1, Mod2, Mod3, Mod4;
    internal string[] Serialize() {
      return new string[] { TypeOfService, PlaceOfService, RevenueCode, (Taxable ? "1" : "0"), Mod1, Mod2, Mod3, Mod4 };
    }
  }

  //-----------------------------------------------------------------

  internal abstract class CoreBase {

    protected string Server;
    protected string DbPath;

    //---------------------------------------------------------------

    public CoreBase(string server, string dbPath) {
      Server = server;
      DbPath = dbPath;
    }

    //---------------------------------------------------------------

    internal int MaxShortCPTDesc { get { return 40; } }
    internal int MaxLongCPTDesc { get { return 255; } }

    //---------------------------------------------------------------

    internal abstract int IntakeMedHistoryMinVersion { get; }

    internal abstract DbCon NewPracticeCon();
    internal abstract int ReturnCptRecords(IEnumerable<TransactionCode> codes);
    internal abstract void EnumRevenueCodes(Action<string, string> func);
    internal abstract string[] GetCPTLookupSections();
    internal abstract RegistrationInfo GetRegistrationInfo(string dbPath, Version clientVersion, string serialNo);
    internal abstract DbStmt GetEligibilityResultsData(DbCon con, int ediTransactionId);
    internal abstract string GetEnterprisePracticeKey();
    internal abstract string GetHashKeyCargo(bool shared);

    //---------------------------------------------------------------

    private byte[] HashKey, HashKeyShared;

    protected string GetHashKey(bool shared) {

      // Each key kind is fetched from the server once and kept for this instance's lifetime.
      if ((!shared && HashKey == null) || (shared && HashKeyShared == null)) {
        FhMessage msg = FhMessage.MakeRequest("GET.HASH.FOR.KEY").PushArg(shared);
        string cargo = GetHashKeyCargo(shared);
        // Optional cargo is sent as Base64 of its UTF-8 bytes.
        if (cargo != null)
          msg.PushArg(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cargo)));
        FhMessage reply = LorvoNo.SendReceiveRPC(Server, msg);
        if (reply.Type != "OK")
          throw new Exception("Unable to retrieve hash key from server (" + reply.ErrMessage + ")");
        if (shared)
          HashKeyShared = Convert.FromBase64String(reply.GetArg<string>(0));
        else
          HashKey = Convert.FromBase64String(reply.GetArg<string>(0));
      }

      // The decoded key has one byte fewer than the stored array. Each byte is the XOR of two
      // neighbours; for example, stored bytes 0x10 and 0x13 give 0x03.
      byte[] arr = shared ? HashKeyShared : HashKey;

      // this quick obfuscation avoids continuous transmission of hash key over the net
      byte[] key = new byte[arr.Length - 1];
      for (int i = 0; i < key.Length; i++)
        key[i] = (byte)(arr[i + 1] ^ arr[i]);
      // The XOR result is read as UTF-8 text.
      return System.Text.Encoding.UTF8.GetString(key);
    }

    //---------------------------------------------------------------

    internal class RegistrationInfo {
      internal string SerialNo, OldSerialNo;
      internal string PracticeName;
      internal string GtValue;
    }

  } // CoreBase

} // namespace LorvoNo
