using System;
using System.Collections.Generic;

namespace DallaLia.PelraLix
{
   /// <summary>
   /// A row of MSLSVC_Trigger, written by the practice database's triggers when a patient or an
   /// appointment changes. In the database TableType holds the enum name ("Patient",
   /// "Appointment"), Action one letter (I, U, D) and Status one letter: R ready and T temporary
   /// error are still to be sent; S sent, P permanent error and I ignored are done. Values holds the
   /// changed columns as name, old value, new value triples separated by \u000B.
   /// </summary>
   public class TriggerRec
   {
      public enum TableTypeEnum
      {
         Patient,
         Appointment
      }

      public enum ActionEnum
      {
         Insert,
         Update,
         Delete
      }

      public enum StatusEnum
      {
         Ready,
         Sent,
         TemporaryError,
         PermanentError,
         Ignored
      }

      public class ValuePair
      {
         public string OldValue;
         public string NewValue;
      }

      public int Id;
      public DateTime Stamp;
      public TableTypeEnum TableType;
      public string KeyValue;
      public ActionEnum Action;
      public StatusEnum Status;
      public Dictionary<string, ValuePair> Values;

      const string ActionCodes = "IUD";      // in the order of ActionEnum
      const string StatusCodes = "RSTPI";    // in the order of StatusEnum

      public static ActionEnum DbToActionEnum(string dbVal)
      {
         return (ActionEnum)CodeIndex(ActionCodes, dbVal, "action");
      }

      public static StatusEnum DbToStatusEnum(string dbVal)
      {
         return (StatusEnum)CodeIndex(StatusCodes, dbVal, "status");
      }

      public static string StatusEnumToDb(StatusEnum status)
      {
         return StatusCodes[(int)status].ToString();
      }

      public static TableTypeEnum DbToTableTypeEnum(string dbVal)
      {
         return (TableTypeEnum)Enum.Parse(typeof(TableTypeEnum), dbVal, true);
      }

      static int CodeIndex(string codes, string dbVal, string what)
      {
         int ix = (dbVal ?? "").Length == 1 ? codes.IndexOf(dbVal[0]) : -1;
         if (ix < 0)
            throw new NotImplementedException(String.Format("TriggerRec - unhandled {0} '{1}'", what, dbVal));
         return ix;
      }
   }
}
