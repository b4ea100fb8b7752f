/*
 * Serves the EC2 management pages: a paged list of instances with their schedules, start, stop and
 * reboot, schedule and instance editing, tag management, and a details view with utilisation
 * statistics. Every action requires the Permissions.Ec2.Instances policy on top of class-level
 * authentication, and each POST validates the anti-forgery token. All AWS work goes through the
 * EC2 service taken from the Amazon service factory; the controller only shapes inputs and picks
 * the response. Power and schedule actions redirect back to Index, while modal, instance-save and
 * tag actions return partial views or JSON.
 */
using Amazon.EC2.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Services;
using Services.Helpers;
using Services.AmazonWsm;
using WSM.ViewModels.Ec2;

namespace WSM.Controllers;

[Authorize]
public class Ec2Controller : WsmController
{
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IAmazonEc2Service _amazonEc2Service;
    private readonly IConfigurationService _configurationService;
    private readonly ILoggingService _loggingService;

    /// <summary>
    /// The AWS services come from the factory, and configuration and logging come from the bundle,
    /// which is also handed to the WsmController base.
    /// </summary>
    public Ec2Controller(IServiceBundle serviceBundle, IAmazonServiceFactory amazonServiceFactory) : base(serviceBundle)
    {
        _amazonCoreService = amazonServiceFactory.AmazonCoreService;
        _amazonEc2Service = amazonServiceFactory.AmazonEc2Service;
        _configurationService = serviceBundle.ConfigurationService;
        _loggingService = serviceBundle.LoggingService;
    }

    // GET /Ec2 (default GET /Ec2/Index) Ec2/Index
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    public async Task<IActionResult> Index(int page = 1, int pageSize = 25, string? username = null)
    {
        // The service does the paging and the optional username filtering. The view model copies
        // the page metadata back so the view can render the pager. The username is trimmed only
        // for redisplay, not before it is passed to the service.
        var dataPage = await _amazonEc2Service.ListEc2InstancesWithSchedules(page, pageSize, username);
        var vm = new IndexViewModel
        {
            Instances = dataPage.Items,
            Page = dataPage.Page,
            PageSize = dataPage.PageSize,
            TotalItems = dataPage.TotalItems,
            Username = username?.Trim()
        };

        return View(vm);
    }

    // /Ec2/SyncSchedulesToInstance
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SyncSchedulesToInstance()
    {
        await _amazonEc2Service.SyncSchedulesToInstances();
        return RedirectToAction(nameof(Index), "Ec2");
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> StartInstance(string instanceId)
    {
        // Start, stop and reboot record the signed-in user's name and fall back to "System" when
        // there is none. The schedule, instance and tag actions instead assume a name is present.
        await _amazonEc2Service.StartEc2Instance(instanceId, User?.Identity?.Name ?? "System");
        return RedirectToAction(nameof(Index), "Ec2");
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> StopInstance(string instanceId)
    {
        await _amazonEc2Service.StopEc2Instance(instanceId, User?.Identity?.Name ?? "System", false, true);
        return RedirectToAction(nameof(Index), "Ec2");
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RebootInstance(string instanceId)
    {
        await _amazonEc2Service.RebootEc2Instance(instanceId, User?.Identity?.Name ?? "System");
        return RedirectToAction(nameof(Index), "Ec2");
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpGet]
    public async Task<ActionResult> EditSchedule(string instanceId)
    {
        // The schedule is returned as a partial view for embedding in the calling page; the POST
        // overload below handles the submitted form.
        var schedule = await _amazonEc2Service.GetEc2Schedule(instanceId);

        return PartialView(schedule);
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditSchedule(Ec2Schedule schedule)
    {
        var username = User.Identity!.Name!;
        await _amazonEc2Service.UpdateEc2Schedule(schedule, username);

        return RedirectToAction(nameof(Index));
    }

    // GET /Ec2/EditInstanceModal?instanceId=i-0123456789abcdef0
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpGet]
    public async Task<IActionResult> EditInstanceModal(string instanceId)
    {
        // Blank ids are rejected up front so the service is never queried without an instance id.
        if (string.IsNullOrWhiteSpace(instanceId))
            return BadRequest("instanceId is required.");

        var vm = await _amazonEc2Service.GetEc2Instance(instanceId);
        if (vm is null)
            return NotFound();
            
        // The full list of instance types feeds the selector, which is preselected to the
        // instance's current type so an unchanged form keeps it.
        var instanceTypes = await _amazonEc2Service.GetEc2InstanceTypes();

        var modalVm = new EditInstanceModal
        {
            Instance = vm,
            InstanceTypes = instanceTypes,
            SelectedInstanceType = vm.InstanceType
        };

        return PartialView("_EditInstanceModal", modalVm);
    }

    // POST /Ec2/SaveInstance
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveInstance(Ec2InstanceEditDto dto)
    {
        // Model binding validation failures return 400 before any AWS call is made.
        if (!ModelState.IsValid)
            return BadRequest("Invalid form data.");

        var username = User.Identity!.Name!;
        var result = await _amazonEc2Service.UpdateEc2Instance(dto, username);

        // Responds with a small JSON acknowledgement instead of a redirect, unlike the schedule
        // and power actions.
        return Ok(new { message = "Saved" });
    }

    // POST
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DisableSchedules()
    {
        var username = User.Identity!.Name!;
        // Disable and enable act on schedules as a whole, with no instance id, and pass the acting
        // user along.
        await _amazonEc2Service.DisableEc2Schedules(username);
        return RedirectToAction(nameof(Index));
    }

    // POST
    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableSchedules()
    {
        var username = User.Identity!.Name!;
        await _amazonEc2Service.EnableEc2Schedules(username);
        return RedirectToAction(nameof(Index));
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpGet]
    public async Task<IActionResult> ViewInstanceDetails(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return BadRequest("instanceId is required.");

        var instance = await _amazonEc2Service.GetEc2Instance(instanceId);
        if (instance is null)
            return NotFound();

        // Stats are looked up by instance id first. If that lookup returns nothing, a second
        // lookup by the instance's computer name is tried with the same -7 argument.
        var stats = await _amazonEc2Service.InstanceStats(instance.InstanceId, -7);
        if (stats.Count == 0)
        {
            stats = await _amazonEc2Service.InstanceStatsComputerName(instance.ComputerName, -7);
        }

        // The aggregates come from whichever list the lookups produced; an empty list gives an
        // empty aggregate.
        var vm = new ViewInstanceDetails
        {
            Instance = instance,
            AggStats = AggregateStatData(stats),
            
        };

        // The last element of the returned list is taken as the latest reading for the disk
        // figures. With no stats, FreeC and FreeD keep their defaults.
        var latest = stats.LastOrDefault();

        if (latest is not null)
        {
            // A zero total is skipped to avoid dividing by zero. The expression is 100 divided by
            // the total, times the available amount, in decimal: a total of 200 and 50 available
            // give 0.5 × 50 = 25.00, rounded to two places.
            if (latest.RootTotal != 0)
            {
                vm.FreeC = Math.Round(100 / (decimal)latest.RootTotal * (decimal)latest.RootAvailable, 2);
            }
            // Same calculation for the second volume, reported as FreeD.
            if (latest.UserTotal != 0)
            {
                vm.FreeD = Math.Round(100 / (decimal)latest.UserTotal * (decimal)latest.UserAvailable, 2);
            }
        }


        return PartialView("ViewInstanceDetails", vm);
    }
    

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    public async Task<IActionResult> ManageEc2Tags(string instanceId, int? tagNameId)
    {
        var configuration = await _configurationService.GetConfiguration();

        List<Tag> tags = await _amazonEc2Service.GetInstanceTags(instanceId);

        // Tags are read live from the instance and wrapped with its id. SaveTag later reads that
        // id from the same view model type, together with NewKey and NewValue.
        var model = new ManageEc2TagsViewModel { InstanceId = instanceId, Tags = tags };

        return PartialView(model);
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteEc2Tag(string instanceId, string tagName, string tagValue)
    {
        // Success, failure and exceptions are each logged against the instance id and answered
        // with JSON that carries a success flag. Success is logged at Info, the other two at
        // Error, and the exception message goes back in the error text.
        try
        {
            bool success = await _amazonEc2Service.DeleteEc2Tag(instanceId, tagName, tagValue);
            if (success)
            {
                _loggingService.CreateLog("Delete WorkSpace Tag", $"User removed instance ({instanceId}) tag ({tagName})", instanceId, "", User.Identity!.Name!, LoggingSeverity.Info, nameof(Ec2Controller), "DeleteEc2Tag", LogSource.System);
                return Json(new { success = true });
            }
            else
            {
                _loggingService.CreateLog("Delete WorkSpace Tag Faile", $"Removed instance ({instanceId}) tag ({tagName}) Failed", instanceId, "", User.Identity!.Name!, LoggingSeverity.Error, nameof(Ec2Controller), "DeleteEc2Tag", LogSource.System);
                return Json(new { success = false, error = "Bad response when deleting tag: " + instanceId });
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateLog("Delete WorkSpace Tag Faile", ex.Message, instanceId, "", User.Identity!.Name!, LoggingSeverity.Error, nameof(Ec2Controller), "DeleteEc2Tag", LogSource.System);
            return Json(new { success = false, error = "Exception when deleting tag: " + ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.Ec2.Instances")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveTag(ManageEc2TagsViewModel model)
    {
        try
        {
            // The new tag is built from the posted NewKey and NewValue. The boolean from the
            // service decides which log entry and JSON response follow, and exceptions are caught
            // and reported the same way as in DeleteEc2Tag.
            var tag = new Tag { Key = model.NewKey, Value = model.NewValue };
            bool success = await _amazonEc2Service.SaveEc2Tag(model.InstanceId, tag);
            if (success)
            {
                _loggingService.CreateLog("Created Instance Tag", $"User created Instance Tag ({model.InstanceId}) tag ({model.NewKey})", model.InstanceId, "", User.Identity!.Name!, LoggingSeverity.Info, nameof(Ec2Controller), "SaveTag", LogSource.System);
                return Json(new { success = true });
            }
            else
            {
                _loggingService.CreateLog("Created Instance Tag Failed", $"Create Instance Tag ({model.InstanceId}) tag ({model.NewKey}) Failed", model.InstanceId, "", User.Identity!.Name!, LoggingSeverity.Error, nameof(Ec2Controller), "SaveTag", LogSource.System);
                return Json(new { success = false, error = "Bad response when creating tag: " + model.NewKey });
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateLog("Created Instance Tag Failed", ex.Message, model.InstanceId, "", User.Identity!.Name!, LoggingSeverity.Error, nameof(Ec2Controller), "SaveTag", LogSource.System);
            return Json(new { success = false, error = "Exception when creating tag: " + ex.Message });
        }
    }


    /// <summary>
    /// For the details view, groups readings by calendar date. For each day it emits up to 20
    /// lowest and 20 highest CPU readings and the same for memory, tagging each record with Type
    /// ("CPU"/"Memory") and Extremum ("Min"/"Max").
    /// </summary>
    private List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints)
    {
        // Records accumulate day by day and are re-sorted by timestamp at the end, so all types
        // and extremes end up interleaved in time order.
        var aggregatedData = new List<AggregatedUtilisationData>();

        // group the entries by date
        var groups = dataPoints.GroupBy(d => d.Updatetime.Date);
        var topPositions = 20;

        foreach (var group in groups)
        {
            // adjust the cnt down in the event that there are less entries 

            var cnt = topPositions;
            // cnt is the smaller of 20 and the day's reading count, so indexing the sorted lists
            // never runs past their end. With fewer than 20 readings, the Min and Max lists each
            // hold all of them, so every reading appears once as Min and once as Max. For example,
            // a day with 5 readings yields 5+5 CPU and 5+5 memory records, 20 in total.
            if (group.Count() < topPositions)
            {
                cnt = group.Count();
            }

            // order the entries by utilisation
            var orderByMin = group.OrderBy(g => g.ProcessorInUse).ToList();
            // The i-th element of each sorted list is the i-th lowest or highest reading; LINQ
            // ordering is stable, so ties keep the group's original order.
            var orderByMax = group.OrderByDescending(g => g.ProcessorInUse).ToList();
            
            for (int i = 0; i < cnt; i++)
            {
                // Create mins
                aggregatedData.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderByMin[i].Updatetime,
                    Utilization = orderByMin[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Min"
                });

                // create maxes
                aggregatedData.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderByMax[i].Updatetime,
                    Utilization = orderByMax[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Max"
                });

            }

            // order the memory entries by utilisation
            var orderByMemMin = group.OrderBy(g => g.MemoryInUse).ToList();
            // Memory is ranked separately, so a day's memory extremes can come from different
            // readings than its CPU extremes.
            var orderByMemMax = group.OrderByDescending(g => g.MemoryInUse).ToList();

            for (int i = 0; i < cnt; i++)
            {

                // Create mins
                aggregatedData.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderByMemMin[i].Updatetime,
                    Utilization = orderByMemMin[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Min"
                });

                // create maxes
                aggregatedData.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderByMemMax[i].Updatetime,
                    Utilization = orderByMemMax[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Max"
                });

            }

        }


        // Return the aggregated list
        return aggregatedData.OrderBy(a => a.Timestamp).ToList();
    }

}
