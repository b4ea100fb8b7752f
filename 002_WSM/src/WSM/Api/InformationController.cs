/*
 * Serves anonymous HTTP endpoints under api/Information that return user, activity, WorkSpace and
 * EC2 data to external callers holding a shared API key. Each action first awaits the expected key
 * from the user service and compares it with the caller's key before doing any work. The first
 * four actions compare the key exactly and answer a mismatch with a JSON string. The paged
 * WorkSpace actions and the EC2 listing compare the key ignoring case and answer a mismatch with
 * status 403. The two paged actions clamp the page size, check any continuation token with the
 * cursor codec, and then pass both to the WorkSpaces service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Models.Helpers;
using Services;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WSM.Api;

/// <summary>
/// AllowAnonymous skips ASP.NET authentication for every action here, so the apiKey comparison
/// inside each action is what decides access.
/// </summary>
[ApiController, Route("api/[controller]"), AllowAnonymous]
public class InformationController : ControllerBase
{
    private Services.ILoggingService _loggingService;
    private IConfigurationService _configurationService;
    private IUserService _userService;
    private IWorkspacesService _workspacesService;
    private IAmazonEc2Service _amazonEc2Service;
    /// <summary>
    /// Used only to check that a continuation token can be decoded; the decoded cursor is thrown
    /// away.
    /// </summary>
    private readonly CursorCodec _cursorCodec;

    /// <summary>
    /// Logging, configuration and WorkSpaces services come from the bundle, while the user and EC2
    /// services and the codec are injected directly.
    /// </summary>
    public InformationController(IServiceBundle serviceBundle, IUserService userService, IAmazonEc2Service amazonEc2Service, CursorCodec cursorCodec)
    {
        _loggingService = serviceBundle.LoggingService;
        _configurationService = serviceBundle.ConfigurationService;
        _userService = userService;
        _workspacesService = serviceBundle.WorkspacesService;
        _amazonEc2Service = amazonEc2Service;
        _cursorCodec = cursorCodec;
    }

    [HttpGet("GetUserInformation"), EndpointSummary("Get User Information")]
    public async Task<IActionResult> GetUserInformation(string apiKey, string username)
    {
        var key = apiKey;
        // The expected key is fetched again on every request, and this controller keeps no copy of
        // it.
        var clientAuth = await _userService.GetApiKey();

        // String == is ordinal and case-sensitive, unlike the OrdinalIgnoreCase comparison used by
        // the paged and EC2 actions.
        if (key == clientAuth)
        {
            var userInformation = await _userService.GetWorkspaceInformation(username);
            return new JsonResult(userInformation);
        }
        else
        {
            // JsonResult keeps its default 200 status, so a wrong key yields a successful response
            // whose body is the string "Forbidden".
            return new JsonResult("Forbidden");
        }
    }

    [HttpGet("Get24HourActivity"), EndpointSummary("Get User Activity (24hrs)")]
    public async Task<IActionResult> Get24HourActivity(string apiKey)
    {
        var key = apiKey;
        var clientAuth = await _userService.GetApiKey();

        if (key == clientAuth)
        {
            var userInformation = await _userService.Get24HourActivity();
            return new JsonResult(userInformation);
        }
        else
        {
            return new JsonResult("Forbidden");
        }
    }

    [HttpGet("GetAdminActivity"), EndpointSummary("Get Admin Activity")]
    public async Task<IActionResult> GetAdminActivity(string apiKey, int numberOfActivities)
    {
        var key = apiKey;
        var clientAuth = await _userService.GetApiKey();

        if (key == clientAuth)
        {
            // The log entry is written before the service call, so the request is recorded even if
            // GetAdminActivity then throws.
            _loggingService.CreateLog("API Service Accessed", $"External user requested {numberOfActivities} from the GetAdminActivity API", null, null, "External User", LoggingSeverity.Info, "InformationController", "GetAdminActivity", LogSource.Frontend);
            var userInformation = await _userService.GetAdminActivity(numberOfActivities);
            return new JsonResult(userInformation);
        }
        else
        {
            return new JsonResult("Forbidden");
        }
    }

    /// <summary>
    /// Under [ApiController], the simple parameters apiKey and workSpaceId bind from the query
    /// string, even on this POST.
    /// </summary>
    [HttpPost("RemoveWorkSpaceDbEntry"), EndpointSummary("Remove WorkSpace Entry")]
    public async Task<IActionResult> RemoveWorkSpaceDbEntry(string apiKey, string workSpaceId)
    {
        var key = apiKey;
        var clientAuth = await _userService.GetApiKey();

        if (key == clientAuth)
        {
            _loggingService.CreateLog("API Service Accessed", $"External user requested " + workSpaceId + " from the RemoveWorkSpaceDbEntry API", null, null, "External User", LoggingSeverity.Info, "InformationController", "RemoveWorkSpaceDbEntry", LogSource.Frontend);
            // The service's result is serialised unchanged, so the caller sees whatever outcome it
            // reports.
            var userInformation = await _userService.RemoveWorkSpaceDbEntry(workSpaceId);
            return new JsonResult(userInformation);
        }
        else
        {
            return new JsonResult("Forbidden");
        }
    }

    [HttpGet("GetAllWorkSpaces"), EndpointSummary("Get All WorkSpaces")]
    [ProducesResponseType(typeof(WorkSpaceApiResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAllWorkSpaces([FromQuery] GetAllWorkSpacesRequest request)
    {
        var key = request.ApiKey;
        var clientAuth = await _userService.GetApiKey();

        // A mismatch returns a bare 403 with no body.
        if (!string.Equals(key, clientAuth, StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // A missing Limit becomes 50, and the value is held to 1..500; for example 0 gives 1, 1000
        // gives 500, and 120 stays 120.
        var limit = Math.Clamp(request.Limit ?? 50, 1, 500);

        // Validate nextToken only if provided
        if (!string.IsNullOrEmpty(request.NextToken))
        {
            // Only parseability is checked here; the raw token string, not the decoded cursor, is
            // what gets forwarded.
            if (!_cursorCodec.TryDecode(request.NextToken, out _))
            {
                return BadRequest(new { message = "Invalid nextToken" });
            }
        }

        // The service returns the page together with its own next token and has-more flag, and
        // these three are copied into the API response.
        var response = await _workspacesService.GetWorkspaces(limit, request.NextToken);

        var workspaceApiResponse = new WorkSpaceApiResponse
        {
            WorkSpaces = response.Workspaces,
            NextToken = response.NextToken,
            HasMore = response.HasMore
        };

        return Ok(workspaceApiResponse);
    }

    /// <summary>
    /// Mirrors GetAllWorkSpaces step for step, with the same request type, but asks the service for
    /// WorkSpaces on litigation hold.
    /// </summary>
    [HttpGet("GetWorkSpacesOnLitigationHold"), EndpointSummary("Get WorkSpaces on Litigation Hold")]
    [ProducesResponseType(typeof(WorkSpaceApiResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetWorkSpacesOnLitigationHold([FromQuery] GetAllWorkSpacesRequest request)
    {
        var key = request.ApiKey;
        var clientAuth = await _userService.GetApiKey();

        if (!string.Equals(key, clientAuth, StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        var limit = Math.Clamp(request.Limit ?? 50, 1, 500);

        // Validate nextToken only if provided
        if (!string.IsNullOrEmpty(request.NextToken))
        {
            if (!_cursorCodec.TryDecode(request.NextToken, out _))
            {
                return BadRequest(new { message = "Invalid nextToken" });
            }
        }

        // Uses the same clamped limit and the same unmodified token as the unfiltered listing.
        var response = await _workspacesService.GetWorkspacesOnLitigationHold(limit, request.NextToken);

        var workspaceApiResponse = new WorkSpaceApiResponse
        {
            WorkSpaces = response.Workspaces,
            NextToken = response.NextToken,
            HasMore = response.HasMore
        };

        return Ok(workspaceApiResponse);
    }

    [HttpGet("GetAllEc2"), EndpointSummary("Get All EC2 Instances")]
    [ProducesResponseType(typeof(List<Models.Dto.Ec2InstanceDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAllEc2(string apiKey)
    {
        // There is no paging here: once the key matches, the full list from the EC2 service is
        // returned.
        var clientAuth = await _userService.GetApiKey();

        if (!string.Equals(apiKey, clientAuth, StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        var data = await _amazonEc2Service.ListEc2Instances();

        // Maps each service record field by field to the DTO, so only these fields reach the
        // caller.
        var response = data.Select(x => new Models.Dto.Ec2InstanceDto
        {
            Id = x.Id,
            InstanceId = x.InstanceId,
            Name = x.Name,

            ComputerName = x.ComputerName,
            RequiredComputerName = x.RequiredComputerName,

            InstanceType = x.InstanceType,
            State = x.State,
            BootMode = x.BootMode,
            Platform = x.Platform,
            Architecture = x.Architecture,

            AvailabilityZone = x.AvailabilityZone,
            PrivateIpAddress = x.PrivateIpAddress,
            PublicIpAddress = x.PublicIpAddress,

            KeyName = x.KeyName,
            MonitoringState = x.MonitoringState,
            LaunchTime = x.LaunchTime,

            Account = x.Account,
            Region = x.Region,

            Ec2Tags = x.Ec2Tags?
                .Select(t => new Models.Dto.Ec2TagDto
                {
                    Key = t.Key,
                    Value = t.Value
                })
                .ToList()
                ?? new List<Models.Dto.Ec2TagDto>()
        }).ToList();

        // A null tag collection was mapped to an empty list above, so every instance in this
        // response carries a tag array.
        return Ok(response);
}

}
