namespace Models.Dto.AppStream
{
	/// <summary>
	/// One dynamic app assigned to a user, as a row of the user's app file. Id numbers the rows
	/// from 1.
	/// </summary>
	public class DynamicAppDetails
	{
		public int Id { get; set; }
		public string AppName { get; set; }
		public string LaunchPath { get; set; }
		public string AppIconB64 { get; set; }
	}
}
