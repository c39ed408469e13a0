using System;
using System.Globalization;

namespace DallaLia.PelraLix
{
   /// <summary>
   /// HL7 v2 dates (DT, YYYYMMDD) and timestamps (DTM, YYYYMMDDHHMMSS[+/-ZZZZ]). DateTime.MinValue
   /// stands for "no date" both ways.
   /// </summary>
   public static class HL7Util
   {
      static readonly string[] DtmFormats = { "yyyy", "yyyyMM", "yyyyMMdd", "yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss" };

      public static string MakeHL7Date(DateTime dt)
      {
         return dt == DateTime.MinValue ? "" : dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
      }

      public static string MakeHL7TimeStamp(DateTime dt)
      {
         return dt == DateTime.MinValue ? "" : dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Read a timestamp as the clock time of the time zone tzSuffix ("+HHMM" or "-HHMM", the
      /// message's own, from MSH-7): a timestamp with another offset is moved into that zone, one
      /// without an offset is taken as it stands. Fractions of seconds are dropped. MinValue when
      /// blank or not a timestamp.
      /// </summary>
      public static DateTime ParseHL7TimeStamp(string ts, string tzSuffix)
      {
         ts = (ts ?? "").Trim();
         string offset = "";
         int signPos = ts.IndexOfAny(new char[] { '+', '-' });
         if (signPos >= 0)
         {
            offset = ts.Substring(signPos);
            ts = ts.Substring(0, signPos);
         }
         int dotPos = ts.IndexOf('.');
         if (dotPos >= 0)
            ts = ts.Substring(0, dotPos);

         DateTime dt;
         if (!DateTime.TryParseExact(ts, DtmFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            return DateTime.MinValue;
         if (offset != "" && !String.IsNullOrEmpty(tzSuffix) && offset != tzSuffix)
            dt = dt - ParseOffset(offset) + ParseOffset(tzSuffix);
         return dt;
      }

      static TimeSpan ParseOffset(string offset)
      {
         var span = new TimeSpan(int.Parse(offset.Substring(1, 2)), int.Parse(offset.Substring(3, 2)), 0);
         return offset[0] == '-' ? span.Negate() : span;
      }
   }
}
