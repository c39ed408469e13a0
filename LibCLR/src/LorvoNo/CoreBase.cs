using System;
using System.Collections.Generic;
using PelraLix;

namespace LorvoNo {
	internal abstract class CoreBase {
		// ---------[ nested classes ]---------------------------------

		internal class RegistrationInfo {
			internal string SerialNo;
			internal string OldSerialNo;
			internal string PracticeName;
			internal string GtValue;
		}

		// ---------[ fields ]-----------------------------------------
		protected string				Server	= null;
		protected string				DbPath	= null;
		private byte[]					HashKey	= null;
		private byte[]					HashKeyShared	= null;

		// ---------[ properties ]-------------------------------------
		internal int MaxShortCPTDesc { get { return 40; } }
		internal int MaxLongCPTDesc { get { return 255; } }
		internal abstract int IntakeMedHistoryMinVersion { get; }

		// ---------[ abstract functions ]-----------------------------
		internal abstract DbCon				NewPracticeCon ();
		internal abstract int				ReturnCptRecords (IEnumerable<TransactionCode> codes);
		internal abstract void				EnumRevenueCodes (Action<string, string> func);
		internal abstract string[]			GetCPTLookupSections ();
		internal abstract RegistrationInfo	GetRegistrationInfo (string dbPath, Version clientVersion, string serialNo);
		internal abstract DbStmt			GetEligibilityResultsData (DbCon con, int ediTransactionId);
		internal abstract string			GetEnterprisePracticeKey ();

		internal abstract string			GetHashKeyCargo (bool shared);

		// ---------[ constructors ]-----------------------------------
		public CoreBase (string server, string dbPath) {
			Server = server;
			DbPath = dbPath;
		}

		protected string GetHashKey (bool shared) {
			// Each key kind is fetched from the server once and then cached for the life of this
			// object.
			if (!shared && HashKey == null || shared && HashKeyShared == null) {
				FhMessage msg = FhMessage.MakeRequest("GET.HASH.FOR.KEY").PushArg(shared);
				string cargo = GetHashKeyCargo(shared);
				// Cargo is sent base64-encoded from UTF-8. When it is null the argument is left
				// out.
				if (cargo != null)
					msg.PushArg(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cargo)));
				FhMessage resp = LorvoNo.SendReceiveRPC(Server, msg, null);
				// Any reply other than "OK" throws, and the key stays unset, so the next call
				// tries again.
				if (resp.Type != "OK")
					throw new Exception("Unable to retrieve hash key from server (" + resp.ErrMessage + ")");

				if (shared)
					HashKeyShared = Convert.FromBase64String(resp.GetArg(0, default(string)));
				else
					HashKey = Convert.FromBase64String(resp.GetArg(0, default(string)));
			}

			// Each output byte is the XOR of two adjacent blob bytes, so the result is one byte
			// shorter. For example, blob {1,3,7} gives {2,4}. An empty blob would give a negative
			// array length.
			byte[] blob = shared ? HashKeyShared : HashKey;
			byte[] result = new byte[blob.Length - 1];
			for (int i = 0; i < result.Length; i++)
				result[i] = (byte) (blob[i+1] ^ blob[i]);

			return System.Text.Encoding.UTF8.GetString(result);
		}
	}
}
