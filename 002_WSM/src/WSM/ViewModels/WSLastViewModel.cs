/*
 * Pairs a samaccount value with its last connection time.
 */
namespace WSM.ViewModels
{
    public class WSLastViewModel
    {
        public string samaccount { get; set; }
        public DateTime LastConnect { get; set; }
    }
}
