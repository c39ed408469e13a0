/*
 * One picker entry: a string ID and the text shown for it.
 */
namespace ELLERA.Common.Models
{
	public class PickerOption
	{
		public string ID { get; set; }
		public string Description { get; set; }
	}
}
