/*
 * Pairs one account with one region as two plain strings.
 */
namespace Models.Dto;

public class AccountRegionItem
{
    public string Account { get; set; }
    public string Region { get; set; }
}
