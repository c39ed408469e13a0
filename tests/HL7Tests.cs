using System;
using DallaLia.PelraLix;
using Xunit;

namespace Tests
{
   public class HL7Tests
   {
      /// <summary>
      /// Every segment ends in \r, including the last. \T\ and \F\ are the escapes for &amp; and |.
      /// Get decodes them, while Serialize gives them back exactly as they came.
      /// </summary>
      const string Adt =
         "MSH|^~\\&|Medisoft|Smith \\T\\ Jones Clinic|draleRex|KEY1|20240301101500||ADT^A08^ADT_A01|1042|P^T|2.5.1|||AL|NE\r" +
         "EVN|A08|20240301101500^S||||20240301101500\r" +
         "PID|1|CH001|CH001^^^Medisoft^MR||O'Neil^Mary^Ann^Jr^^^L~O'Neil^Molly^^^^^N||19800102^D|F||2106-3^White^CDCREC~2028-9^Asian^CDCREC|" +
         "12 Main St\\F\\Apt 4^^Springfield^IL^62701||(217)555-0100^PRN^PH~^NET^Internet^mary@example.com|(217)555-0199^WPN^PH|||||123-45-6789\r" +
         "PV1|1|U|||||DOC1^Welby^Marcus^^^^^^Medisoft^^^^AN~1234567890^Welby^Marcus^^^^^^CMS^^^^NPI\r";

      const string Siu =
         "MSH|^~\\&|Lytec|Smith Clinic|draleRex|KEY1|20240301101500||SIU^S12^SIU_S12|2001|P^T|2.5.1|||AL|NE\r" +
         "SCH|77.2001^Lytec|77.2001^Lytec||DOC1|||CHK^Checkup^99CALVEZA|Normal^Normal^HL70277|30|min|^^^20240305090000^20240305093000|||||jdoe||||jdoe^^^^^^^^^^^^AN|||||Booked^Confirmed^HL70278\r" +
         "NTE|||Bring X-rays \\E\\ labs\\R\\knee \\S\\ hip\r" +
         "PID|1|CH001|CH001^^^Lytec^MR||Doe^John\r" +
         "RGS|1\r" +
         "AIL|1||^^^Room 1^^C^^^Exam room^^Lytec|||||||||Booked^Confirmed^HL70278\r" +
         "AIP|1||DOC1^Welby^Marcus^^^^^^Lytec^^^^AN|||20240305090000|||30|min||Booked^Confirmed^HL70278\r";

      [Fact]
      public void AdtRoundTripsAndReadsUnescaped()
      {
         var msg = HL7Message.Parse(Adt);
         Assert.Equal(Adt, msg.Serialize());
         // Get takes the segment counted from 0, then the field, component and repeat counted from
         // 1. In MSH, field 1 is the field separator itself.
         Assert.Equal("|", msg.Get(0, 1, 1, 1));
         Assert.Equal("^~\\&", msg.Get(0, 2, 1, 1));
         Assert.Equal("Smith & Jones Clinic", msg.Get(0, 4, 1, 1));
         Assert.Equal("A08", msg.Get(0, 9, 2, 1));
         Assert.Equal("Molly", msg.Get(2, 5, 2, 2));
         Assert.Equal(2, msg.RepeatCt(2, 10));
         Assert.Equal("12 Main St|Apt 4", msg.Get(2, 11, 1, 1));
         Assert.Equal("mary@example.com", msg.Get(2, 13, 4, 2));
         Assert.Equal("123-45-6789", msg.Get(2, 19, 1, 1));
         Assert.Equal("NPI", msg.Get(3, 7, 13, 2));
      }

      [Fact]
      public void SiuRoundTripsAndIsRewrittenAsCancel()
      {
         var msg = HL7Message.Parse(Siu);
         Assert.Equal(Siu, msg.Serialize());
         // \E\, \R\ and \S\ read back as \, ~ and ^.
         Assert.Equal("Bring X-rays \\ labs~knee ^ hip", msg.Get(2, 3, 1, 1));
         Assert.Equal("20240305093000", msg.Get(1, 11, 5, 1));

         // As MakeAppointmentDeleteMessage does: fields replaced, the rest kept
         msg.Set(0, 9, 2, "S15");
         int sch = msg.FindNextSeg("SCH", 0);
         msg.SetCE(sch, 25, new HL7Message.CE("Cancelled", "Deleted", "HL70278"));
         // Index 8 after splitting is MSH-9, since MSH-1 is the separator. Setting one component
         // keeps the others, so only S15 changes.
         Assert.Equal("SIU^S15^SIU_S12", msg.Serialize().Split('\r')[0].Split('|')[8]);
         Assert.Equal("Deleted", msg.Get(sch, 25, 2, 1));
         Assert.Equal("jdoe", msg.Get(sch, 20, 1, 1));
      }

      [Fact]
      public void FindNextSegStartsAfterTheGivenSegment()
      {
         var msg = HL7Message.Parse(Siu);
         // The search starts after the given segment. SCH is segment 1, so searching from 1
         // returns -1, which means not found.
         Assert.Equal(1, msg.FindNextSeg("SCH", 0));
         Assert.Equal(-1, msg.FindNextSeg("SCH", 1));
         Assert.Equal(6, msg.FindNextSeg("AIP", msg.FindNextSeg("AIL", 1)));
         Assert.Equal(-1, msg.FindNextSeg("FT1", 0));
      }

      [Fact]
      public void GetAndSetPastTheEnd()
      {
         // Setting past the end adds segments and fields, and MSH gets its encoding characters.
         // Trailing empty fields are not written, so setting field 40 to "" still leaves PID
         // ending at field 30. Values are escaped when written.
         var msg = new HL7Message();
         msg.Set(0, 0, "MSH");
         msg.Set(0, 9, 2, "A04");
         msg.Set(1, 0, "PID");
         msg.Set(1, 30, "N");
         msg.Set(1, 40, "");
         msg.Set(1, 3, 5, "MR");
         msg.Set(1, 2, "a|b^c");
         msg.SetCE(1, 10, 2, new HL7Message.CE("2028-9", "Asian", "CDCREC"));
         msg.SetCE(1, 22, new HL7Message.CE());

         Assert.Equal("MSH|^~\\&|||||||^A04\rPID||a\\F\\b\\S\\c|^^^^MR|||||||~2028-9^Asian^CDCREC||||||||||||||||||||N\r", msg.Serialize());
         Assert.Equal("a|b^c", msg.Get(1, 2, 1, 1));
         Assert.Equal("", msg.Get(1, 29, 1, 1));
         Assert.Equal("", msg.Get(1, 30, 2, 1));
         Assert.Equal("", msg.Get(1, 30, 1, 2));
         // Out-of-range indexes, including a negative segment, read as "" instead of throwing.
         Assert.Equal("", msg.Get(1, 99, 1, 1));
         Assert.Equal("", msg.Get(-1, 3, 1, 1));
         Assert.Equal("", msg.Get(2, 0, 1, 1));
         Assert.Equal(0, msg.RepeatCt(1, 5));
      }

      [Fact]
      public void TimeStampsAreReadInTheMessagesZone()
      {
         Assert.Equal("", HL7Util.MakeHL7TimeStamp(DateTime.MinValue));
         Assert.Equal("19800102", HL7Util.MakeHL7Date(new DateTime(1980, 1, 2)));
         Assert.Equal(new DateTime(1980, 1, 2), HL7Util.ParseHL7TimeStamp("19800102", "-0500"));
         // The stamp's own +0000 is converted to the -0500 zone, so 10:30 becomes 05:30 and the
         // fraction of a second is dropped. A date-only stamp is not shifted.
         Assert.Equal(new DateTime(2024, 3, 1, 5, 30, 0), HL7Util.ParseHL7TimeStamp("20240301103000.25+0000", "-0500"));
         Assert.Equal(DateTime.MinValue, HL7Util.ParseHL7TimeStamp("", ""));
      }

      [Fact]
      public void TriggerCodesMatchTheDatabase()
      {
         // GetNextTrigger picks the statuses 'R' and 'T'; every status written must read back
         Assert.Equal(TriggerRec.StatusEnum.Ready, TriggerRec.DbToStatusEnum("R"));
         Assert.Equal("T", TriggerRec.StatusEnumToDb(TriggerRec.StatusEnum.TemporaryError));
         foreach (TriggerRec.StatusEnum s in Enum.GetValues(typeof(TriggerRec.StatusEnum)))
            Assert.Equal(s, TriggerRec.DbToStatusEnum(TriggerRec.StatusEnumToDb(s)));
         Assert.Equal(TriggerRec.ActionEnum.Delete, TriggerRec.DbToActionEnum("D"));
         Assert.Equal(TriggerRec.TableTypeEnum.Appointment, TriggerRec.DbToTableTypeEnum("appointment"));
         // An unknown code throws instead of mapping to a default.
         Assert.Throws<NotImplementedException>(() => TriggerRec.DbToActionEnum("X"));
      }
   }
}
