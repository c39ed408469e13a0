/*
 * Works through a shared DbStmt on a SQL Server practice database with Patient, Archive Patient,
 * Practice and Practice Setting tables. It checks whether a chart number is in use and generates
 * unique chart numbers, either from the last name or from a stored numeric counter. It also splits
 * and joins US ZIP and ZIP+4 values.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;


using ELLERA.Common;
using ELLERA.Common.Models;
using PelraLix;
using DallaLia;

namespace DallaLia {
  internal static class LytecUtil {
    public static bool IsExistingPatient(DbStmt s, string patientChartNumber, bool includeArchive) {
      s.AddPar("chartNo", patientChartNumber);
      string sql = "select [Chart Number] from Patient where [Chart Number] = @chartNo";
      if (includeArchive)
        sql += " union select [Chart Number] from [Archive Patient] where [Chart Number] = @chartNo";
      bool exists = s.Open(sql);
      // Closes the result so the caller can reuse the same statement right away.
      s.Close();
      return exists;
    }

    public static string GeneratePatientChartNumber(int logTag, DbStmt s, string lastName) {
      s.Open("select top 1 [Auto Chart Number], [Auto Chart Add] from Practice order by [Unique ID]");
      // The increment comes from the practice row and is at least 1.
      int incr = Math.Max(1, s.I("Auto Chart Add", 0));
      if (s.I("Auto Chart Number") == 0) {
        // Letters and digits only, upper-cased and cut to five characters. A last name "ab-cdefg"
        // gives "ABCDE", and the first free value from ABCDE0000 to ABCDE9999 is returned; null
        // once all are used.
        string code = Regex.Replace(lastName, @"[^a-zA-Z0-9]", "").ToUpper();
        // only keep the first 5 characters
        code = code.Substring(0, Math.Min(code.Length, 5));
        for (var i = 0; i < 10000; i++) {
          var sChartNum = string.Format("{0}{1:D4}", code, i);
          if (!IsExistingPatient(s, sChartNum, true)) {
            return sChartNum;
          }
        }
        Log.Error(logTag, "LytecUtil:GeneratePatientChartNumber - unable to generate unique code based on '{0}'", code);
        return null;
      }
      s.Open("select Value from [Practice Setting] where [Setting ID] = 35 and Context = 0 and [Sub Value] = 0 and Type = 1");
      // Starting point is the counter kept in Practice Setting; with no row, or a value below 1,
      // it falls back to the highest all-digit chart number in Patient and Archive Patient.
      int cur = s.IsEof ? 0 : s.I("Value");
      if (cur < 1) {
        s.Open("select top 1 [Chart Number] from Patient where not [Chart Number] like '%[^0-9]%' order by [Chart Number] desc");
        cur = s.IsEof ? 0 : s.I("Chart Number");
        s.Open("select top 1 [Chart Number] from [Archive Patient] where not [Chart Number] like '%[^0-9]%' order by [Chart Number] desc");
        cur = Math.Max(cur, s.IsEof ? 0 : s.I("Chart Number"));
      }
      // With a start of 41 and an increment of 1 the first try is "000000042", and each later try
      // steps by the increment.
      cur += incr;
      for (int i = cur; i < 999999999; i += incr) {
        var sChartNum = string.Format("{0:D9}", i);
        if (!IsExistingPatient(s, sChartNum, true)) {
          s.AddPar("chartNo", i);
          // The chosen number is saved back as the counter, so the next call starts from it.
          s.SqlServerInsertOrUpdate("Practice Setting", "*Setting ID", "35", "*Context", "0", "*Sub Value", "0", "*Type", "1", "Value", "@chartNo");
          return sChartNum;
        }
      }
      Log.Error(logTag, "LytecUtil:GeneratePatientChartNumber - unable to generate unique numeric code");
      return null;
    }

    /// <summary>
    /// Only digits are kept. "12345-6789" gives "12345" and "6789"; "123" gives "00123" and "";
    /// "1234567" gives "12345" and "0067".
    /// </summary>
    public static void ParseZip(string fullZip, out string outZip, out string outPlus4) {
      outZip = "";
      outPlus4 = "";
      if (!string.IsNullOrEmpty(fullZip)) {
        fullZip = Regex.Replace(fullZip, @"[^0-9]", "").Trim();
        if (fullZip.Length <= 5) {
          outZip = fullZip;
        } else {
          outZip = fullZip.Substring(0, 5).Trim();
          outPlus4 = fullZip.Substring(5).Trim();
        }

        if (outZip != "")
          outZip = outZip.PadLeft(5, '0');
        if (outPlus4 != "")
          outPlus4 = outPlus4.PadLeft(4, '0');
      }
    }

    /// <summary>
    /// Null parts count as empty; a short ZIP is padded to five digits and the plus-4 to four.
    /// "123" with "45" gives "00123-0045"; an empty plus-4 returns the ZIP alone.
    /// </summary>
    public static string MakeZip(string zip, string zipPlus4) {
      zip = (zip ?? "").Trim();
      zipPlus4 = (zipPlus4 ?? "").Trim();
      if (zip != "" && zip.Length < 5)
        zip = zip.PadLeft(5, '0');
      if (zipPlus4 != "" && zipPlus4.Length < 5)
        zipPlus4 = zipPlus4.PadLeft(4, '0');
      if (zip != "" && zipPlus4 != "")
        return zip + '-' + zipPlus4;
      return zip;
    }
  }
}
