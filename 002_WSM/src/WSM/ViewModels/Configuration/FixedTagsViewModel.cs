using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The fixed tag names, and the values of the one selected by CurrentTag (a TagName id).
    /// </summary>
    public class FixedTagsViewModel
    {
        public int? CurrentTag { get; set; }
        public List<TagName> TagNames { get; set; }
        public List<TagValue> TagValues { get; set; }
    }
}
