/*
 * Supplies option lists for the pickers on a patient form. Each category, such as gender or
 * language, has its own array of ID and description pairs.
 */
namespace ELLERA.Common.Models
{
	public class PatientDropDownLists
	{
		public PickerOption[] GenderList { get; set; }
		public PickerOption[] RaceList { get; set; }
		public PickerOption[] MaritalStatusList { get; set; }
		public PickerOption[] EthnicityList { get; set; }
		public PickerOption[] LanguageList { get; set; }
		public PickerOption[] EmploymentStatusList { get; set; }
		public PickerOption[] RelationshipList { get; set; }
	}
}
