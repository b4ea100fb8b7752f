/*
 * Returns the available apps synchronously.
 */
using Models;
using System.Collections.Generic;

namespace Services
{
    public interface IAppsService
    {
        List<AvailableApp> GetApps();
    }
}
