/*
 * Carries title, navigation, page title, description and URL text for one update page.
 */
namespace WSM.ViewModels.Update;

public class UpdateViewModel
{
    public string Title { get; set; }

    public string Navigation { get; set; }

    public string PageTitle { get; set; }

    public string Description { get; set; }

    public string Url { get; set; }
}
