namespace Models.Dto;

public class AdminTile
{
    public AdminTileType TileType { get; set; }
    
    public string Value { get; set; }

    /// <summary>
    /// If value needs to contain something other than regular string value.
    /// </summary>
    public string ValueHtml { get; set; }
    
    public string TileName { get; set; }
    
    public string Description { get; set; }
    
    /// <summary>
    /// Percent is nullable, so a tile can show Value and Total without a percentage.
    /// </summary>
    public double? Percent { get; set; }
    
    public int Total { get; set; }
    
    public string IconClass { get; set; }
    
    public string Url { get; set; }
    
    public string TextClass { get; set; }
}
