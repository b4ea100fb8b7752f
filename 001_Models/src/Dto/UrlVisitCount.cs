namespace Models.Dto;

/// <summary>
/// How many page visits went to one site: Url holds the host, without a leading "www.", as
/// WorkspacesWebLog.UrlDisplay gives it.
/// </summary>
public class UrlVisitCount
{
    public string Url { get; set; }
    public int Count { get; set; }
}
