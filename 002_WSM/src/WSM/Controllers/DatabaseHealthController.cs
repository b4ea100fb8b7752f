/*
 * Serves the database health report two ways: as an HTML view and as serialized data. SuperAdmin
 * users can also fetch a diagnostics partial view and the maintenance SQL script. Health and
 * diagnostics data come from the injected health service. The script is read straight from the
 * manifest resources of the assembly that contains DatabaseHealthService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Services;

namespace WSM.Controllers;

[Authorize]
public sealed class DatabaseHealthController : Controller
{
    private readonly IDatabaseHealthService _health;

    public DatabaseHealthController(IDatabaseHealthService health)
    {
        _health = health;
    }

    [HttpGet]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var report = await _health.GetHealthAsync(ct);
        return View(report);
    }

    /// <summary>
    /// NoStore with no cache location keeps diagnostic output out of browser and proxy caches.
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "SuperAdmin")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Diagnostics(CancellationToken ct)
    {
        var diagnostics = await _health.GetDiagnosticsAsync(ct);
        return PartialView("_Diagnostics", diagnostics);
    }

    [HttpGet]
    [Authorize(Roles = "SuperAdmin")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> MaintenanceScript(CancellationToken ct)
    {
        // The name must match the embedded resource exactly; a missing resource gives a 404 text
        // response instead of an exception.
        using var stream = typeof(DatabaseHealthService).Assembly.GetManifestResourceStream("Services.Sql.DatabaseMaintenance.sql");
        if (stream is null)
            return NotFound("Maintenance script is unavailable.");

        using var reader = new StreamReader(stream);
        var script = await reader.ReadToEndAsync(ct);
        return Content(script, "text/plain; charset=utf-8");
    }

    /// <summary>
    /// Returns the same report as Index as data through the configured output formatters, for
    /// callers that want no HTML.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        var report = await _health.GetHealthAsync(ct);
        return Ok(report);
    }
}
