namespace Models.Dto;

/// <summary>
/// Read with SqlQueryRaw, so the property names are the query's column names.
/// </summary>
public class CostOptimisationRecommendationDto
{
    public string WorkspaceID { get; set; }

    /// <summary>
    /// The recommendation text, e.g. "Change Mode to AUTO_STOP. Projected use for month is ...".
    /// </summary>
    public string ChangeReported { get; set; }
}
