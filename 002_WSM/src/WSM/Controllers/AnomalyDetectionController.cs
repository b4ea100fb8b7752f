/*
 * An admin-only MVC controller over the anomaly detection service. It lets an admin run the
 * pipeline stages by hand and shows the alert list, a per-workspace page and the suppressor list.
 * It returns chart series as JSON and passes acknowledge, close, suppress and delete actions to
 * the service. It holds no state beyond the two injected services: each action awaits the service,
 * then returns a view, JSON, a status code or a redirect.
 */
using System.Drawing;
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Dto;
using Models.AnomalyDetection;
using Services;
using X.PagedList;
using X.PagedList.Extensions;
using Services.WorkspaceLatencyIngestion;

namespace WSM.Controllers;
/// <summary>
/// Every action in the class falls under this admin navigation policy, and none overrides it.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Admin")]
public class AnomalyDetectionController : Controller
{
    private readonly IAnomalyDetectionService _anomolyDetectionService;
    private readonly IWorkspaceLatencyIngestionService _workspaceLatencyIngestionService;

    public AnomalyDetectionController(IAnomalyDetectionService anomolyDetectionServiceV2, IWorkspaceLatencyIngestionService workspaceLatencyIngestionService)
    {
        _anomolyDetectionService = anomolyDetectionServiceV2;
        _workspaceLatencyIngestionService = workspaceLatencyIngestionService;
    }

    /// <summary>
    /// Runs the whole pipeline in a fixed order, awaiting each stage before the next starts: ingest
    /// latency, aggregate stats, update baselines, update cohorts, then detect anomalies. It
    /// returns no body.
    /// </summary>
    public async Task TestFetch()
    {
        await _workspaceLatencyIngestionService.IngestAsync(CancellationToken.None);
        await _anomolyDetectionService.RunAggregateStatsAsync();
        await _anomolyDetectionService.RunUpdateBaselinesAsync();
        await _anomolyDetectionService.RunUpdateCohortsAsync();
        await _anomolyDetectionService.RunDetectAnomaliesAsync();
    }

    /// <summary>
    /// Runs the aggregate stage alone, without ingesting first. It returns 200 with a message once
    /// the call completes, and an exception from the service propagates.
    /// </summary>
    public async Task<IActionResult> RunAggregate()
    {
        await _anomolyDetectionService.RunAggregateStatsAsync();
        return Ok("Aggregate stats job executed successfully.");
    }

    public async Task<IActionResult> RunBaselines()
    {
        await _anomolyDetectionService.RunUpdateBaselinesAsync();
        return Ok("Baselines job executed successfully.");
    }

    public async Task<IActionResult> RunCohorts()
    {
        await _anomolyDetectionService.RunUpdateCohortsAsync();
        return Ok("Cohorts job executed successfully.");
    }

    public async Task<IActionResult> RunDetect()
    {
        await _anomolyDetectionService.RunDetectAnomaliesAsync();
        return Ok("Detect anomalies job executed successfully.");
    }
    
    /// <summary>
    /// The date window gets a default only when both Status and FromUtc are absent, and it is based
    /// on DateTime.Today. On day D, FromUtc becomes D-1 00:00 and ToUtc becomes D+1 00:00,
    /// overwriting any ToUtc given. When a Status is given, no default window is applied.
    /// </summary>
    public async Task<IActionResult> Index([FromQuery] WSM.ViewModels.AnomalyDetection.AnomalyIndexViewModel filter)
    {
        if (!filter.Status.HasValue)
        {
            if (!filter.FromUtc.HasValue)
            {
                filter.FromUtc = DateTime.Today.AddDays(-1);
                filter.ToUtc = DateTime.Today.AddDays(+1);
            }
        }

        var serviceFilter = new AnomalyDirectoryWorkspaceDto
        {
            DirectoryId = filter.DirectoryId,
            Metric = filter.Metric,
            Severity = filter.Severity,
            Status = filter.Status,
            FromUtc = filter.FromUtc,
            ToUtc = filter.ToUtc
        };

        var result = await _anomolyDetectionService.FetchAnomalyStatsAsync(serviceFilter);

        // The filter's Items are replaced only by a non-empty result, so an empty result leaves
        // whatever Items the filter already held.
        if (result.Items.Count != 0)
            filter.Items = result.Items;
        
        return View(filter);
    }
    
    /// <summary>
    /// If the workspace lookup returns null, the view model carries only the instance id and the
    /// alerts, with every workspace field null.
    /// </summary>
    public async Task<IActionResult> AnomolyWorkspace(string instanceId)
    {
        var dw = await _anomolyDetectionService.FetchAnomalyWorkSpace(instanceId);
        
        var alerts = await _anomolyDetectionService.FetchWorkspaceAnomalyStatsAsync(instanceId);
        
        var vm = new AnomalyWorkspaceDto
        {
            InstanceId = instanceId,
            WorkSpId = dw?.WorkSpId,
            Username = dw?.Username,
            BundleId = dw?.BundleId,
            ComputeTypeName = dw?.ComputeTypeName,
            Region = dw?.Region,
            Alerts = alerts
        }; 
        
        return View(vm);
    }

    public async Task<IActionResult> Series(string instanceId, int hours = 48)
    {
        // Hours are clamped to at least 1. The default of 48 gives a 48-hour window, and 0 or -5
        // gives a 1-hour window. Both queries share the same cutoff.
        var cutoff = DateTime.UtcNow.AddHours(-Math.Max(1, hours));

        var points = await _anomolyDetectionService.FetchAnomalyPointsAsync(instanceId, cutoff);
        var alertPoints = await _anomolyDetectionService.FetchAnomalyAlertPointsAsync(instanceId, cutoff);

        return Json(new
        {
            points,
            alertPoints
        });
    }

    [HttpPost]
    public async Task<IActionResult> AcknowledgeAlert(long id)
    {
        // Falls back to "unknown" when the user has no name. A null result from the service
        // becomes a 404.
        var user = User?.Identity?.Name ?? "unknown";
        var alert = await _anomolyDetectionService.AcknowledgeAlert(id, user);
        if (alert == null) return NotFound();
        return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> CloseAlert(long id)
    {
        var user = User?.Identity?.Name ?? "unknown";
        var alert = await _anomolyDetectionService.CloseAlert(id, user);
        if (alert == null) return NotFound();
        return Ok();
    }

    public async Task<IActionResult> Suppressors()
    {
        var labels = await _anomolyDetectionService.FetchAnomalySuppressorsAsync();
            
        return View(labels);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateSuppressor(CreateAnomalySuppressorDto vm)
    {
        // Validation failures return JSON with success false and the error messages, sent with a
        // 200 status, so the caller must check the success flag.
        if (!ModelState.IsValid)
        {
            var errors = ModelState.Values.SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage)
                .ToList();

            return Json(new { success = false, errors = errors });
        }
        
        // Blank InstanceId and Contains are stored as null. A null DurationHours means no expiry,
        // and 24 hours gives an expiry 24 hours after now.
        var suppressor = new AnomalySuppressor
        {
            Metric = vm.Metric,
            InstanceId = string.IsNullOrWhiteSpace(vm.InstanceId) ? null : vm.InstanceId,
            Contains = string.IsNullOrWhiteSpace(vm.Contains) ? null : vm.Contains,
            ExpiresUtc = vm.DurationHours is null
                ? null
                : DateTime.UtcNow.AddHours(vm.DurationHours.Value),
            Note = vm.Note,
            CreatedUtc = DateTime.UtcNow,
            CreatedBy = User?.Identity?.Name
        };
        
        await _anomolyDetectionService.CreateSuppressor(vm.AnomolyId, suppressor);
        
        // The return URL is followed only when it is local; otherwise the action redirects to
        // Index.
        if (!string.IsNullOrWhiteSpace(vm.ReturnUrl) && Url.IsLocalUrl(vm.ReturnUrl))
            return Redirect(vm.ReturnUrl);
        
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteSuppressor(int id)
    {
        // Reports success once the service call completes, and an exception from the service
        // propagates.
        await _anomolyDetectionService.DeleteSuppressor(id);
        
        return Json(new { success = true });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> BulkAcknowledge(BulkAnomalyActionRequest request)
    {
        await _anomolyDetectionService.BulkAcknowledgeAsync(request);
        return RedirectBackToFilteredView(request);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> BulkClose(BulkAnomalyActionRequest request)
    {
        await _anomolyDetectionService.BulkCloseAsync(request);
        return RedirectBackToFilteredView(request);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> BulkSuppress(BulkAnomalyActionRequest request)
    {
        await _anomolyDetectionService.BulkSuppressAsync(request);
        return RedirectBackToFilteredView(request);
    }
    
    /// <summary>
    /// Uses the request's ReturnUrl if it is local. Otherwise it rebuilds the Index query from the
    /// request's metric, severity, status and date fields, and DirectoryId is not carried over.
    /// </summary>
    private IActionResult RedirectBackToFilteredView(BulkAnomalyActionRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.ReturnUrl) && Url.IsLocalUrl(request.ReturnUrl))
            return Redirect(request.ReturnUrl);

        return RedirectToAction(
            nameof(Index),
            new
            {
                metric = request.Metric,
                severity = request.Severity,
                status = request.Status,
                fromUtc = request.FromUtc,
                toUtc = request.ToUtc
            });
    }
}
