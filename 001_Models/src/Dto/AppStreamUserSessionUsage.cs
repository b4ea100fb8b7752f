/*
 * Totals one user's session duration and price on a fleet, with a separate RDS price and flag.
 */
namespace Models.Dto;

public class AppStreamUserSessionUsage
{
    public string UserId { get; set; }

    public string FleetName { get; set; }

    public double TotalDuration { get; set; }

    public decimal TotalPrice { get; set; }

    public decimal RdsPrice { get; set; }

    public bool UsesRds { get; set; }
}
