/*
 * Links one WorkSpace and its user to a bundle, image, region, account and directory, all as text.
 */
namespace Models.Dto;

public class BundleImage
{
    public int Id { get; set; }

    public string WorkSpace { get; set; }

    public string User { get; set; }

    public string Bundle { get; set; }

    public string Image { get; set; }

    public string Region { get; set; }

    public string Account { get; set; }

    public string Directory { get; set; }
}
