using System;

namespace PelraLix {
	public class FhConfigRec {
		/// <summary>
		/// The connection name is the database path plus one "|TAG:key" segment per non-empty key,
		/// in a fixed order. For example, path "P" with only a sched key "k" gives "P|SCHED:k". It
		/// is not serialized.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore] public string ConName { get { return PracticeDbPath + (MobileApiKey != ""	? "|MOBILE:" + MobileApiKey	: "")
																			+ (DralerexPlusApiKey != ""	? "|EMDSPLUS:" + DralerexPlusApiKey	: "")
																			+ (DralanoApiKey != ""	? "|DRALANO:" + DralanoApiKey		: "")
																			+ (SchedApiKey != ""	? "|SCHED:" + SchedApiKey		: ""); } }
		public readonly string PracticeDbPath;
		public string PracticeGuid				= "";
		public string MobileApiKey				= "";
		public string DralerexPlusApiKey			= "";
		public string DralanoApiKey				= "";
		public string SchedApiKey				= "";
		public string TemplatePath				= "";
		public int HL7PollIntervalSecs;
		public bool HL7SendPatients;
		public bool HL7SendAppointments;
		public bool HL7ReceiveCharges;
		public bool HL7AppendResourceToCalendarID;

		public FhConfigRec (string practiceDbPath) {
			PracticeDbPath = practiceDbPath;
		}

		public FhConfigRec Clone () {
			// The copy is made by a JSON round trip, so only serialized members survive. ConName
			// is skipped because it is derived.
			return Newtonsoft.Json.JsonConvert.DeserializeObject<FhConfigRec>(Newtonsoft.Json.JsonConvert.SerializeObject(this));
		}

		public bool HaveAnyApiKeys () {
			return MobileApiKey != "" || DralerexPlusApiKey != "" || DralanoApiKey != "" || SchedApiKey != "";
		}

		/// <summary>
		/// Paths and keys compare case-insensitively. PracticeGuid, TemplatePath and the HL7
		/// settings are ignored, so records that differ only in those count as the same connection.
		/// </summary>
		public bool SameConnection (FhConfigRec other) {
			return	String.Compare(PracticeDbPath,	other.PracticeDbPath,	true) == 0 &&
					String.Compare(MobileApiKey,	other.MobileApiKey,		true) == 0 &&
					String.Compare(DralerexPlusApiKey,	other.DralerexPlusApiKey,	true) == 0 &&
					String.Compare(DralanoApiKey,	other.DralanoApiKey,		true) == 0 &&
					String.Compare(SchedApiKey,		other.SchedApiKey,		true) == 0;
		}
	}
}
