using Models;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// The regions and accounts offered as filters on the pricing page; the figures come from
/// PricingJson.
/// </summary>
public class PricingViewModel
{
    public List<Region> Regions { get; set; }

    public List<AWSAccount> Accounts { get; set; }
}
