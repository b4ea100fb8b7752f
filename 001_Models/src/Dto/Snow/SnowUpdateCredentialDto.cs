/*
 * Request body carrying an account, its Netbios value and a new password.
 */
namespace Models.Dto.Snow
{
	public class SnowUpdateCredentialDto
	{
		public string ApiKey { get; set; }
		public string Netbios { get; set; }
		public string Samaccount { get; set; }
		public string NewPassword { get; set; }
	}
}
