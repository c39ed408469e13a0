/*
 * Adapts the shared core to a practice database reached over Advantage connections. Practice data
 * comes from MWDDF.ADD under DbPath, and registration serials come from SharedData.add in DbPath's
 * parent folder. Most methods open and close their own connection per call.
 * GetEligibilityResultsData instead runs on the caller's connection and returns an open statement
 * that the caller must dispose. Long memo columns are read in two steps: first their lengths are
 * queried, then each column is cast to an sql_varchar of that size.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using Advantage.Data.Provider;

namespace LorvoNo {
  internal class CoreMedisoft: CoreBase {
    public CoreMedisoft(string server, string dbPath): base(server, dbPath) {
      // Parameter markers in statement text are written as :name, which the :sn and
      // :ediTransactionId queries below rely on.
      DbStmt.ParamChar = ':';
    }

    internal override int IntakeMedHistoryMinVersion {
      get { return 22; }
    }

    internal override DbCon NewPracticeCon() {
      string conStr = GetHashKey(false);
      // The separator is appended only when it is missing, so the Data Source pair is not run into
      // the previous pair.
      if (!conStr.EndsWith(";")) {
        conStr += ";";
      }
      conStr += "Data Source=" + DbPath + @"\MWDDF.ADD";
      return new DbCon(new AdsConnection(), conStr);
    }

    private DbCon NewSharedDbCon() {
      string conStr = GetHashKey(true);
      if (!conStr.EndsWith(";")) {
        conStr += ";";
      }
      conStr += "Data Source=" + DbPath;
      // Replaces the last path segment with SharedData.add. For example, a DbPath of C:\Data\Prac
      // gives Data Source=C:\Data\SharedData.add.
      conStr = conStr.Substring(0, conStr.LastIndexOf('\\')) + @"\SharedData.add";
      return new DbCon(new AdsConnection(), conStr);
    }

    internal override string GetHashKeyCargo(bool shared) {
      return null;
    }

    internal override int ReturnCptRecords(IEnumerable<TransactionCode> codes) {
      using (var con = NewPracticeCon()) {
        using (var tr = new DbTran(con, IsolationLevel.ReadCommitted)) {
          using (var cmd = con.NewStmt()) {
            // Open is used as a row test here: the table is created and granted only when
            // System.Tables has no matching name.
            if (!cmd.Open("SELECT * FROM System.Tables WHERE Upper(Name) = 'MSLSVC_CPTRESULTS'")) {
              cmd.Exec("create table [MSLSVC_CptResults] ([SesId] integer, [Code] char(9), [ShortDesc] char(40), [LongDesc] char(255), [Ix] integer) IN DATABASE");
              cmd.Exec("Grant Select, Update, Insert, Delete, Alter on [MSLSVC_CptResults] TO [TalveLin]");
              cmd.Exec("Grant Select, Update, Insert, Delete, Alter on [MSLSVC_CptResults] TO [Users]");
            }

            cmd.Open("select max([SesId]) maxVal from [MSLSVC_CptResults]");
            // Each call takes one past the current maximum. An empty table falls back to 0, so the
            // first session is 1.
            int sesId = cmd.I("maxVal", 0) + 1;

            int ix = 0;
            foreach (var code in codes) {
              // Ix records each code's position in the enumeration, starting at 0 within the
              // session.
              cmd.Insert("MSLSVC_CptResults", "SesId", sesId, "Code", code.Code, "ShortDesc", code.ShortDesc, "LongDesc", code.LongDesc, "Ix", ix++);
            }

            // The rows are committed before the session id is returned to the caller.
            tr.End(true);
            return sesId;
          }
        }
      }
    }

    internal override void EnumRevenueCodes(Action<string, string> func) {
      using (var con = NewPracticeCon()) {
        using (var cmd = con.NewStmt()) {
          cmd.Open("select Code, Description from MWREV where Inactive = False");

          while (cmd.Read()) {
            // Only active revenue codes are passed on. Both values are trimmed, and missing values
            // become empty strings.
            func(cmd.S("Code", "").Trim(), cmd.S("Description", "").Trim());
          }
        }
      }
    }

    internal override string[] GetCPTLookupSections() {
      return new[] { "MedisoftValuesContainer" };
    }

    internal override CoreBase.RegistrationInfo GetRegistrationInfo(string dbPath, Version clientVersion, string serialNo) {
      string oldSerialNo = "";
      string practiceName = "";
      string gtValue = "";

      using (var con = NewSharedDbCon()) {
        using (var cmd = con.NewStmt()) {
          // The client's major version number is concatenated into the query text as a string
          // literal.
          string sqlCmd = "select top 1 [Serial Number], [Upgrade From Serial Number] from [RGNPDS] where trim([Version]) = '" + clientVersion.Major + "'";

          if ((serialNo ?? "").Trim() != "") {
            cmd.AddPar("sn", serialNo.Trim());
            sqlCmd += " and trim([Serial Number]) = :sn";
          }
          else {
            // When no serial is given, the first row among these prefixes is taken, highest prefix
            // first.
            sqlCmd += " and trim([Prefix]) in ('1818', '1111', '1010')";
            sqlCmd += " order by [Prefix] desc";
          }

          cmd.Open(sqlCmd);
          // If no row matches, both serial numbers come back empty.
          serialNo = cmd.IsEof ? "" : (cmd.S("Serial Number", "") ?? "").Trim();
          oldSerialNo = cmd.IsEof ? "" : (cmd.S("Upgrade From Serial Number", "") ?? "").Trim();
        }
      }

      using (var con = NewPracticeCon()) {
        using (var cmd = con.OpenStmt("select top 1 [Practice Name] from [MWPRA] order by [Practice Name] desc")) {
          practiceName = cmd.IsEof ? "" : (cmd.S("Practice Name", "") ?? "").Trim();

          // The stored length is read next to text capped at 8000, so a longer value can be
          // detected.
          if (cmd.Open("select length([val]) [len], trim(cast([val] as sql_varchar(8000))) [val] from [MSLSVC_GT] where [key] = 'dralerex.enterprise.key'")) {
            gtValue = cmd.S("val", "");

            // For example, a 9000-character value cut to 8000 is read again, this time cast to
            // sql_varchar(9000).
            if (gtValue.Length < cmd.I("len")) {
              cmd.Open("select trim(cast([val] as sql_varchar(" + cmd.S("len") + "))) [val] from [MSLSVC_GT] where [key] = 'dralerex.enterprise.key'");
              gtValue = cmd.S("val", "");
            }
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

    internal override DbStmt GetEligibilityResultsData(DbCon con, int ediTransactionId) {
      DbStmt cmd = null;

      try {
        cmd = con.NewStmt(false);
        cmd.AddPar("ediTransactionId", ediTransactionId);

        // Defaults of 1 keep each cast size valid when no row matches or a length comes back
        // without a value.
        int vdLen = 1;
        int reqLen = 1;
        int resLen = 1;
        int tdLen = 1;
        int rrLen = 1;

        if (cmd.Open(@"
select length(e.[VerificationDetails]) vdLen
,length(t.[Request]) reqLen
,length(t.[Response]) resLen
,length(t.[TransactionDetails]) tdLen
,length(t.[RawResponse]) rrLen
from [MWEVS14] e
inner join [MWEDITransactions] t on t.[ID] = e.[EDITransactionID]
where e.[EDITransactionID] = :ediTransactionId")) {

          vdLen = cmd.I("vdLen", 1);
          reqLen = cmd.I("reqLen", 1);
          resLen = cmd.I("resLen", 1);
          tdLen = cmd.I("tdLen", 1);
          rrLen = cmd.I("rrLen", 1);
        }

        // Binds ediTransactionId again so the second query on the same statement can use it.
        cmd.RebindPars();
        // The format slots map as follows: {0} is tdLen, {1} vdLen, {2} reqLen, {3} resLen and {4}
        // rrLen. Only the select list is formatted; the from and where clauses are appended
        // afterwards.
        cmd.Open(string.Format(@"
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
,e.[Case Number]
,e.[User_Code]
,e.[Date_Created]
,e.[Date_Modified]
,t.[TransactionDate]
,cast(t.[TransactionDetails] as sql_varchar({0})) TransactionDetails
,cast(e.[VerificationDetails] as sql_varchar({1})) VerificationDetails
,cast(t.[Request] as sql_varchar({2})) Request
,cast(t.[Response] as sql_varchar({3})) Response
,cast(t.[RawResponse] as sql_varchar({4})) RawResponse
,p.[First Name]
,p.[Last Name]
,p.[Middle Initial]", tdLen, vdLen, reqLen, resLen, rrLen) + @"
from [MWEVS14] e
inner join [MWEDITransactions] t on t.[ID] = e.[EDITransactionID]
inner join [MWPAT] p on p.[Chart Number] = e.[Chart Number]
where e.[EDITransactionID] = :ediTransactionId");

        // The statement is returned still open. On any exception it is disposed and the exception
        // is rethrown.
        return cmd;
      }
      catch (Exception) {
        if (cmd != null) cmd.Dispose();
        throw;
      }
    }

    internal override string GetEnterprisePracticeKey() {
      using (var con = NewPracticeCon()) {
        using (var cmd = con.OpenStmt("select cast([val] as sql_varchar(8000)) [val] from [MSLSVC_GT] where [key] = 'dralerex.enterprise.key'")) {
          // Returns null for a missing row or a blank value; otherwise returns the trimmed key.
          if (!cmd.IsEof && (cmd.S("val", "") ?? "").Trim() != "") {
            return cmd.S("val").Trim();
          }

          return null;
        }
      }
    }

    internal string GetServerType() {
      // The value is cached in a global, so LastCon.cfg is read only while no cached value exists.
      string serverType = LorvoNo.GetGlobal<string>("ServerType", null);
      
      if (serverType == null) {
        serverType = "Local";
        string emdPath = Path.GetDirectoryName(Type.GetType("Mono.Runtime") == null ? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName : Environment.GetCommandLineArgs()[0]); // under Mono the main module is Mono itself

        // Reads LastCon.cfg beside the executable. The first Type= line wins and is upper-cased;
        // without such a line the value stays "Local".
        foreach (var st in File.ReadAllLines(string.Format(@"{0}\LastCon.cfg", emdPath))) {
          if (st.StartsWith("Type=", StringComparison.OrdinalIgnoreCase)) {
            serverType = st.Substring(5).Trim().ToUpper();
            break;
          }
        }

        LorvoNo.SetGlobal("ServerType", serverType);
      }

      return serverType;
    }
  }
}
