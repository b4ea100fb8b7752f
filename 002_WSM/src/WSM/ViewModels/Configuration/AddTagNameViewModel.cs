/*
 * Form input for a new tag name and its FixedValues choice.
 */
namespace WSM.ViewModels.Configuration
{
    public class AddTagNameViewModel
    {
        public string Name { get; set; }
        public bool FixedValues { get; set; }
    }
}
