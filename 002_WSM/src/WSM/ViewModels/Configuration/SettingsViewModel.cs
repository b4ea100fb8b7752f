using System;
using WSM.Models;

namespace WSM.ViewModels.Configuration
{
    public class SettingsViewModel
    {
        public Settings? Settings { get; set; } // Allow Settings to be null for use in partial views where the parent view does not have a Settings container
        public WsmEngineOptions? WsmEngineOptions { get; set; }

        /// <summary>
        /// Not nullable, so an unassigned or unbound value reads as Guid.Empty, not null.
        /// </summary>
        public Guid UserId {  get; set; }
        public bool Update { get; set; }

    }
}
