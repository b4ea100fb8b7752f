/*
 * Form input adding one value to the tag name given by TagNameId.
 */
namespace WSM.ViewModels.Configuration
{
    public class AddTagValueViewModel
    {
        public int TagNameId { get; set; }
        public string TagValue { get; set; }
    }
}
