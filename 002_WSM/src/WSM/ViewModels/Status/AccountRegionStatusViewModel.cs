/*
 * Holds an account, a region and their AccountRegionResponse status list for display.
 */
using Models.Status;

namespace WSM.ViewModels.Status;

public class AccountRegionStatusViewModel
{
    public string Account { get; set; }

    public string Region { get; set; }

    public List<AccountRegionResponse> Statuses { get; set; }
}
