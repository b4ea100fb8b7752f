/*
 * Holds a list of EventLog entries as Messages for a view.
 */
using Models;

namespace WSM.ViewModels
{
    public class AdminIndexViewModel
    {
        public List<EventLog>Messages { get; set; }
    }
}
