namespace Models.Dto;

/// <summary>
/// One choice in the bulk action list: Id is a BulkAction value (-1 when nothing was selected),
/// Name the text shown.
/// </summary>
public class Actions
{
    public int Id { get; set; }

    public string Name { get; set; }
}
