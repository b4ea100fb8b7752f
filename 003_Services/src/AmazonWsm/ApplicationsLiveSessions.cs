/*
 * Pairs each AppStream SDK session with an account and region, and groups such sessions with
 * warnings and a check time that defaults to the object's creation time in UTC.
 */
namespace Services.AmazonWsm;

public record ApplicationSession(string Account, string Region, Amazon.AppStream.Model.Session Session)
{
    public string Account { get; init; } = Account;
    public string Region { get; init; } = Region;
    public Amazon.AppStream.Model.Session Session { get; init; } = Session;
}

public class ApplicationsLiveSessions
{
    public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;
    public List<ApplicationSession> Sessions { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
}
