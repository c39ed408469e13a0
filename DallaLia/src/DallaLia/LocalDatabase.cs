/*
 * Keeps a per-product SQLite file, Mobile.db under the common application data folder, holding a
 * case-insensitive key/value table GT and two CPT tables. Every public method opens its own
 * connection through GetCon, which takes the product name from the current core and runs the
 * one-time schema upgrade in OpenConForProd. GT holds appointment intake and charge flags,
 * per-database connection records stored as JSON under the fhcon. prefix, the schema version and
 * the CPT download version. EnumCptGroups first refreshes the CPT tables from a web API when the
 * stored version is older than the current month's, and EnumCptCodes reads codes back filtered by
 * effective date.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Reflection;
using ELLERA.Common.Models;
using PelraLix;
using DallaLia.PelraLix;
using Newtonsoft.Json;

using System.Data.SQLite;


namespace DallaLia {
  public static class LocalDatabase {
    /// <summary>
    /// Schema version written by OpenConForProd; raising it needs a matching ver &lt; N step there,
    /// since the final write stamps this value whatever steps ran.
    /// </summary>
    private const int LatestDbVer = 5;
    private const string DbVerKey = "db.ver";
    /// <summary>
    /// Products whose database has already been checked in this process; compared
    /// case-insensitively and only touched under the lock on the LocalDatabase type.
    /// </summary>
    private static HashSet<string> DbVerChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private const string CptVersionKey = "cpt.ver";
    private static object CptUpdateLock = new object();
    private const string IntakeKeyPrefix = "intake.";
    private const string ChargeKeyPrefix = "charge.";
    private const string FhConKeyPrefix = "fhcon.";

    /// <summary>
    /// Per-practice key prefix in GT; callers append the rest of the key.
    /// </summary>
    public static string MobileSbReasonKeyPrefix(FhConnection fhCon) => $"{fhCon.Cfg.PracticeGuid}.mobile.sb.reason.";

    private static DbCon GetCon() {
      FhCoreBase coreImpl = PelraLix.PelraLix.GetCoreImpl(true);
      return GetCon(coreImpl.GetProductName());
    }

    private static DbCon GetCon(string prodName) => OpenConForProd(prodName);

    /// <summary>
    /// Built with backslashes; OpenConForProd converts them to the platform separator.
    /// </summary>
    private static string GetDbDirectory(string prodName) => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + prodName;

    private static string GetDbFile(string prodName) => GetDbDirectory(prodName) + "\\Mobile.db";

    public static string GetDefaultTemplateRoot(string dbPath) {
      FhCoreBase coreImpl = PelraLix.PelraLix.GetCoreImpl(true);
      string dbFordbPath = coreImpl.GetDatabaseNameForDbPath(dbPath);
      // Each invalid path character in the database name is replaced by '_' so the name can be
      // used as a folder.
      if (dbFordbPath.Any(c => Path.GetInvalidPathChars().Contains(c)))
        dbFordbPath = dbFordbPath.Aggregate("", (s, c) => s + (Path.GetInvalidPathChars().Contains(c) ? '_' : c));
      return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\draleRex CALVEZA Connectivity Service\\" + dbFordbPath;
    }

    private static string Clean(string mess) {
      // Null gives an empty string, so the CPT import stores "" for missing JSON fields.
      if (mess == null) return "";
      // Fast path: no whitespace other than plain spaces and no double space, so trimming is
      // enough.
      if (mess.All(c => !char.IsWhiteSpace(c) || c == ' ') && !mess.Contains("  "))
        return mess.Trim();

      string res = "";
      for (int i = 0; i < mess.Length; i++) {
        // Every whitespace character other than a space becomes a space; the split below with
        // RemoveEmptyEntries then collapses runs. For "A\t\tB  C " this gives "A  B  C " and then
        // "A B C".
        if (mess[i] != ' ' && Char.IsWhiteSpace(mess[i])) res += " ";
        else res += mess[i];
      }
      return res.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Aggregate("", (s1, s2) => s1 = s1 + s2 + " ").Trim();
    }

    /// <summary>
    /// Every call opens a new connection. The version check and conversion run only on the first
    /// call for each product in the process.
    /// </summary>
    private static DbCon OpenConForProd(string prodName) {
      string sDbPath = GetDbFile(prodName).Replace('\\', Path.DirectorySeparatorChar); // native SQLite takes the path as written
      SQLiteConnection con = new SQLiteConnection();
      // FailIfMissing=False lets SQLite create the file on first open, which the version check
      // below treats as version 0.
      DbCon ret = new DbCon(con, "Data Source=" + sDbPath + ";FailIfMissing=False");
      // Line breaks and tabs are flattened so each logged SQL statement stays on one line.
      ret.SetLogger(msg => Log.Debug(Log.NO_CON, "{0}", msg.Trim().Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ")));
      lock (typeof(LocalDatabase)) { // lock the type so only one thread converts the db
        if (!DbVerChecked.Contains(prodName)) { // don't do the db version check more than once per product and process
          using (DbStmt s = ret.NewStmt()) {
            int ver = 0;
            // The first query checks that GT exists; only then is the stored version read. A new
            // file or a missing db.ver key leaves ver at 0.
            if (s.Open("select name from sqlite_master where type='table' and name='GT'") && s.Open("select val from GT where key = '" + DbVerKey + "'"))
              ver = s.I("val");
            if (ver == 0)
              Log.Info(Log.NO_CON, "Creating db");
            // Also runs for a new database, which is where GT gets created.
            if (ver < 1) {
              if (ver != 0) Log.Info(Log.NO_CON, "Converting db to version 1");
              s.Exec("create table GT (key text primary key collate nocase, val text)");
            }
            // Version 2 has no schema change; the step only logs.
            if (ver < 2 && ver != 0) {
              Log.Info(Log.NO_CON, "Converting db to version 2");
            }
            if (ver < 3 && ver != 0) {
              Log.Info(Log.NO_CON, "Converting db to version 3");
              // Finds intake. and charge. keys containing ".$". The keys are gathered into a set
              // first because the same statement is then reused for the updates.
              if (s.Open("select key from GT where key like '" + IntakeKeyPrefix + "%.$%' or key like '" + ChargeKeyPrefix + "%.$%'")) {
                HashSet<string> convertKeys = new HashSet<string>();
                while (s.Read()) convertKeys.Add(s.S("key"));
                using (DbTran tran = new DbTran(ret)) {
                  foreach (string convertKey in convertKeys) {
                    int ix = convertKey.IndexOf('$');
                    if (ix > 0) {
                      // The text before '$' is kept and the part from '$' on is replaced by the
                      // converted key.
                      string newKey = convertKey.Substring(0, ix) + MobileApiKeyUtil.ConvertSystemToUserApiKey(convertKey.Substring(ix));
                      s.AddPar("oldKey", convertKey);
                      s.AddPar("newKey", newKey);
                      s.Exec("update GT set key = @newKey where key = @oldKey");
                    }
                  }
                  // All renames commit together in one transaction.
                  tran.End(success: true);
                }
              }
            }
            if (ver < 4 && ver != 0) {
              Log.Info(Log.NO_CON, "Converting db to version 4");
              // Rebuilds GT with the current table definition and copies every row across.
              s.Exec("alter table GT rename to GTold");
              s.Exec("create table GT (key text primary key collate nocase, val text)");
              s.Exec("insert into GT(key, val) select key, val from GTold");
              s.Exec("drop table GTold");
            }
            // Also runs for a new database, so every file ends up with the CPT tables; any CPT
            // rows already present are dropped.
            if (ver < 5) {
              Log.Info(Log.NO_CON, "Converting db to version 5");
              // CPT codes
              s.Exec("drop table if exists CPTCode");
              s.Exec("create table CPTCode (Code text, IsHCPCS int, Description text, BillDescription text, VersionInDate int, VersionOutDate int)");
              s.Exec("drop table if exists CPTCat");
              s.Exec("create table CPTCat (CatId text, ParentCatId text, CodeFrom text, CodeTo text, Description text)");

              s.Exec("delete from GT where key = 'prod.name'");
            }
            // A new database or any upgrade stamps LatestDbVer, so later process runs skip every
            // step above.
            if (ver != LatestDbVer) {
              s.AddPar("ver", LatestDbVer);
              s.Exec("insert or replace into GT(key,val) values('" + DbVerKey + "', @ver)");
            }
          }
          // Marked only after the whole check ran without throwing; an exception leaves the
          // product unmarked and the next open retries.
          DbVerChecked.Add(prodName);
        }
      }
      return ret;
    }

    private static DateTime GetVersionDate() {
      // Local date reduced to the first day of its month, so the CPT version changes once a month.
      DateTime now = DateTime.Now.Date;
      now = new DateTime(now.Year, now.Month, 1);
      return now;
    }

    private static bool CheckForCptUpdate(DbStmt s) {
      string url = Configuration.CptUrl;
      string key = Configuration.CptKey;
      lock (CptUpdateLock) { // Not global
        string verDateStr = GetVersionDate().ToString("yyyyMMdd");
        // Nine digits: the month's yyyyMMdd with a trailing 0, so an override in cptrev.txt can
        // raise the revision within the same month.
        int verDate = int.Parse(verDateStr + "0");
        // provide a way to bump effective CPT codes
        string look = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\cptrev.txt";
        if (File.Exists(look)) {
          // The first line of cptrev.txt beginning with this month's yyyyMMdd replaces verDate if
          // the whole line parses as an int; ending that line in 1 instead of 0 makes it higher
          // than a stored ...0 and forces one more download.
          string ovrrd = File.ReadAllLines(look).FirstOrDefault(line => line.StartsWith(verDateStr));
          if (!string.IsNullOrWhiteSpace(ovrrd)) {
            int newDate;
            if (int.TryParse(ovrrd, out newDate)) {
              Log.Debug(Log.NO_CON, "CheckForCptUpdate - overriding rev {0} to {1}", verDate, newDate);
              verDate = newDate;
            } else {
              Log.Error(Log.NO_CON, "CheckForCptUpdate - unable to parse cpt rev '{0}'", ovrrd);
            }
          }
        }
        // An update is needed when no cpt.ver row exists or the stored revision is lower than
        // verDate.
        bool needsUpdate = !s.Open($"select val from GT where key = '{CptVersionKey}'") || s.I("val") < verDate;

        if (needsUpdate) {
          try {
            // The deletes, inserts and version write run in one transaction, so a failed download
            // rolls back to the previous data and version.
            s.Exec("begin transaction");

            s.Exec("delete from CPTCode");
            s.Exec("delete from CPTCat");

            // Statement logging is switched off during the bulk inserts so each row does not
            // produce a debug line.
            DbCon.LogMethod save = s.SetLogger(null);

            Log.Info(Log.NO_CON, "Downloading CPT codes, version {0}", verDate);
            HttpWebResponse rsp = Util.HttpCall(url, null, new[] { "Authorization", "dralerex-auth " + key });
            if (rsp.StatusCode != HttpStatusCode.OK) using (rsp) throw new Exception($"CPT API (codes) returned {(int)rsp.StatusCode} {rsp.StatusDescription}");
            var codesArr = Newtonsoft.Json.Linq.JArray.Parse(Util.GetWebResponseBody(rsp));
            foreach (var codeObj in codesArr) {
              DateTime verInDt;
              // A missing or unparseable in-date becomes DateTime.MinValue, stored as 10101; a
              // missing out-date becomes DateTime.MaxValue, stored as 99991231. A code without
              // dates therefore matches any effective date in EnumCptCodes.
              if (!DateTime.TryParse(Clean((string)codeObj["VersionInDate"]), out verInDt))
                verInDt = DateTime.MinValue;
              DateTime verOutDt;
              if (!DateTime.TryParse(Clean((string)codeObj["VersionOutDate"]), out verOutDt))
                verOutDt = DateTime.MaxValue;

              s.AddPar("code", Clean((string)codeObj["Code"]));
              s.AddPar("isHCPCS", (bool)codeObj["IsHCPCS"] ? 1 : 0);
              s.AddPar("description", Clean((string)codeObj["Description"]));
              s.AddPar("billDescription", Clean((string)codeObj["BillDescription"]));
              s.AddPar("versionInDate", int.Parse(verInDt.ToString("yyyyMMdd")));
              s.AddPar("versionOutDate", int.Parse(verOutDt.ToString("yyyyMMdd")));

              s.Exec("insert into CPTCode(Code, IsHCPCS, Description, BillDescription, VersionInDate, VersionOutDate) values(@code,@isHCPCS,@description,@billDescription,@versionInDate,@versionOutDate)");
            }
            codesArr = null;
            // remove non-HCPCS where there is an HCPCS for the same code
            s.Exec("delete from CPTCode where IsHCPCS=0 and exists(select * from CPTCode c2 where CPTCode.Code = c2.Code and c2.IsHCPCS=1)");

            Log.Info(Log.NO_CON, "Downloading CPT categories");
            rsp = Util.HttpCall(url + "/categories", null, new[] { "Authorization", "dralerex-auth " + key });
            if (rsp.StatusCode != HttpStatusCode.OK) using (rsp) throw new Exception($"CPT API (categories) returned {(int)rsp.StatusCode} {rsp.StatusDescription}");
            var catsArr = Newtonsoft.Json.Linq.JArray.Parse(Util.GetWebResponseBody(rsp));
            foreach (var catObj in catsArr) {
              bool isHcpcs = (bool)catObj["IsHcpcsCategory"];
              // The -1 or -0 suffix keeps HCPCS and non-HCPCS categories with the same ID apart;
              // the parent gets the same suffix so it points into the same family. An HCPCS ID
              // "12" is stored as "12-1".
              s.AddPar("catId", Clean((string)catObj["ID"]) + (isHcpcs ? "-1" : "-0"));
              s.AddPar("parentCatId", Clean((string)catObj["ParentID"]) + (isHcpcs ? "-1" : "-0"));
              s.AddPar("codeFrom", Clean((string)catObj["FromCode"]));
              s.AddPar("codeTo", Clean((string)catObj["ToCode"]));
              s.AddPar("desc", Clean((string)catObj["Description"]));

              s.Exec("insert into CPTCat (CatId, ParentCatId, CodeFrom, CodeTo, Description) values(@catId, @parentCatId, @codeFrom, @codeTo, @desc)");
            }
            catsArr = null;

            // The version is written inside the transaction, so after a failure the old revision
            // stays and the next call tries again.
            s.Exec($"insert or replace into GT (key, val) values ('{CptVersionKey}', {verDate})");
            s.Exec("commit");
            s.SetLogger(save);
          } catch (Exception ex) {
            Log.Exception(Log.NO_CON, ex, "CPT download failed");
            try {
              s.Exec("rollback");
            } catch (Exception) {
              // ignore
            }
            // False tells EnumCptGroups that the download failed; the rollback leaves the earlier
            // rows in place.
            return false;
          }
        }
        // True both when no update was needed and after a successful download.
        return true;
      }
    }

    internal static void LoadAppointmentFlags(string apiKey, params AppointmentInfo[] appts) {
      using (DbCon con = GetCon()) {
        using (DbStmt s = con.NewStmt()) {
          // The parameter is added once and the query prepared, so each appointment only swaps the
          // key and re-runs it.
          s.AddPar("key", "");
          s.Prepare("select val from GT where key = @key");
          foreach (AppointmentInfo appt in appts) {
            s.SetPar("key", $"{IntakeKeyPrefix}{appt.Id}.{apiKey}");
            // The flag is whether a row exists for "intake.{id}.{apiKey}"; its value is not read.
            appt.IntakeDone = s.ReOpen();
            s.SetPar("key", $"{ChargeKeyPrefix}{appt.Id}.{apiKey}");
            appt.ChargesSent = s.ReOpen();
          }
        }
      }
    }

    internal static void SetIntakeFlag(string systemApiKey, int appointmentId) {
      using (DbCon con = GetCon()) {
        using (DbStmt s = con.NewStmt()) {
          s.AddPar("key", $"{IntakeKeyPrefix}{appointmentId}.{systemApiKey}");
          // Inserts only when the key is absent, so repeated calls leave the existing row as it
          // is.
          s.Exec("insert into GT(key,val) select @key,1 where not exists(select * from GT where key = @key)");
        }
      }
    }

    internal static void SetChargeFlag(string systemApiKey, int appointmentId) {
      using (DbCon con = GetCon()) {
        using (DbStmt s = con.NewStmt()) {
          s.AddPar("key", $"{ChargeKeyPrefix}{appointmentId}.{systemApiKey}");
          s.Exec("insert into GT(key,val) select @key,1 where not exists(select * from GT where key = @key)");
        }
      }
    }

    public static List<FhConfigRec> GetConnections(FhCoreBase coreImpl) {
      List<FhConfigRec> ret = new List<FhConfigRec>();
      HashSet<string> sharedDbPaths = new HashSet<string>();
      // Paths are trimmed, and the set merges duplicates.
      coreImpl.EnumSharedDbPractices(dbPath => sharedDbPaths.Add(dbPath.Trim()));
      // wipe out a connection if no practice is in shared db to match what we got from the shared db
      if (sharedDbPaths.Count == 0) {
        // Returns before the delete below, so an empty result from the shared database never wipes
        // the local connection records.
        Log.Error(Log.NO_CON, "LocalDatabase:EnumConnections - no practices loaded from shared db");
        return ret;
      }
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        string inStr = "";
        int ix = 0;
        foreach (string dbPath in sharedDbPaths) {
          // Builds one parameter per path; for three paths Substring(1) drops the leading comma
          // and gives "@p0,@p1,@p2".
          inStr += ",@p" + ix;
          s.AddPar("p" + ix, FhConKeyPrefix + dbPath);
          ++ix;
        }
        // Removes each fhcon. record whose key is not the prefix plus one of the shared database
        // paths.
        int delCount = s.Exec("delete from GT where key like 'fhcon.%' and key not in (" + inStr.Substring(1) + ")");
        if (delCount > 0)
          Log.Info(Log.NO_CON, "{0} connection records deleted with no corresponding practice record", delCount);
        s.Open("select * from GT where key like 'fhcon.%'");
        while (s.Read()) {
          // Each remaining value is a FhConfigRec stored as JSON by ReadWriteCfgRec.
          FhConfigRec rec = JsonConvert.DeserializeObject<FhConfigRec>(s.S("val"));
          ret.Add(rec);
        }
      }
      return ret;
    }

    /// <summary>
    /// Shifts each character up (dir true) or down (dir false) by a fixed offset within the 16-bit
    /// char range. With base64, the input is first base64-decoded as UTF-8 before shifting down, or
    /// the output is UTF-8 base64-encoded after shifting up. A null source with no decoding step
    /// gives an empty string.
    /// </summary>
    public static string Fry(string source, bool dir, bool base64 = false) {
      if (base64 && !dir) source = Encoding.UTF8.GetString(Convert.FromBase64String(source));
      var src = (source ?? "").ToCharArray();
      for (int ix = 0; ix < src.Length; ix++) {
        int newVal = src[ix] + (dir ? 886 : -886);
        if (newVal > UInt16.MaxValue) newVal -= UInt16.MaxValue;
        else if (newVal < UInt16.MinValue) newVal += UInt16.MaxValue;
        src[ix] = (char)newVal;
      }
      string ret = new string(src);
      if (base64 && dir) ret = Convert.ToBase64String(Encoding.UTF8.GetBytes(ret));
      return ret;
    }

    /// <summary>
    /// Read-modify-write of one connection record inside a transaction: load it or make a default,
    /// let func change it, and store it only when its JSON changed.
    /// </summary>
    public static void ReadWriteCfgRec(string dbPath, Action<FhConfigRec> func) {
      using (DbCon con = GetCon())
      using (DbTran tran = new DbTran(con))
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", FhConKeyPrefix + dbPath);
        FhConfigRec cfgRec;
        string origVal;
        if (s.Open("select * from GT where key = @key")) {
          origVal = s.S("val");
          cfgRec = JsonConvert.DeserializeObject<FhConfigRec>(origVal);
        } else {
          cfgRec = new FhConfigRec(dbPath);
          // A default record's own JSON serves as the original value, so an untouched default is
          // not stored.
          origVal = JsonConvert.SerializeObject(cfgRec);
        }
        string tmplRootIn = cfgRec.TemplatePath;
        func(cfgRec);
        // create the directory if the template path changes to a directory that doesn't exist
        if (string.Compare(tmplRootIn, cfgRec.TemplatePath, true) != 0 && !Directory.Exists(cfgRec.TemplatePath))
          Directory.CreateDirectory(cfgRec.TemplatePath);
        string val = JsonConvert.SerializeObject(cfgRec);
        // Changes are found by comparing the serialized JSON; with no change the transaction ends
        // without committing.
        if (val != origVal) {
          s.AddPar("key", FhConKeyPrefix + dbPath);
          s.AddPar("val", val);
          s.Exec("insert or replace into GT(key,val) values(@key,@val)");
          tran.End(true);
        } else
          tran.End(false);
      }
    }

    public static void SetPracticeGuid(string dbPath, string practiceGuid) {
      ReadWriteCfgRec(dbPath, rec => rec.PracticeGuid = practiceGuid);
    }

    public static FhConfigRec LoadFhConfig(string dbPath) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", FhConKeyPrefix + dbPath);
        FhConfigRec cfgRec;
        if (s.Open("select val from GT where key = @key")) {
          cfgRec = JsonConvert.DeserializeObject<FhConfigRec>(s.S("val"));
        } else
          cfgRec = new FhConfigRec(dbPath);
        // The default template root is filled in on the returned object only and is not written
        // back.
        if (string.IsNullOrEmpty(cfgRec.TemplatePath)) cfgRec.TemplatePath = GetDefaultTemplateRoot(dbPath);
        return cfgRec;
      }
    }
    
    public static void SetGT(string key, string value) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", key);
        s.AddPar("val", value);
        s.Exec("insert or replace into GT(key,val) values(@key,@val)");
      }
    }

    /// <summary>
    /// Reads from the database of the current core's product.
    /// </summary>
    public static string GetGT(string key) => GetGT(PelraLix.PelraLix.GetCoreImpl(true).GetProductName(), key);

    /// <summary>
    /// Lets a caller read another product's database; returns null when the key is absent.
    /// </summary>
    public static string GetGT(string prodName, string key) {
      using (DbCon con = GetCon(prodName))
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", key);
        if (!s.Open("select val from GT where key = @key")) return null;
        return s.S("val");
      }
    }

    /// <summary>
    /// keyWildcard is a SQL LIKE pattern using % and _; returns false without calling func when no
    /// row matches.
    /// </summary>
    public static bool EnumGT(string keyWildcard, Action<string, string> func) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", keyWildcard);
        if (!s.Open("select key, val from GT where key like @key")) return false;
        while (s.Read()) {
          func(s.S("key"), s.S("val"));
        }
      }
      return true;
    }

    public static bool DeleteGT(string key) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        s.AddPar("key", key);
        // True when a row was removed.
        return s.Exec("delete from GT where key = @key") > 0;
      }
    }

    public static bool EnumCptGroups(Action<string> func) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        // The update runs first so the categories read below reflect a fresh download; its result
        // is only returned, and enumeration runs either way.
        bool gotVerDate = CheckForCptUpdate(s);
        s.Open("select * from CPTCat order by CodeFrom");
        while (s.Read())
          func(string.Join("|", s.S("CatId").TrimStart('0'), s.S("ParentCatId").TrimStart('0'), s.S("CodeFrom"), s.S("CodeTo"), s.S("Description")));
        return gotVerDate;
      }
    }

    public static void EnumCptCodes(DateTime effDate, int startIx, int maxCount, Action<string> func) {
      using (DbCon con = GetCon())
      using (DbStmt s = con.NewStmt()) {
        // Same yyyyMMdd integer form as the stored VersionInDate and VersionOutDate.
        s.AddPar("effDate", int.Parse(effDate.ToString("yyyyMMdd")));
        s.AddPar("startAt", startIx);
        s.AddPar("maxCount", maxCount);
        // A code is effective when VersionInDate <= effDate < VersionOutDate. Paging uses offset
        // and limit over a fixed order: by code, with an HCPCS row before a non-HCPCS one.
        s.Open("select * from CPTCode where VersionInDate <= @effDate and VersionOutDate > @effDate order by Code, IsHCPCS desc limit @maxCount offset @startAt");
        while (s.Read()) {
          string billDesc = s.S("BillDescription");
          string desc = s.S("Description");
          // The bill description is blanked when it equals the description; each code is passed as
          // "Code|Description|BillDescription".
          if (billDesc == desc) billDesc = "";
          func(string.Join("|", s.S("Code"), desc, billDesc));
        }
      }
    }
  }
}
