/*
 * Holds license counts in use and purchased, with validity and connection flags.
 */
namespace Models.Dto
{
	public class WorkspacesManagerLicense
	{
		public string? Id { get; set; }
		public int LicenseInUse { get; set; }
		public int LicensePurchased { get; set; }
		public bool IsValid { get; set; }
		public bool Connected { get; set; }
	}
}
