using System;
using System.Collections.Generic;
using DallaLia.Model;

namespace DallaLia.PelraLix
{
   /// <summary>
   /// The setters that take FhCoreBase.EhrType, apart from HL7Message.cs because they compile only
   /// together with FhCoreBase. The receiving EHRs all take these data types in the same form.
   /// </summary>
   public partial class HL7Message
   {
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
   }
}
