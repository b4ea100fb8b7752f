/*
 * An ASP.NET Core API controller that takes POST requests under api/Snow to create, provision,
 * terminate and resize WorkSpaces, and to change a user's litigation hold or directory password.
 * Each action first loads the stored configuration and checks that its Id matches the ApiKey in
 * the request body, so that Id acts as the shared key. Requests that pass are handed to
 * ISnowService, IAmazonWorkspaceLifecycleService or the lifecycle service reached through
 * IAmazonServiceFactory, and their outcomes are mapped to HTTP responses. Each action catches
 * every exception and logs it through ILoggingService before replying, but status codes and body
 * shapes differ from one action to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Models;
using Models.Dto.Snow;
using Services;
using Services.AmazonWsm;
using TagPair = Models.Dto.Snow.TagPair;

namespace WSM.Api;

[Route("api/[controller]")]
[ApiController]
public class SnowController : ControllerBase
{
    private readonly ILoggingService _loggingService;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Used only by ProvisionWorkSpace, to fetch the master account.
    /// </summary>
    private readonly IAccountConfigurationService _accountConfigurationService;
    private readonly ISnowService _snowService;
    /// <summary>
    /// Used only by ChangeComputeType, which reaches the lifecycle service through this factory
    /// instead of through the injected field below.
    /// </summary>
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    /// <summary>
    /// Used only by ChangeComputeType, to look up the WorkSpace record by its WorkSpId.
    /// </summary>
    private readonly IWorkspacesService _workspacesService;   
    /// <summary>
    /// Used by both terminate actions.
    /// </summary>
    private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;

    /// <summary>
    /// All dependencies come from dependency injection and are stored as given, with no null
    /// checks.
    /// </summary>
    public SnowController(IConfigurationService configurationService, IAccountConfigurationService accountConfigurationService, IAmazonServiceFactory amazonServiceFactory, ILoggingService loggingService, ISnowService snowService, IWorkspacesService workspacesService, IAmazonWorkspaceLifecycleService amazonWorkspaceLifecycleService)
    {
        _loggingService = loggingService;
        _configurationService = configurationService;
        _accountConfigurationService = accountConfigurationService;
        _snowService = snowService;
        _amazonServiceFactory = amazonServiceFactory;
        _workspacesService = workspacesService;   
        _amazonWorkspaceLifecycleService = amazonWorkspaceLifecycleService;
    }
    
        
        ///<summary>
        ///Provision a new WorkSpace for an AD user.
        /// </summary>
        [HttpPost("CreateWorkSpace")]
        public async Task<IActionResult> CreateWorkSpace(SnowCreateDto model)
        {
           
            try
            {
                var configuration = await _configurationService.GetConfiguration();

                // Compares Guid.ToString(), which is lowercase with hyphens, against the key
                // without case, so "{ABC...}" or a key without hyphens fails here even though
                // ProvisionWorkSpace would accept it. A bad key is answered with a 200 JSON
                // string, not a 401.
                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return new JsonResult("Invalid API key");
                }

                // Tags from the DTO are passed through as they are, and the ApiKey is forwarded to
                // the service as well.
                SnowCreateResultDto result = await _snowService.SnowCreate(model.Samaccount, model.Directoryid, model.Bundleid, model.Mode, model.EncryptRootVolume, model.EncryptUserVolume, model.ApiKey, model.Tags);
                
                // Only a created WorkSpace carries its id; any other result becomes a 400 carrying it.
                if (string.IsNullOrEmpty(result?.ResourceId))
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception thrown while loading configuration or creating the WorkSpace ends
                // in the same generic 400 body.
                _loggingService.CreateErrorLog("Error calling Snow Create", "SnowController", "CreateWorkSpace", LoggingSeverity.Error, ex);
                return BadRequest(new
                {
                    success = false,
                    error = "invalid_request",
                    error_description = "ApiKey, WorkSpaceId, Directoryid, Samaccount are required and need to be valid. "
                });
            }
        }


        ///<summary>
        ///Terminates a WorkSpace.
        /// </summary>
        [HttpPost("TerminateWorkSpace")]
        public async Task<IActionResult> TerminateWorkSpace(SnowCreateDto model)
        {
            try
            {
                // Required fields are checked before the key, so a request missing WorkSpaceId
                // gets "Invalid request" whether or not its key is valid.
                if (model == null || string.IsNullOrEmpty(model.WorkSpaceId) || string.IsNullOrEmpty(model.Directoryid))
                {
                    return BadRequest("Invalid request");
                }
                
                var configuration = await _configurationService.GetConfiguration();

                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return new JsonResult("Invalid API key");
                }

                // Resolves the caller's WorkSpaceId and Directoryid to an internal nullable id; a
                // null result means no match and is reported as a 200 JSON message.
                var workSpaceId = await _snowService.GetWorkSpaceId(model.WorkSpaceId, model.Directoryid);

                if (workSpaceId == null)
                {
                    return new JsonResult("Workspace could not be found");
                }

                // The requester recorded for this termination is the fixed text "SnowApi";
                // TerminateWorkSpaceV2 passes the caller's Requester instead.
                var result = await _amazonWorkspaceLifecycleService.TerminateWorkspace
                     (workSpaceId.Value, "SnowApi");
            
                // The lifecycle service reports its outcome as text. Exact, case-sensitive matches
                // on "Bad Request" and "Not Found" pick the error replies, and any other value,
                // null included, becomes a 200 with an empty body.
                if (result == "Bad Request")
                {
                    return BadRequest(new
                    {
                        success = false,
                        error = "invalid_request",
                        error_description = "The request was invalid. Please check the parameters and try again."
                    });

                }
                else if (result == "Not Found")
                {
                    return new JsonResult("Workspace could not be found");
                }
                else
                {
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error calling Snow Terminate", "SnowController", "TerminateWorkSpace", LoggingSeverity.Error, ex);
                return BadRequest(new
                {
                    success = false,
                    error = "invalid_request",
                    error_description = "ApiKey, WorkSpaceId, Directoryid, Samaccount are required and need to be valid. "
                });
            }
        }

        ///<summary>
        ///Terminates a WorkSpace on behalf of the given requester.
        /// </summary>
        [HttpPost("TerminateWorkSpaceV2")]
        public async Task<IActionResult> TerminateWorkSpaceV2(SnowTerminateDto model)
        {
            try
            {
                if (model == null || string.IsNullOrEmpty(model.WorkSpaceId) || string.IsNullOrEmpty(model.Directoryid))
                {
                    // Same order as TerminateWorkSpace: shape checks first, then the key.
                    return BadRequest("Invalid request");
                }
                
                var configuration = await _configurationService.GetConfiguration();

                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return new JsonResult("Invalid API key");
                }

                var workSpaceId = await _snowService.GetWorkSpaceId(model.WorkSpaceId, model.Directoryid);

                if (workSpaceId == null)
                {
                    return new JsonResult("Workspace could not be found");
                }

                // Requester is taken from the body without validation, so it may be null or empty
                // when it reaches the lifecycle service.
                var result = await _amazonWorkspaceLifecycleService.TerminateWorkspace
                    (workSpaceId.Value, model.Requester);
            
                // Same text-to-response mapping as TerminateWorkSpace.
                if (result == "Bad Request")
                {
                    return BadRequest(new
                    {
                        success = false,
                        error = "invalid_request",
                        error_description = "The request was invalid. Please check the parameters and try again."
                    });

                }
                else if (result == "Not Found")
                {
                    return new JsonResult("Workspace could not be found");
                }
                else
                {
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error calling Snow Terminate", "SnowController", "TerminateWorkSpaceV2", LoggingSeverity.Error, ex);
                return BadRequest(new
                {
                    success = false,
                    error = "invalid_request",
                    error_description = "ApiKey, WorkSpaceId, Directoryid, Samaccount are required and need to be valid. "
                });
            }
        }

        /// <summary>
        /// Provision WorkSpace adapter for Snow Connector.
        /// </summary>
        [HttpPost("ProvisionWorkSpace")]
        public async Task<IActionResult> ProvisionWorkSpace(SnowProvisionDto model)
        {
            try
            {
                if (model == null)
                {
                    return BadRequest("Invalid request");
                }

                // Starts with an empty DTO so the fallback branch has something to fill in; the
                // other two branches replace it with the service's result.
                SnowCreateResultDto result = new SnowCreateResultDto();;
                var configuration = await _configurationService.GetConfiguration();
                // The master account is fetched on every request, before the configuration check
                // and even on the WorkSpaces Personal path.
                var awsMasterAccount = await _accountConfigurationService.GetAwsMasterAccountAsync();

                if (configuration == null)
                {
                    // With no configuration the reply is a 200 JSON "Not Configured" rather than
                    // "Invalid API key".
                    return new JsonResult("Not Configured");
                }

                // Unlike the string comparison in other actions, Guid.TryParse accepts braces,
                // parentheses or no hyphens and ignores case, so "{ABC...}" matches here. A null
                // or malformed key fails the parse and is rejected.
                if (!Guid.TryParse(model.ApiKey, out var apiKey) || apiKey != configuration.Id)
                {
                    return new JsonResult("Invalid API key");
                }

       
                // A non-empty BundleId chooses the WorkSpaces path even when ComputeType is also
                // set, so this branch order decides the resource kind.
                if (!string.IsNullOrEmpty(model.BundleId))
                {
                    result.ResourceType = "WorkSpaces Personal";
                    if (string.IsNullOrEmpty(model.Mode))
                    {
                        // Fills in the SDK's ALWAYS_ON running mode when the caller gives none; an
                        // explicit value is passed through unchecked.
                        model.Mode = RunningMode.ALWAYS_ON;
                    }
                    
                    
                    // Converts the request's TagPair items (TagName/TagValue) into SDK Tag objects
                    // (Key/Value); null Tags yield an empty list, and null entries in the list
                    // would throw.
                    var tags = new List<Tag>();
                    if (model.Tags != null)
                    {
                    
                        foreach (TagPair itm in model.Tags)
                        {
                            var tag = new Tag { Key = itm.TagName, Value = itm.TagValue };
                            tags.Add(tag);
                        }
                    }

                    // The request's UserName is passed in the position that CreateWorkSpace fills
                    // with Samaccount.
                    result = await _snowService.SnowCreate(model.UserName, model.DirectoryId, model.BundleId, model.Mode, model.EncryptRootVolume, model.EncryptUserVolume, model.ApiKey, tags);
                }
                // assume if we have a compute type parm that we are doing EC2
                else if (!string.IsNullOrEmpty(model.ComputeType))
                {
                    // Both lookups run before either is checked. A null result means the
                    // ComputeType or ScheduleName is unknown, and the reply is a 200 JSON message,
                    // with ComputeType checked first.
                    var instanceType = await _snowService.GetEc2InstanceType(model.ComputeType);
                    var scheduleType = await _snowService.GetEc2ScheduleType(model.ScheduleName);

                    if (instanceType == null)
                    {
                        return new JsonResult("Invalid ComputeType");
                    }

                    if (scheduleType == null)
                    {
                        return new JsonResult("Invalid Schedule Name");
                    }

                    instanceType.Region ??= configuration.Region;
                    instanceType.AwsAccountId ??= awsMasterAccount.AccountId;
                    
                    // The whole request DTO is handed to the EC2 create call.
                    result = await _snowService.SnowCreateEc2(model);
                }
                else
                {
                    // Reached when both BundleId and ComputeType are empty; the reply is a 400
                    // carrying the DTO.
                    result.ResourceType = "WorkSpace EC2";
                    result.Message = "Invalida data";
                    return BadRequest(result);
                }

                // The match ignores case, so a Message of "Creation error: quota" gives a 400. A
                // null result or null Message compares as not true and falls through to Ok.
                if (result?.Message?.Contains("Error", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // If the service returns an error message, we treat it as a bad request
                    return BadRequest(result);
                }
                
                return Ok(result);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error calling Snow Terminate", "SnowController", "ProvisionWorkSpace", LoggingSeverity.Error, ex);
                return BadRequest(new
                {
                    success = false,
                    error = "invalid_request",
                    error_description = "Check the request parameters and try again."
                });
            }
        }

        /// <summary>
        /// Change compute type of WorkSpace
        /// </summary>
        [HttpPost("ChangeComputeType")]
        public async Task<IActionResult> ChangeComputeType(SnowChangeDto model)
        {
            try
            {
                // Unlike CreateWorkSpace, this action reads model.ApiKey without first checking
                // the model for null.
                var configuration = await _configurationService.GetConfiguration();

                if (configuration == null)
                {
                    return new JsonResult("Not Configured");
                }

                 // Same Guid.TryParse key check as ProvisionWorkSpace.
                 if (!Guid.TryParse(model.ApiKey, out var apiKey) || apiKey != configuration.Id)
                {
                    return new JsonResult("Invalid API key");
                }

                // The "API Action" default applies only to the change call; the log entry below
                // receives model.Requester as given.
                var requester = model.Requester ?? "API Action";
                // A synchronous lookup by the caller's WorkSpId; what is passed on is the record's
                // DirectoryWorkspaceId, not the id the caller sent.
                var ws = _workspacesService.GetWorkspaceByWorkSpId(model.WorkSpaceId);

                if (ws == null)
                {
                    return new JsonResult("Workspace could not be found");
                }   

                // The service returns "Success" or error text. Only an exact match on "Success"
                // counts as success.
                var errorMessage = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ChangeWorkSpaceType
                    (ws.DirectoryWorkspaceId, model.ComputeType, requester);
            
                if (errorMessage == "Success")
                {
                    _loggingService.CreateLog("Change Compute Type", $"Change Compute Type WorkSpace:{model.WorkSpaceId}", 
                        model.WorkSpaceId, model.Username, model.Requester, LoggingSeverity.Info, "SnowController", 
                        "ChangeComputeType", LogSource.System);

                    // Success and failure both return 200 JSON strings, so callers must read the
                    // text to tell them apart.
                    return new JsonResult("OK. See WSM Dashboard for additional information.");
                }
                else
                {
                    // Embeds the service's error text, e.g. "WorkSpace: ws-1 Error: <message>".
                    return new JsonResult($"WorkSpace: {model.WorkSpaceId} Error: {errorMessage}"); 
                }  
            }
            catch (Exception ex)
            {
                // This catch also answers with a 200 JSON string and includes the exception
                // message, unlike the generic bodies of the other actions.
                _loggingService.CreateErrorLog($"API Change ComputeType WorkSpace ({model.WorkSpaceId}) To {model.ComputeType} failed: - {ex.Message}", 
                    "ActionsController", "ChangeWorkSpaceType", LoggingSeverity.Error, ex);

                return new JsonResult($"Error. Change Compute Type To {model.ComputeType} for {model.WorkSpaceId} failed: {ex.Message}"); 
            }    
        }

        /// <summary>
        /// Create a WorkSpace using an Active Pod profile
        /// </summary>
        /// <param name="model">Active Pod profile create request</param>
        [HttpPost("ApProfileCreateWorkSpace")]
        public async Task<IActionResult> ApProfileCreateWorkSpace(SnowAPCreateDto model)
        {
            try
            {
                // From here on the actions use structured { success, message } bodies with proper
                // status codes.
                if (model == null)
                {
                    return BadRequest(new { success = false, message = "Request body is required." });
                }

                var configuration = await _configurationService.GetConfiguration();

                // Here the key is checked before the field checks, and a mismatch gives a 401
                // Unauthorized instead of a 200 string.
                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return Unauthorized(new { success = false, message = "Invalid API key." });
                }

                if (string.IsNullOrWhiteSpace(model.Samaccount))
                {
                    return BadRequest(new { success = false, message = "Samaccount is required." });
                }

                if (string.IsNullOrWhiteSpace(model.ApProfile))
                {
                    return BadRequest(new { success = false, message = "AP Profile is required." });
                }

                // Both strings are trimmed before use, and null Tags become an empty list, so the
                // service never receives null tags.
                var result = await _snowService.ApProfileCreateWorkSpace(
                    model.Samaccount.Trim(),
                    model.ApProfile.Trim(),
                    model.Tags ?? new List<Tag>());

                // Only null counts as failure here, so an empty-string ResourceId is returned as
                // success, whereas CreateWorkSpace treats it as failure.
                if (result.ResourceId == null)
                {
                    return BadRequest(new { success = false, message = result.Message });
                }

                return Ok(new
                {
                    success = true,
                    resourceId = result.ResourceId,
                    resourceType = result.ResourceType,
                    message = result.Message
                });
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error calling SNOW AP Profile Create WorkSpace", "SnowController",
                    "ApProfileCreateWorkSpace", LoggingSeverity.Error, ex);

                // Unexpected failures give a 500 with a generic body; the exception detail goes
                // only to the error log.
                return StatusCode(500, new
                {
                    success = false,
                    error = "internal_error",
                    error_description = "An unexpected error occurred creating the WorkSpace."
                });
            }
        }

        /// <summary>
        /// Change Litigation Hold Status
        /// </summary>
        /// <param name="model">Change Litigation Hold Status Dto</param>
        [HttpPost("ChangeLitigationHoldStatus")]
        public async Task<IActionResult> ChangeLitigationHoldStatus(SnowALitigationHoldDto model)
        {
            try
            {
                if (model == null)
                {
                    return BadRequest(new { success = false, message = "Request body is required." });
                }

                var configuration = await _configurationService.GetConfiguration();

                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return Unauthorized(new { success = false, message = "Invalid API key." });
                }

                if (string.IsNullOrWhiteSpace(model.Samaccount))
                {
                    return BadRequest(new { success = false, message = "Samaccount is required." });
                }

                if (string.IsNullOrWhiteSpace(model.Requester))
                {
                    return BadRequest(new { success = false, message = "Requester is required." });
                }

                // LitigationHold is nullable, so leaving it out of the JSON yields a 400 here
                // instead of silently meaning false.
                if (model.LitigationHold == null)
                {
                    return BadRequest(new { success = false, message = "LitigationHold is required." });
                }

                // Samaccount and Requester are trimmed; the hold flag is unwrapped only after the
                // null check above.
                var result = await _snowService.ChangeLitigationHoldStatus(
                    model.Samaccount.Trim(),
                    model.LitigationHold.Value,
                    model.Requester.Trim());

                // Whenever the service returns without throwing, the reply reports success = true
                // and passes the service's message through unchanged.
                return Ok(new { success = true, message = result.Message });
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error calling Snow Change Litigation Hold Status", "SnowController",
                    "ChangeLitigationHoldStatus", LoggingSeverity.Error, ex);

                return StatusCode(500, new
                {
                    success = false,
                    error = "internal_error",
                    error_description = "An unexpected error occurred changing the Litigation Hold status."
                });
            }
        }

        /// <summary>
        /// Update Windows account credentials on the AWS Directory (WorkSpaces domain).
        /// </summary>
        [HttpPost("UpdateCredential")]
        public async Task<IActionResult> UpdateCredential(SnowUpdateCredentialDto model)
        {
            try
            {
                if (model == null)
                {
                    return BadRequest(new { success = false, message = "Request body is required." });
                }

                var configuration = await _configurationService.GetConfiguration();

                if (configuration == null || !string.Equals(configuration.Id.ToString(), model.ApiKey, StringComparison.OrdinalIgnoreCase))
                {
                    return Unauthorized(new { success = false, message = "Invalid API key." });
                }

                if (string.IsNullOrWhiteSpace(model.Samaccount))
                {
                    return BadRequest(new { success = false, message = "Samaccount is required." });
                }

                // NewPassword is checked only for being non-blank here; any stricter rule is left
                // to the service call.
                if (string.IsNullOrWhiteSpace(model.NewPassword))
                {
                    return BadRequest(new { success = false, message = "New password is required." });
                }

                // The whole DTO, new password included, goes to the service. Nothing is returned,
                // so success is known only by the absence of an exception.
                await _snowService.UpdateDirectoryAccountCredentials(model);
                
            }
            catch (Exception ex)
            {
                // The log entry carries the exception but not the request, so the password is not
                // written to the log by this call.
                _loggingService.CreateErrorLog("Error updating credential via API", "SnowController",
                    "UpdateCredential", LoggingSeverity.Error, ex);

                return StatusCode(500, new
                {
                    success = false,
                    error = "internal_error",
                    error_description = "An unexpected error occurred updating credential. Please check error logs"
                });
            }
            
            // Reached only when the try block finishes without returning, which happens only after
            // the credential update completes.
            return Ok();
        }
    }
