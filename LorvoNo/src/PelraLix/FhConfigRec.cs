/*
 * Holds one practice's settings: its database path, one key per service, a template path and HL7
 * options. An empty string means a key is absent. SameConnection and ConName consider only the
 * path and the keys, not the template or HL7 fields. Clone makes a deep copy through a JSON round
 * trip.
 */
using System;
using DallaLia;

namespace PelraLix
{
    public class FhConfigRec
    {
        /// <summary>
        /// Being readonly, this field is filled during Clone through the constructor parameter of
        /// the same name.
        /// </summary>
        public readonly String PracticeDbPath;

        public String PracticeGuid = "";
        public String MobileApiKey = "";
        public String DralerexPlusApiKey = "";
        public String DralanoApiKey = "";
        public String SchedApiKey = "";

        public String TemplatePath = "";

        public int HL7PollIntervalSecs;
        public Boolean HL7SendPatients;
        public Boolean HL7SendAppointments;
        public Boolean HL7ReceiveCharges;
        public Boolean HL7AppendResourceToCalendarID;

        public FhConfigRec(String practiceDbPath)
        {
            PracticeDbPath = practiceDbPath;
        }
        public Boolean HaveAnyApiKeys()
        {
            // True when any one of the four keys is non-empty.
            return MobileApiKey != "" || DralerexPlusApiKey != "" || DralanoApiKey != "" || SchedApiKey != "";
        }
        public Boolean SameConnection(FhConfigRec other)
        {
            // Compares case-insensitively, so "ABC" matches "abc". A null other throws
            // NullReferenceException.
            return
                String.Compare(PracticeDbPath, other.PracticeDbPath, true) == 0 &&
                String.Compare(MobileApiKey, other.MobileApiKey, true) == 0 &&
                String.Compare(DralerexPlusApiKey, other.DralerexPlusApiKey, true) == 0 &&
                String.Compare(DralanoApiKey, other.DralanoApiKey, true) == 0 &&
                String.Compare(SchedApiKey, other.SchedApiKey, true) == 0;
        }

        /// <summary>
        /// Kept out of the JSON so that Clone doesn't try to set the computed value. For example,
        /// path "p" with MobileApiKey "k1" and SchedApiKey "s2" gives "p|MOBILE:k1|SCHED:s2".
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public String ConName => PracticeDbPath + (MobileApiKey != "" ? "|MOBILE:" + MobileApiKey : "") +
            (DralerexPlusApiKey != "" ? "|EMDSPLUS:" + DralerexPlusApiKey : "") +
            (DralanoApiKey != "" ? "|DRALANO:" + DralanoApiKey : "") +
            (SchedApiKey != "" ? "|SCHED:" + SchedApiKey : "");

        public FhConfigRec Clone()
        {
            // The serialize/deserialize round trip copies every public field into a new instance,
            // so later edits to the copy don't touch the original.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FhConfigRec>(Newtonsoft.Json.JsonConvert.SerializeObject(this));
        }
    }
}
