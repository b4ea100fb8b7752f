/*
 * Declares Intune lookup of a managed device by computer name, and device retirement by id or
 * name.
 */
using Microsoft.Graph.Models;

namespace Services.Entra;

public interface IIntuneDeviceService {
    Task<ManagedDevice?> GetManagedDeviceByComputerNameAsync(string computerName);
    Task RetireDeviceAsync(string managedDeviceId);
    Task<bool> RetireDeviceByComputerNameAsync(string computerName);
}
