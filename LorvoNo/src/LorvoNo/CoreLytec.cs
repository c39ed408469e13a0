using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;

namespace LorvoNo {
  /// <summary>
  /// Practice data lives in SQL Server. Credentials come from a UDL file that is keyed by the entry
  /// assembly's major version.
  /// </summary>
  internal class CoreLytec: CoreBase {
    public CoreLytec(string server, string dbPath): base(server, dbPath) {
    }

    internal override int IntakeMedHistoryMinVersion {
      get { return 2018; }
    }

    /// <summary>
    /// The practice connection string is the hash key plus the database name. A separator is
    /// appended when missing so the next key stays a separate setting.
    /// </summary>
    internal override DbCon NewPracticeCon() {
      string conStr = GetHashKey(false);
      if (!conStr.EndsWith(";")) {
        conStr += ";";
      }
      // MultipleActiveResultSets lets one connection keep a reader open while other statements run
      // on it.
      conStr += "MultipleActiveResultSets=true;Database=" + DbPath;
      return new DbCon(new SqlConnection(), conStr);
    }

    private DbCon NewSharedDbCon() {
      string conStr = GetHashKey(true);
      if (!conStr.EndsWith(";")) {
        conStr += ";";
      }
      conStr += "MultipleActiveResultSets=true;Database=Lytec SharedData";
      return new DbCon(new SqlConnection(), conStr);
    }

    /// <summary>
    /// The shared flag is ignored, so practice and shared connections read the same credential
    /// file. The read throws if that file is absent.
    /// </summary>
    internal override string GetHashKeyCargo(bool shared) {
      return System.IO.File.ReadAllText(string.Format(@"{0}\Lytec\{1}\Data Links\ServerCredential.udl",
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
          Assembly.GetEntryAssembly().GetName().Version.Major));
    }

    internal override int ReturnCptRecords(IEnumerable<TransactionCode> codes) {
      using (var con = NewPracticeCon()) {
        // Serializable isolation keeps two callers from reading the same max SesId and both
        // inserting under it.
        using (var tr = new DbTran(con, IsolationLevel.Serializable)) {
          using (var cmd = con.NewStmt()) {
            cmd.Open("select object_id(N'MSLSVC_CptResults', N'U') id");
            if (cmd.IsNull("id")) {
              cmd.Exec("create table [MSLSVC_CptResults] ([SesId] int, [Code] varchar(9), [ShortDesc] varchar(40), [LongDesc] varchar(255), [Ix] int)");
            }

            // An empty table yields a null max, which falls back to 0, so the first session is 1.
            cmd.Open("select max([SesId]) maxVal from [MSLSVC_CptResults]");
            int sesId = cmd.I("maxVal", 0) + 1;

            List<string> sysCodes = new List<string>();
            // The order by is required: BinarySearch below only works on a sorted list. If SQL
            // collation and the default string comparer order codes differently, lookups may miss.
            cmd.Open("select [Code] from [Transaction Code] order by [Code]");
            while (cmd.Read()) {
              sysCodes.Add(cmd.S("Code"));
            }

            int ix = 0;
            foreach (var code in codes) {
              // Only codes not already in Transaction Code are stored. Ix counts stored rows only,
              // so it stays contiguous from 0 within the session.
              if (sysCodes.BinarySearch(code.Code) < 0) {
                cmd.Insert("MSLSVC_CptResults", "SesId", sesId, "Code", code.Code, "ShortDesc", code.ShortDesc, "LongDesc", code.LongDesc, "Ix", ix++);
              }
            }

            tr.End(true);
            return sesId;
          }
        }
      }
    }

    internal override void EnumRevenueCodes(Action<string, string> func) {
      using (var con = NewPracticeCon()) {
        using (var cmd = con.NewStmt()) {
          // Inactive revenue codes are skipped.
          cmd.Open("select [Code], [Description] from [Revenue Code] where [Inactive] = 0");

          while (cmd.Read()) {
            func(cmd.S("Code", "").Trim(), cmd.S("Description", "").Trim());
          }
        }
      }
    }

    internal override string[] GetCPTLookupSections() {
      return null;
    }

    internal override CoreBase.RegistrationInfo GetRegistrationInfo(string dbPath, Version clientVersion, string serialNo) {
      string oldSerialNo = "";
      string practiceName = "";
      string gtValue = "";

      using (var con = NewSharedDbCon()) {
        using (var cmd = con.NewStmt()) {
          // The major version is concatenated as an integer, so it cannot carry quotes.
          string sqlCmd = "select top 1 [Serial Number], [Upgrade From Serial Number] from rgnpds13 where [Version] = " + clientVersion.Major;

          if ((serialNo ?? "").Trim() != "") {
            cmd.AddPar("sn", serialNo);
            sqlCmd += " and [Serial Number] = @sn";
          }
          else {
            // With no serial supplied, the prefixes are ranked by the case expression, so 7600
            // wins over 7300, then 7400, then 7500.
            sqlCmd += " and [Prefix] in (7600, 7300, 7400, 7500)";
            sqlCmd += " order by case [Prefix] when 7600 then 1 when 7300 then 2 when 7400 then 3 else 4 end";
          }

          cmd.Open(sqlCmd);

          // No matching row leaves both serials empty rather than null.
          serialNo = cmd.IsEof ? "" : (cmd.S("Serial Number", "") ?? "").Trim();
          oldSerialNo = cmd.IsEof ? "" : (cmd.S("Upgrade From Serial Number", "") ?? "").Trim();
        }
      }

      using (var con = NewPracticeCon()) {
        using (var cmd = con.OpenStmt("select top 1 * from Practice order by [Unique ID]")) {
          practiceName = cmd.IsEof ? "" : (cmd.S("Name", "") ?? "").Trim();

          // Open returning false means no row, so gtValue stays empty.
          if (cmd.Open("select [val] from [MSLSVC_GT] where [key] = 'dralerex.enterprise.key'")) {
            gtValue = cmd.S("val", "");
          }
        }
      }

      return new RegistrationInfo() {
        SerialNo = serialNo,
        OldSerialNo = oldSerialNo,
        PracticeName = practiceName,
        GtValue = gtValue,
      };
    }

    /// <summary>
    /// On success the caller owns the returned statement and must dispose it. On failure it is
    /// disposed here before the exception is rethrown.
    /// </summary>
    internal override DbStmt GetEligibilityResultsData(DbCon con, int ediTransactionId) {
      DbStmt cmd = null;

      try {
        cmd = con.NewStmt(false);
        cmd.AddPar("ediTransactionId", ediTransactionId);
        cmd.Open(@"
select top 1
e.VerificationStatus
,t.Status
,e.ID
,e.EDITransactionID
,e.BatchID
,e.[Chart Number]
,e.[Insurance Code]
,e.[Provider Code]
,e.[Appointment ID]
,e.[User_Code]
,e.[Date_Created]
,e.[Date_Modified]
,t.[TransactionDate]
,t.[TransactionDetails]
,e.[VerificationDetails]
,t.[Request]
,t.[Response]
,t.[RawResponse]
,p.[First Name]
,p.[Last Name]
,p.[Middle Initial]
from [EligibilityVerificationStatus14] e
inner join EDITransactions t on t.[ID] = e.[EDITransactionID]
inner join Patient p on p.[Chart Number] = e.[Chart Number]
where e.[EDITransactionID] = @ediTransactionId");

        return cmd;
      }
      catch (Exception) {
        if (cmd != null) cmd.Dispose();
        throw;
      }
    }

    internal override string GetEnterprisePracticeKey() {
      using (var con = NewPracticeCon()) {
        using (var cmd = con.OpenStmt("select [val] from [MSLSVC_GT] where [key] = 'dralerex.enterprise.key'")) {
          // Whitespace-only values count as absent and yield null.
          if (!cmd.IsEof && (cmd.S("val", "") ?? "").Trim() != "") {
            return cmd.S("val").Trim();
          }

          return null;
        }
      }
    }
  }
}
