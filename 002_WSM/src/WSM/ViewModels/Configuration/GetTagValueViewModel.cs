/*
 * Pairs one tag name with the list of its tag values.
 */
using Models;

namespace WSM.ViewModels.Configuration
{
    public class GetTagValueViewModel
    {
        public TagName TagName { get; set; }
        public List<TagValue> TagValues { get; set; }
    }
}
