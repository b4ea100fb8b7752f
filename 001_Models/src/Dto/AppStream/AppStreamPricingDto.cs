/*
 * Holds one AppStream pricing row, with hours and cost kept as text.
 */
namespace Models.Dto.AppStream;

public class AppStreamPricingDto
{
	public string GroupBy { get; set; }
	public string InstanceType { get; set; }
	public string Hours { get; set; }
	public string Cost { get; set; }
}
