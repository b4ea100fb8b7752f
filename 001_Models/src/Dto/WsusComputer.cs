/*
 * Holds one WSUS computer entry with its needed update count and status.
 */
namespace Models.Dto
{
	public class WsusComputer
	{
		public string? Computer { get; set; }
		public string? IP { get; set; }
		public string? LastReport { get; set; }
		public int NeededUpdate { get; set; }
		public string? Status { get; set; }
	}
}
