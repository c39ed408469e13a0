/*
 * Holds a color as three channels and packs them into one integer, with red in the low byte.
 */
using Newtonsoft.Json;

namespace ELLERA.Common.Models
{
	public class AppointmentColor
	{
		public int Red { get; set; }
		public int Green { get; set; }
		public int Blue { get; set; }

		/// <summary>
		/// Excluded from JSON, so only Red, Green and Blue are serialized. For example, channels
		/// 0x12, 0x34 and 0x56 pack to 0x563412, and the setter ignores bits above 23.
		/// </summary>
		[JsonIgnore]
		public int RGB
		{
			get	{
				return (Red & 0xff) | ((Green & 0xff) << 8) | ((Blue & 0xff) << 16);
			}
			set {
				Red					= (value & 0xff);
				Green				= (value >> 8) & 0xff;
				Blue				= (value >> 16) & 0xff;
			}
		}
	}
}
