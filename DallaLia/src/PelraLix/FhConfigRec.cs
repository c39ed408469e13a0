/*
 * Holds one practice connection's settings: a fixed database path, four API keys, HL7 polling
 * options and a template path. Two records count as the same connection when the path and all keys
 * match ignoring case. ConName builds a readable key from those same fields, and Clone copies a
 * record through a JSON round trip.
 */
using Newtonsoft.Json;
using DallaLia;

namespace PelraLix
{
	public class FhConfigRec
	{
		/// <summary>
		/// Readonly and set only by the constructor; Clone still copies it because Json.NET passes
		/// the serialized PracticeDbPath value to the constructor parameter with the matching name.
		/// </summary>
		public readonly string	PracticeDbPath;
		public string						PracticeGuid = "";
		public string						MobileApiKey = "";
		public string						DralerexPlusApiKey = "";
		public string						DralanoApiKey = "";
		public string						SchedApiKey = "";

		public int							HL7PollIntervalSecs;
		public bool							HL7SendPatients;
		public bool							HL7SendAppointments;
		public bool							HL7ReceiveCharges;
		public bool							HL7AppendResourceToCalendarID;

		public string						TemplatePath = "";

		public FhConfigRec(string practiceDbPath)
		{
			PracticeDbPath = practiceDbPath;
		}

		public bool HaveAnyApiKeys ()
		{
			// An empty string means the key is unset; a key set to null counts as present here,
			// because null differs from "".
			return MobileApiKey != "" || DralerexPlusApiKey != "" || DralanoApiKey != "" || SchedApiKey != "";
		}

		public bool SameConnection (FhConfigRec other)
		{
			// Ignores PracticeGuid, the HL7 settings and TemplatePath, so records that differ only
			// in those are the same connection; a null other throws.
			return
				string.Compare(PracticeDbPath, other.PracticeDbPath, true) == 0 &&
				string.Compare(MobileApiKey, other.MobileApiKey, true) == 0 &&
				string.Compare(DralerexPlusApiKey, other.DralerexPlusApiKey, true) == 0 &&
				string.Compare(DralanoApiKey, other.DralanoApiKey, true) == 0 &&
				string.Compare(SchedApiKey, other.SchedApiKey, true) == 0;
		}

		[JsonIgnore]
		public string	ConName
		{
			get	{
				// For example, path P with MobileApiKey K1 and SchedApiKey K2 gives
				// "P|MOBILE:K1|SCHED:K2". Unlike SameConnection, this keeps the original case.
				return PracticeDbPath + (MobileApiKey != "" ? "|MOBILE:" + MobileApiKey : "") + (DralerexPlusApiKey != "" ? "|EMDSPLUS:" + DralerexPlusApiKey : "") + (DralanoApiKey != "" ? "|DRALANO:" + DralanoApiKey : "") + (SchedApiKey != "" ? "|SCHED:" + SchedApiKey : "");
			}
		}

		public FhConfigRec	Clone ()
		{
			// Makes an independent copy through Json.NET; ConName is marked JsonIgnore, so it is
			// rebuilt from the copied fields rather than copied.
			return JsonConvert.DeserializeObject<FhConfigRec> (JsonConvert.SerializeObject (this));
		}
	}
}
