using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DallaLia.Model;

namespace DallaLia.PelraLix
{
   /// <summary>
   /// An HL7 v2 message: segments ended by \r, each a list of fields as they stand in the text
   /// (escaped). Segments count from 0 (the MSH), fields, components and repetitions from 1. In the
   /// MSH, field 1 is the field separator and field 2 the encoding characters, as HL7 numbers them.
   /// Set escapes the separators in a value (\F\ \S\ \R\ \E\ \T\) and Get removes those escapes;
   /// Get gives "" for anything absent, also for segment -1.
   /// </summary>
   public class HL7Message
   {
      /// <summary>
      /// Coded element: code, text and the name of the coding system. An empty CE leaves the field empty.
      /// </summary>
      public class CE
      {
         public string Code;
         public string Text;
         public string CodingSystem;

         public CE()
         {
         }

         public CE(string code, string text, string codingSystem)
         {
            Code = code;
            Text = text;
            CodingSystem = codingSystem;
         }
      }

      const string EscapeCodes = "FSRET";    // in the order of Separators()

      char FieldSep = '|';
      char CompSep = '^';
      char RepSep = '~';
      char EscChar = '\\';
      char SubSep = '&';

      // Each segment: [0] the name, then the fields (for the MSH, [1] is MSH-2)
      List<List<string>> Segs = new List<List<string>>();

      /// <summary>
      /// Read a message; the separators come from its MSH. Lines may also end with \n or \r\n.
      /// </summary>
      public static HL7Message Parse(string text)
      {
         var msg = new HL7Message();
         foreach (var line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
         {
            if (line.StartsWith("MSH") && line.Length >= 8)
            {
               msg.FieldSep = line[3];
               msg.CompSep = line[4];
               msg.RepSep = line[5];
               msg.EscChar = line[6];
               msg.SubSep = line[7];
            }
            msg.Segs.Add(line.Split(msg.FieldSep).ToList());
         }
         return msg;
      }

      public string Serialize()
      {
         var sb = new StringBuilder();
         foreach (var seg in Segs)
            sb.Append(String.Join(FieldSep.ToString(), seg)).Append('\r');
         return sb.ToString();
      }

      /// <summary>
      /// Field 0 names the segment: Set(seg, 0, "PID") starts a segment at seg, which may be one past
      /// the last. Any other field is replaced as a whole by the value.
      /// </summary>
      public void Set(int seg, int field, string value)
      {
         if (field == 0)
         {
            if (seg == Segs.Count)
               Segs.Add(new List<string> { value });
            Segs[seg][0] = value;
            if (value == "MSH" && Segs[seg].Count < 2)
               Segs[seg].Add(new string(new char[] { CompSep, RepSep, EscChar, SubSep }));
            return;
         }
         SetField(seg, field, Escape(value));
      }

      /// <summary>
      /// Set one component of the field's first repetition, keeping the other components.
      /// </summary>
      public void Set(int seg, int field, int comp, string value)
      {
         var comps = GetRaw(seg, field).Split(RepSep)[0].Split(CompSep).ToList();
         while (comps.Count < comp)
            comps.Add("");
         comps[comp - 1] = Escape(value);
         SetRep(seg, field, 1, JoinTrimmed(comps, CompSep));
      }

      public string Get(int seg, int field, int comp, int rep)
      {
         if (seg < 0 || seg >= Segs.Count)
            return "";
         var parts = Segs[seg];
         if (field == 0)
            return parts[0];
         if (parts[0] == "MSH" && field <= 2)
            return field == 1 ? FieldSep.ToString() : parts[1];
         string[] reps = GetRaw(seg, field).Split(RepSep);
         if (rep > reps.Length)
            return "";
         string[] comps = reps[rep - 1].Split(CompSep);
         if (comp > comps.Length)
            return "";
         return Unescape(comps[comp - 1]);
      }

      /// <summary>
      /// Index of the first segment with this name after segment 'after', or -1
      /// </summary>
      public int FindNextSeg(string name, int after)
      {
         for (int i = after + 1; i < Segs.Count; i++)
         {
            if (Segs[i][0] == name)
               return i;
         }
         return -1;
      }

      /// <summary>
      /// Number of repetitions in a field (0 when it is empty or absent)
      /// </summary>
      public int RepeatCt(int seg, int field)
      {
         string raw = GetRaw(seg, field);
         return raw == "" ? 0 : raw.Split(RepSep).Length;
      }

      #region Data types

      /// <summary>
      /// XPN person name: the legal name, then the nickname (if any) as a second repetition.
      /// </summary>
      public void SetXPN(int seg, int field, ContactInfo ci)
      {
         var reps = new List<string>();
         if (ci != null)
         {
            reps.Add(Comps(ci.LastName, ci.FirstName, ci.MiddleName, ci.Suffix, "", "", "L"));
            if (!String.IsNullOrWhiteSpace(ci.Nickname))
               reps.Add(Comps(ci.LastName, ci.Nickname, "", "", "", "", "N"));
         }
         SetField(seg, field, String.Join(RepSep.ToString(), reps));
      }

      /// <summary>
      /// XAD address: street, other designation (second street line), city, state, zip
      /// </summary>
      public void SetXAD(int seg, int field, AddressInfo adr)
      {
         SetField(seg, field, adr == null ? "" : Comps(adr.Street1, adr.Street2, adr.City, adr.State, adr.Zip));
      }

      /// <summary>
      /// XTN of one business phone number
      /// </summary>
      public void SetXTN(int seg, int field, string phone)
      {
         SetField(seg, field, String.IsNullOrWhiteSpace(phone) ? "" : Comps(phone, "WPN", "PH"));
      }

      public void SetCE(int seg, int field, CE ce)
      {
         SetField(seg, field, Comps(ce.Code, ce.Text, ce.CodingSystem));
      }

      public void SetCE(int seg, int field, int rep, CE ce)
      {
         SetRep(seg, field, rep, Comps(ce.Code, ce.Text, ce.CodingSystem));
      }

      /// <summary>
      /// XTN: the home field gets the home phone, mobile phone and e-mail as repetitions, the work
      /// field the work phone.
      /// </summary>
      public void SetXTN(int seg, int homeField, int workField, ContactInfo ci, FhCoreBase.EhrType ehr)
      {
         var home = new List<string>();
         string work = "";
         if (ci != null)
         {
            if (!String.IsNullOrWhiteSpace(ci.HomePhone))
               home.Add(Comps(ci.HomePhone, "PRN", "PH"));
            if (!String.IsNullOrWhiteSpace(ci.MobilePhone))
               home.Add(Comps(ci.MobilePhone, "PRN", "CP"));
            if (!String.IsNullOrWhiteSpace(ci.Email))
               home.Add(Comps("", "NET", "Internet", ci.Email));
            if (!String.IsNullOrWhiteSpace(ci.WorkPhone))
               work = Comps(ci.WorkPhone, "WPN", "PH");
         }
         SetField(seg, homeField, String.Join(RepSep.ToString(), home));
         SetField(seg, workField, work);
      }

      /// <summary>
      /// XCN: the practice's code for the person (assigning authority productName, identifier type
      /// AN, which ImportDFT looks for when a DFT comes back), then the NPI when known.
      /// </summary>
      public void SetXCN(int seg, int field, ContactInfo ci, string productName, FhCoreBase.EhrType ehr)
      {
         var reps = new List<string>();
         if (ci != null)
         {
            reps.Add(Comps(ci.Id, ci.LastName, ci.FirstName, ci.MiddleName, ci.Suffix, "", "", "", productName, "", "", "", "AN"));
            if (!String.IsNullOrWhiteSpace(ci.NPI))
               reps.Add(Comps(ci.NPI, ci.LastName, ci.FirstName, ci.MiddleName, ci.Suffix, "", "", "", "CMS", "", "", "", "NPI"));
         }
         SetField(seg, field, String.Join(RepSep.ToString(), reps));
      }

      #endregion

      #region Helpers

      char[] Separators()
      {
         return new char[] { FieldSep, CompSep, RepSep, EscChar, SubSep };
      }

      int FieldIndex(int seg, int field)
      {
         return Segs[seg][0] == "MSH" ? field - 1 : field;
      }

      string GetRaw(int seg, int field)
      {
         if (seg < 0 || seg >= Segs.Count)
            return "";
         int ix = FieldIndex(seg, field);
         return ix < Segs[seg].Count ? Segs[seg][ix] : "";
      }

      // Empty fields past the end are not added
      void SetField(int seg, int field, string raw)
      {
         var parts = Segs[seg];
         int ix = FieldIndex(seg, field);
         if (ix >= parts.Count && raw == "")
            return;
         while (parts.Count <= ix)
            parts.Add("");
         parts[ix] = raw;
      }

      void SetRep(int seg, int field, int rep, string raw)
      {
         var reps = GetRaw(seg, field).Split(RepSep).ToList();
         while (reps.Count < rep)
            reps.Add("");
         reps[rep - 1] = raw;
         SetField(seg, field, JoinTrimmed(reps, RepSep));
      }

      // Escaped components, without trailing empty ones
      string Comps(params string[] values)
      {
         return JoinTrimmed(values.Select(v => Escape(v)).ToList(), CompSep);
      }

      static string JoinTrimmed(List<string> items, char sep)
      {
         while (items.Count > 0 && items[items.Count - 1] == "")
            items.RemoveAt(items.Count - 1);
         return String.Join(sep.ToString(), items);
      }

      string Escape(string value)
      {
         if (String.IsNullOrEmpty(value))
            return "";
         var seps = Separators();
         var sb = new StringBuilder();
         foreach (char c in value)
         {
            int ix = Array.IndexOf(seps, c);
            if (ix >= 0)
               sb.Append(EscChar).Append(EscapeCodes[ix]).Append(EscChar);
            else
               sb.Append(c);
         }
         return sb.ToString();
      }

      // Escape sequences other than the five separators' stay as they are
      string Unescape(string raw)
      {
         if (raw.IndexOf(EscChar) < 0)
            return raw;
         var seps = Separators();
         var sb = new StringBuilder();
         for (int i = 0; i < raw.Length; i++)
         {
            int ix = raw[i] == EscChar && i + 2 < raw.Length && raw[i + 2] == EscChar ? EscapeCodes.IndexOf(raw[i + 1]) : -1;
            if (ix >= 0)
            {
               sb.Append(seps[ix]);
               i += 2;
            }
            else
               sb.Append(raw[i]);
         }
         return sb.ToString();
      }

      #endregion
   }
}
