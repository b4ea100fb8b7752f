/*
 * Finds Intune managed devices by computer name and requests the retire action for them through
 * Microsoft Graph, logging each outcome through ILoggingService. The name lookup never throws:
 * blank input, no match, several matches and errors all give null, and the reason appears only in
 * the log. Retiring by id logs failures and rethrows them. Retiring by name chains the two,
 * returning false when no single device is found and rethrowing when the retire request fails.
 */
using Microsoft.Graph;
using Microsoft.Graph.DeviceManagement.ManagedDevices;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Models;
using Services.Interfaces;

namespace Services.Entra
{
    public class IntuneDeviceService : IIntuneDeviceService
    {
        private readonly IGraphAuthProvider _graphAuthProvider;
        private readonly ILoggingService _loggingService;

        public IntuneDeviceService(IGraphAuthProvider graphAuthProvider, ILoggingService loggingService)
        {
            _graphAuthProvider = graphAuthProvider;
            _loggingService = loggingService;
        }

        public async Task<ManagedDevice?> GetManagedDeviceByComputerNameAsync(string computerName)
        {
            // Blank names return null at once, with no log entry and no Graph call.
            if (string.IsNullOrWhiteSpace(computerName))
                return null;

            try
            {
                var client = await _graphAuthProvider.GetClientAsync();

                var devices = await client.DeviceManagement.ManagedDevices.GetAsync(requestConfiguration =>
                {
                    // The name is trimmed and its quotes escaped before it goes into an
                    // exact-match OData filter, so "  PC-01 " is looked up as PC-01.
                    requestConfiguration.QueryParameters.Filter = $"deviceName eq '{EscapeODataString(computerName.Trim())}'";
                    requestConfiguration.QueryParameters.Select = new[]
                    {
                        "id",
                        "deviceName",
                        "azureADDeviceId",
                        "userPrincipalName",
                        "serialNumber",
                        "operatingSystem",
                        "managementAgent",
                        "lastSyncDateTime"
                    };
                });

                // A missing response or value collection is treated like an empty result.
                var matchingDevices = devices?.Value?.ToList() ?? new List<ManagedDevice>();

                if (matchingDevices.Count == 0)
                {
                    _loggingService.CreateLog(
                        "Intune Device Lookup",
                        $"No Intune managed device found for computer name {computerName}",
                        null,
                        computerName,
                        "System",
                        LoggingSeverity.Warning,
                        "IntuneDeviceService",
                        "GetManagedDeviceByComputerNameAsync");
                    return null;
                }

                // Several devices with the same name are treated as ambiguous: an error is logged
                // and null is returned rather than picking one, so no retire can be aimed at a
                // device chosen at random.
                if (matchingDevices.Count > 1)
                {
                    _loggingService.CreateErrorLog(
                        $"Multiple Intune managed devices found for computer name {computerName}. Count: {matchingDevices.Count}",
                        "IntuneDeviceService",
                        "GetManagedDeviceByComputerNameAsync",
                        LoggingSeverity.Error);
                    return null;
                }

                return matchingDevices[0];
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get the same null as for "not found"
                // and must read the log to tell the two apart.
                _loggingService.CreateErrorLog(
                    $"Error looking up Intune managed device for computer name {computerName}",
                    "IntuneDeviceService",
                    "GetManagedDeviceByComputerNameAsync",
                    LoggingSeverity.Error,
                    ex);
                return null;
            }
        }

        public async Task RetireDeviceAsync(string managedDeviceId)
        {
            // The argument check sits outside the try, so a blank id throws ArgumentException
            // without writing an error log entry.
            if (string.IsNullOrWhiteSpace(managedDeviceId))
                throw new ArgumentException("managedDeviceId is required", nameof(managedDeviceId));

            try
            {
                var client = await _graphAuthProvider.GetClientAsync();

                // Microsoft Graph action:
                // POST /deviceManagement/managedDevices/{id}/retire
                var requestInformation = new RequestInformation
                {
                    HttpMethod = Method.POST,
                    UrlTemplate = "{+baseurl}/deviceManagement/managedDevices/{managedDeviceId}/retire",
                    PathParameters = new Dictionary<string, object?>
                    {
                        { "baseurl", client.RequestAdapter.BaseUrl },
                        { "managedDeviceId", managedDeviceId }
                    }
                };

                // The success log entry below is written only after this call returns without an
                // exception.
                await client.RequestAdapter.SendNoContentAsync(requestInformation);

                _loggingService.CreateLog(
                    "Intune Device Retire",
                    $"Retire requested for Intune managed device {managedDeviceId}",
                    managedDeviceId,
                    null,
                    "System",
                    LoggingSeverity.Info,
                    "IntuneDeviceService",
                    "RetireDeviceAsync");
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(
                    $"Error retiring Intune managed device {managedDeviceId}",
                    "IntuneDeviceService",
                    "RetireDeviceAsync",
                    LoggingSeverity.Error,
                    ex);
                // Failures are logged here and then rethrown, so callers still see the exception.
                throw;
            }
        }

        public async Task<bool> RetireDeviceByComputerNameAsync(string computerName)
        {
            if (string.IsNullOrWhiteSpace(computerName))
                return false;

            try
            {
                // Lookup errors are already swallowed and logged inside
                // GetManagedDeviceByComputerNameAsync, so a failed lookup reaches the check below
                // as null rather than reaching the catch.
                var device = await GetManagedDeviceByComputerNameAsync(computerName.Trim());

                if (device?.Id is null || string.IsNullOrWhiteSpace(device.Id))
                {
                    _loggingService.CreateLog(
                        "Intune Device Retire",
                        $"No single Intune managed device found for computer name {computerName}. Retire not requested.",
                        null,
                        computerName,
                        "System",
                        LoggingSeverity.Warning,
                        "IntuneDeviceService",
                        "RetireDeviceByComputerNameAsync");

                    return false;
                }

                // RetireDeviceAsync logs its own success and failure. As a result, one retire
                // writes two info entries, and one failure writes two error entries, one from each
                // method.
                await RetireDeviceAsync(device.Id);

                _loggingService.CreateLog(
                    "Intune Device Retire",
                    $"Retire requested for computer name {computerName} using managed device id {device.Id}",
                    device.Id,
                    computerName,
                    "System",
                    LoggingSeverity.Info,
                    "IntuneDeviceService",
                    "RetireDeviceByComputerNameAsync");

                return true;
            }
            catch (Exception ex)
            {
                // This catch is reached mainly by retire failures, and the exception is rethrown
                // after this second log entry.
                _loggingService.CreateErrorLog(
                    $"Error retiring Intune device by computer name {computerName}",
                    "IntuneDeviceService",
                    "RetireDeviceByComputerNameAsync",
                    LoggingSeverity.Error,
                    ex);
                throw;
            }
        }

        private static string EscapeODataString(string value)
        {
            // Doubling single quotes is OData's escape for string literals, so BOB'S-PC becomes
            // BOB''S-PC.
            return value.Replace("'", "''");
        }
    }
}
