/*
 * Serves the admin pages for AWS resources: regions, bundles, directories, images, and email
 * templates with their reminders. Most GET actions build a view model from IResourcesService, and
 * sometimes from configuration, then return a full view or a partial view for a modal. Most POST
 * actions validate the input, write through IResourcesService or an AWS service from
 * IAmazonServiceFactory, log the change, and return JSON with a success flag and an error list for
 * the page script. Where AWS must change first (bundle image, directory alias), the stored record
 * is updated only after the AWS call succeeds. Image copies pass the completion email to a
 * Hangfire background job.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Authorization;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using WSM.Filters;
using WSM.ViewModels.Resource;
using Services;
using Services.AmazonWsm;
using Models.Dto;

namespace WSM.Controllers
{
    /// <summary>
    /// Every action needs the resources navigation policy. Actions with their own Authorize
    /// attribute must also satisfy that narrower policy, because ASP.NET Core requires all stacked
    /// policies to pass. The configuration check filter is resolved from dependency injection, so
    /// it must be registered as a service.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Resources")]
    [ServiceFilter(typeof(ConfigurationCheckFilter))]
    public class ResourceController : WsmController
    {
        private readonly IAmazonServiceFactory _amazonServiceFactory;
        private readonly IConfigurationService _configurationService;
        private readonly IResourcesService _resourcesService;
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Configuration and logging come from the shared service bundle, which is also handed to
        /// the base controller. The resources service and the AWS factory are injected on their
        /// own.
        /// </summary>
        public ResourceController(IServiceBundle serviceBundle, IResourcesService resourcesService, IAmazonServiceFactory amazonServiceFactory) : base(serviceBundle)
        {
            _configurationService = serviceBundle.ConfigurationService;
            _loggingService = serviceBundle.LoggingService;
            _resourcesService = resourcesService;
            _amazonServiceFactory = amazonServiceFactory;
        }

        [HttpGet]
        [Authorize(Policy = "Permissions.Resources.Regions")]
        public async Task<ActionResult> AddRegion()
        {
            // MRR is set before the try block, so the modal still knows the mode even when loading
            // the regions fails.
            var model = new AddRegionViewModel { MRR = await IsMRR() };

            try
            {
                var regions = await _resourcesService.GetAvailableAwsRegions();
                // Each option shows the friendly name with the system name in brackets and posts
                // only the system name. For example, a region named "Europe (Ireland)" with system
                // name "eu-west-1" shows "Europe (Ireland) (eu-west-1)" and posts "eu-west-1".
                model.AvailableRegions = regions.Select(x => new SelectListItem { Text = x.RegionName + " (" + x.SystemName + ")", Value = x.SystemName }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the modal still renders, with an empty region list and this message
                // instead of an error page. The exception details go only to the error log.
                model.Error = "Unable to load AWS regions. Please check the portal's AWS connectivity and permission to read the public region catalogue, then try again.";
                _loggingService.CreateErrorLog("Unable to load AWS region catalogue", nameof(ResourceController), nameof(AddRegion), LoggingSeverity.Error, ex);
            }

            return PartialView(model);
        }

        [HttpPost]
        [Authorize(Policy = "Permissions.Resources.Regions")]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> AddRegion(AddRegionViewModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // The DR region name is kept only in MRR mode. Otherwise it is stored as null,
                    // whatever the form posted.
                    var region = new Region { SystemName = model.SystemName, AppStreamAvailable = model.AppStreamAvailable, DrRegionName = await IsMRR() ? model.DrRegionName : null };
                    await _resourcesService.AddRegion(region);
                    _loggingService.CreateLog("New Region Added", $"New region added ({region.RegionName}, {region.SystemName})", null, null, User.Identity!.Name, LoggingSeverity.Info, nameof(ResourceController), nameof(AddRegion));
                    return Json(new { success = true });
                }
                catch (InvalidOperationException ex) { ModelState.AddModelError("", ex.Message); } // user-facing validation message
                catch (Exception ex) { _loggingService.CreateErrorLog("Unable to add AWS region", nameof(ResourceController), nameof(AddRegion), LoggingSeverity.Error, ex); ModelState.AddModelError("", "Unable to add the region. Please check the portal logs and try again."); }
            }

            // This line is reached both when model validation fails and when one of the catch
            // blocks added an error. The client reads the Errors list either way.
            return Json(new { success = false, Errors = ModelStateErrors() });
        }

        [Authorize(Policy = "Permissions.Resources.Bundles")]
        public async Task<IActionResult> Bundles(string? search)
        {
            // The Bundles list is narrowed by the optional search text and by the signed-in
            // admin's name. FilteredBundles is always requested with an empty string, so the
            // search does not affect it.
            var configuration = await _configurationService.GetConfiguration();

            var adminName = User.Identity!.Name!;

            var viewModel = new BundlesViewModel
            {
                AWSBundles = configuration.AwsBundles,
                BundleFilter = await _resourcesService.GetBundleFilter(),
                Bundles = await _resourcesService.GetBundlesAndWorkSpaceCount(search, adminName),
                FilteredBundles = await _resourcesService.GetFilteredBundles(string.Empty)
            };

            return View(viewModel);
        }

        [HttpGet]
        public async Task<IActionResult> ChangeRegion(int id)
        {
            // Loads the region by its integer database id to fill the edit modal.
            var viewModel = new ChangeRegionViewModel
            {
                MRR = await IsMRR(),
                Region = await _resourcesService.GetRegion(id)
            };

            return PartialView(viewModel);
        }

        [HttpPost]
        [Authorize(Policy = "Permissions.Resources.Regions")]
        public async Task<IActionResult> ChangeRegion(ChangeRegionViewModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // Reloads the stored region and copies only AppStreamAvailable and
                    // DrRegionName from the post, so no other field can change through this form.
                    // Unlike AddRegion, the DR name is copied whether or not MRR mode is on.
                    var region = await _resourcesService.GetRegion(model.Region!.Id);
                    region.AppStreamAvailable = model.Region.AppStreamAvailable;
                    region.DrRegionName = model.Region.DrRegionName;

                    await _resourcesService.UpdateRegion(region);
                    // The audit text uses the region name from the posted form, not the stored
                    // one.
                    _loggingService.CreateLog("Region Modified", "Region modified (" + model.Region.RegionName + ")", null, null, User.Identity!.Name, LoggingSeverity.Info, nameof(ResourceController), nameof(ChangeRegion));
                }
                catch (Exception ex)
                {
                    // Any exception message is returned to the client as the error text.
                    ModelState.AddModelError("", ex.Message);
                    return Json(new { success = false, Errors = ModelStateErrors() });
                }

                return Json(new { success = true });
            }

            return Json(new { success = false, Errors = ModelStateErrors() });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "Permissions.Resources.Regions")]
        public async Task<IActionResult> DeleteRegion(int id)
        {
            // The region is read before deletion so that its name is still available for the audit
            // log.
            var region = await _resourcesService.GetRegion(id);
            await _resourcesService.DeleteRegion(id);

            _loggingService.CreateLog("Region Deleted", "Region deleted (" + region.RegionName + ")", null, null, User.Identity!.Name, LoggingSeverity.Info, nameof(ResourceController), nameof(DeleteRegion));

            // The action redirects instead of returning JSON, so it expects a normal form post.
            return RedirectToAction(nameof(Regions));
        }

        [Authorize(Policy = "Permissions.Resources.Directories")]
        public async Task<IActionResult> Directories()
        {
            var adminName = User.Identity!.Name!;

            // Only the directories visible to the signed-in admin are listed.
            var directories = await _resourcesService.GetDirectoriesForAdmin(adminName);

            var viewModel = new DirectoriesViewModel
            {
                MMR = await IsMRR(),
                Directories = directories
            };

            return View(viewModel);
        }

        [HttpGet]
        public async Task<IActionResult> EditBundle(int id)
        {
            var adminName = User.Identity!.Name!;

            var viewModel = new EditBundleViewModel
            {
                Bundle = await _resourcesService.GetBundle(id),
                Images = await _resourcesService.GetImages(adminName)
            };

            return PartialView(viewModel);
        }

        [HttpPost]
        [Authorize(Policy = "Permissions.Resources.Bundles")]
        public async Task<IActionResult> EditBundle(string bundleId, string imageId, bool byol)
        {
            // Here bundleId is the string bundle identifier, not the integer id used by the GET.
            // It is looked up to find the account and region for the AWS call.
            var bundle = await _resourcesService.GetBundleByBundleId(bundleId);

            // AWS is updated first. The database is changed only when this call returns true, so a
            // failed AWS update leaves the stored image unchanged. The byol flag is stored locally
            // only and is not sent to AWS.
            var successful = await _amazonServiceFactory.AmazonWorkspaceImageService.UpdateWorkspaceBundle(bundleId, imageId, bundle.AccountId, bundle.Region);

            //update the database if successful
            if (successful)
            {
                await _resourcesService.UpdateBundleImage(bundleId, imageId, byol);
                return Json(new { success = true });
            }

            return Json(new { success = false, error = "Error updating bundle, please check logs" });
        }

        [HttpGet]
        public async Task<IActionResult> EditDirectoryAlias(string id)
        {
            var directory = await _resourcesService.GetDirectory(id);

            var viewModel = new EditDirectoryAliasViewModel
            {
                Directory = directory,
                Directories = (await _resourcesService.GetDirectories(directory.AccountId)).Where(d => d.DirectoryId != directory.DirectoryId)
                    .Where(d => d.DirectoryRegion is "us-east-1" or "us-east-2" or "us-west-2" or "eu-central-1" or "eu-west-1").ToList()
            };

            return PartialView(viewModel);
        }  
        
        [HttpPost]
        [Authorize(Policy = "Permissions.Resources.Directories")]
        public async Task<IActionResult> EditDirectoryAlias(EditDirectoryAliasViewModel model)
        {
            //Change directory alias
            try
            {
                // The stored directory is reloaded and the posted values are applied to it. The
                // AWS alias call is made only when the alias actually differs, so resubmitting an
                // unchanged alias skips AWS.
                var directory = await _resourcesService.GetDirectory(model.Directory.DirectoryId);

                if (directory.DirectoryAlias != model.Directory.DirectoryAlias)
                {
                    var result = await _amazonServiceFactory.AmazonWorkspaceUpdateService.UpdateDirectoryAlias(directory.DirectoryId, model.Directory.DirectoryAlias, directory.DirectoryRegion, directory.AccountId);
                    // Any result other than the literal "OK" gets the same fixed message, and
                    // nothing is saved.
                    if (result != "OK")
                    {
                        ModelState.AddModelError("", "Alias already created for this directory");
                        return Json(new { success = false, Errors = ModelStateErrors() });
                    }

                    directory.DirectoryAlias = model.Directory.DirectoryAlias;
                }

                //Change corresponding standby directory
                directory.StandByDirectoryId = model.Directory.StandByDirectoryId;
                // The standby directory and replication settings are copied over every time,
                // whether or not they changed.
                directory.ReplicateToStandBy = model.Directory.ReplicateToStandBy;

                //Change Global Accelerator
                if (directory.GlobalAccelerator != model.Directory.GlobalAccelerator)
                {
                    // ChangeGlobalAccelerater gets the posted directory only when the flag differs
                    // from the stored value. The call happens before the stored flag is
                    // overwritten on the next line.
                    await _configurationService.ChangeGlobalAccelerater(model.Directory);
                }

                directory.GlobalAccelerator = model.Directory.GlobalAccelerator;
                if (model.Directory.GlobalAccelerator)
                { 
                    // Enabling the accelerator forces the protocol to "TCP". Disabling it leaves
                    // the stored protocol value as it was.
                    directory.GlobalAcceleratorProtocol = "TCP";
                }

                await _resourcesService.UpdateDirectory(directory);

            }
            catch (Exception)
            {
                // The response carries only the errors ModelState already holds; the exception's
                // own message is not added.
                return Json(new { success = false, Errors = ModelStateErrors() });
            }

            return Json(new { success = true, Errors = "" });
        }

        public async Task<IActionResult> GetDirectoryCards()
        {
            var configuration = await _configurationService.GetConfiguration();
            // Every directory returned here is put on the model, but graphs are built only for
            // directories whose id does not start with "wsd-".
            var directories = await _resourcesService.GetDirectories(false);

            var model = new DirectoriesViewModel
            {
                MMR = await IsMRR(),
                Directories = directories,
                DirectoryGraphs = new List<DirectoryGraph>()
            };

            foreach (var directory in directories)
            {
                if (!directory.DirectoryId.StartsWith("wsd-"))
                {
                    List<GraphSeries> directoryLatency = new();
                    List<GraphSeries> directoryLaunchTimeSeries = new();
                    // The label is the directory id plus the name in brackets when a name exists.
                    // For example, "d-123" with name "corp" gives "d-123 (corp)", and an empty
                    // name gives "d-123".
                    var directoryName = !string.IsNullOrEmpty(directory.DirectoryName) ? $" ({directory.DirectoryName})" : string.Empty;

                    // When CloudWatch is disabled, the graph entry is still added with empty
                    // series. That way every non-"wsd-" directory still gets a card.
                    if (!configuration.DisableCloudWatch)
                    {
                        // Two metric calls are awaited one after another for each directory, so
                        // the time to load this partial grows with the number of directories.
                        directoryLatency = await _amazonServiceFactory.AmazonCloudWatchService.DirectoryLatencyMetrics(directory.AccountId, directory.DirectoryRegion, directory.DirectoryId, directory.DisplayName);
                        directoryLaunchTimeSeries = await _amazonServiceFactory.AmazonCloudWatchService.DirectoryLaunchTimeMetrics(directory.AccountId, directory.DirectoryRegion, directory.DirectoryId, directory.DisplayName);
                    }

                    var directoryGraph = new DirectoryGraph
                    {
                        Id = directory.Id.ToString(),
                        Label = directory.DirectoryId + directoryName,
                        LatencyGraph = directoryLatency,
                        LaunchTimeGraph = directoryLaunchTimeSeries
                    };

                    model.DirectoryGraphs.Add(directoryGraph);
                }
            }

            return PartialView(model);
        }

        [Authorize(Policy = "Permissions.Resources.Images")]
        public async Task<IActionResult> Images()
        {
            var adminName = User.Identity!.Name!;

            // Only the images visible to the signed-in admin are listed.
            var viewModel = new ImagesViewModel { Images = await _resourcesService.GetImages(adminName) };

            return View(viewModel);
        }

        [Authorize(Policy = "Permissions.Resources.Regions")]
        public async Task<IActionResult> Regions()
        {
            var viewModel = new RegionsViewModel
            {
                MMR = await IsMRR(),
                Regions = await _resourcesService.GetRegions()
            };

            return View(viewModel);
        }

        /// <summary>
        /// Saves the bundle filter text and returns an empty response, so it is meant to be called
        /// from page script.
        /// </summary>
        public async Task UpdateBundleFilter(string filter)
        {
            await _resourcesService.UpdateBundleFilter(filter);
        }

        public async Task<IActionResult> ViewImage(string id)
        {
            // The destination choices for a copy are the system names of all configured regions.
            var regions = await _resourcesService.GetRegions();

            var viewModel = new ImagesViewModel
            {
                Image = await _resourcesService.GetImage(id),
                Regions = regions.Select(x => x.SystemName).ToList()
            };

            return PartialView(viewModel);
        }

        [Authorize(Policy = "Permissions.Resources.Images")]
        public async Task<IActionResult> CreateUpdatedWorkspaceImage(string id)
        {
            try
            {
                // Any failure is only logged. The redirect back to Images happens either way, so
                // the user sees no error on the page.
                var image = await _resourcesService.GetImage(id);
                await _amazonServiceFactory.AmazonWorkspaceImageService.CreateUpdatedWorkspaceImage(image.Account, image.Region, id);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error creating updated WorkSpace image", nameof(ResourceController), nameof(CreateUpdatedWorkspaceImage), LoggingSeverity.Error, ex);
            }
            return RedirectToAction(nameof(Images));
        }

        [Authorize(Policy = "Permissions.Resources.Images")]
        public async Task<IActionResult> CopyImage(CopyImageViewModel model)
        {
            //check there are no spaced
            if (string.IsNullOrWhiteSpace(model.CopyImage.Name) || model.CopyImage.Name.Contains(" "))
            {
                // A name such as "gold image" is rejected here, before any AWS call, and the same
                // partial is shown again with the message.
                model.Error = "Invalid Image ID — it must not contain spaces.";
                return PartialView(model);
            }

            //get source image
            var image = await _resourcesService.GetImage(model.CopyImage.ImageId);
            // The copy takes its source region from the stored image. The destination region comes
            // from the form.
            model.CopyImage.Region = image.Region;

            //copy the image
            var result = await _amazonServiceFactory.AmazonWorkspaceImageService.CopyWorkspaceImage(image.Account, model.DestinationRegion, model.CopyImage);
            // The result is the new image id; a null or empty value means the copy failed.
            model.NewImageId = result;

            //couldn't copy image, show error message on the page
            if (string.IsNullOrEmpty(result))
            {
                model.Error = "An error occurred whilst copying image, please check the logs";
                return PartialView(model);
            }

            var email = User.Identity!.Name!;

            // The email address is read into a local first because the job runs outside this
            // request, where User is not available. Hangfire stores the plain string arguments and
            // resolves IAmazonWorkspaceImageService when the job runs.
            BackgroundJob.Enqueue<IAmazonWorkspaceImageService>(task => task.EmailWhenCopyComplete(model.NewImageId, image.Account, model.DestinationRegion, email));

            return PartialView(model);
        }

        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> EmailTemplates()
        {
            // Templates and reminders are loaded separately for the two lists on the page.
            var viewModel = new EmailTemplatesViewModel
            {
                Emails = await _resourcesService.GetEmailTemplates(),
                Reminders = await _resourcesService.GetEmailReminders()
            };

            return View(viewModel);
        }

        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> EditEmailTemplate(int id)
        {
            Models.EmailTemplate? email = new();
            // An id of 0 means a new reminder should start from an unused template; any other id
            // edits that template. The initial new() is replaced in both branches, and email!
            // assumes the service returned a value.
            if (id == 0)
            {
                email = await _resourcesService.GetUnusedEmailTemplate();
            }
            else
            {
                email = await _resourcesService.GetEmailTemplate(id);
            }

            var configuration = await _configurationService.GetConfiguration();

            var viewModel = new EmailTemplatesViewModel
            {
                Email = email,
                Subject = email!.Subject,
                Message = email.Email,
                DisableEmail = email.DisableEmail,
                EmailTo = User.Identity!.Name!,
                AutomatedReminder = email.AutomatedReminder,
                EditReminder = false
            };
            if (id == 0)
            {
                // A ReminderId of 0 tells the POST to create a new reminder rather than update
                // one. The frequency defaults to 30 days.
                viewModel.EditReminder = true;
                viewModel.ReminderId = 0;
                viewModel.FrequencyDays = 30;
            }

            return PartialView(viewModel);
        }
        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> CreateEmailReminder()
        {
            // Works like EditEmailTemplate with id 0 and renders the same partial in reminder
            // mode, but leaves ReminderId unset.
            var email = await _resourcesService.GetUnusedEmailTemplate();

            var configuration = await _configurationService.GetConfiguration();

            var viewModel = new EmailTemplatesViewModel
            {
                Email = email,
                Subject = email!.Subject,
                Message = email.Email,
                DisableEmail = email.DisableEmail,
                EmailTo = User.Identity!.Name!,
                AutomatedReminder = email.AutomatedReminder,
                EditReminder = true,
                FrequencyDays = 30

            };

            return PartialView("EditEmailTemplate", viewModel);
        }

        [HttpPost]
        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> EditEmailTemplate(EmailTemplatesViewModel model)
        {
            try
            {
                // The frequency is checked before any lookup, but only in reminder mode. For
                // example, 0 or an empty value is rejected, and 7 passes.
                if (model.EditReminder == true && (model.FrequencyDays == null || model.FrequencyDays <= 0))
                {
                    ModelState.AddModelError("", "Frequency must be greater than 0");
                    return Json(new { success = false, Errors = ModelStateErrors() });
                }
                // The template is needed in two places: the create-reminder branch copies its
                // TemplateName, and the template-edit branch updates it.
                var email = await _resourcesService.GetEmailTemplate(model.Email!.Id);

                // The three branches are chosen by EditReminder and ReminderId. Reminder mode with
                // id 0 creates a reminder, reminder mode with any other id updates that reminder,
                // and otherwise the template itself is edited.
                if (model.EditReminder == true && model.ReminderId == 0)
                {
                    var newReminder = new EmailReminder();
                    newReminder.TemplateName = email.TemplateName;
                    newReminder.FrequencyDays = model.FrequencyDays!.Value;
                    newReminder.Subject = model.Subject;
                    newReminder.Email = model.Message;
                    newReminder.EmailTemplateId = model.Email.Id;
                    await _resourcesService.CreateEmailReminder(newReminder);
                }
                else if (model.EditReminder == true)
                {
                    // Only the frequency, subject and body of an existing reminder change. Its
                    // template link stays as it was.
                    var reminder = await _resourcesService.GetEmailReminder(model.ReminderId!.Value);
                    reminder.FrequencyDays = model.FrequencyDays!.Value;
                    reminder.Subject = model.Subject;
                    reminder.Email = model.Message;
                    await _resourcesService.UpdateEmailReminder(reminder);
                }
                else
                {
                    // Only this branch writes to the template, and only template edits are
                    // audit-logged.
                    email.Subject = model.Subject;
                    email.DisableEmail = model.DisableEmail;
                    email.Email = model.Message;
                    email.AutomatedReminder = model.AutomatedReminder;
                    await _resourcesService.UpdateEmailTemplate(email);
                    _loggingService.CreateLog("Email Template Modified", "Email template modified by user: " + User.Identity!.Name, null, null, User.Identity!.Name!, LoggingSeverity.Info, nameof(ResourceController), nameof(EditEmailTemplate));
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned to the client as the error text.
                ModelState.AddModelError("", ex.Message);
                return Json(new { success = false, Errors = ModelStateErrors() });
            }
            return Json(new { success = true, Errors = ModelStateErrors() });
        }

        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> EditEmailReminder(int id)
        {
            // The reminder supplies the subject, body and frequency. Its linked template supplies
            // DisableEmail and AutomatedReminder.
            var reminder = await _resourcesService.GetEmailReminder(id);
            var email = await _resourcesService.GetEmailTemplate(reminder.EmailTemplateId);

            var configuration = await _configurationService.GetConfiguration();

            var viewModel = new EmailTemplatesViewModel
            {
                Email = email,
                Subject = reminder.Subject,
                Message = reminder.Email,
                DisableEmail = email.DisableEmail,
                EmailTo = User.Identity!.Name!,
                AutomatedReminder = email.AutomatedReminder,
                EditReminder = true,
                FrequencyDays = reminder.FrequencyDays,
                ReminderId = reminder.Id,
            };

            return PartialView("EditEmailTemplate", viewModel);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "Permissions.Resources.EmailTemplates")]
        public async Task<IActionResult> DeleteReminder(int id)
        {
            // The reminder is read before deletion so its subject is still available for the audit
            // log.
            var reminder = await _resourcesService.GetEmailReminder(id);
            await _resourcesService.DeleteEmailReminder(id);

            _loggingService.CreateLog("Reminder Deleted", "Reminder deleted (" + reminder.Subject + ")", null, null, User.Identity!.Name!, LoggingSeverity.Info, nameof(ResourceController), nameof(DeleteReminder));

            return RedirectToAction(nameof(EmailTemplates));
        }

        public IActionResult TestEmailTemplate(int id, string emailTo)
        {
            // The test email goes to the address given, and the user is sent back to the template
            // list.
            _resourcesService.TestEmailTemplate(id, emailTo);

            return RedirectToAction(nameof(EmailTemplates));
        }

        [HttpGet]
        public async Task<ActionResult> CreateBundle(string awsAccountId)
        {
            var accountItems = await _resourcesService.GetAWSAccount();

            string? effectiveAccountId = awsAccountId;

            var imageItems = new List<SelectListItem>();
            // Images are loaded only when an account id is given. Otherwise the list starts empty,
            // and GetImagesForAccount returns the same items as JSON once an account is chosen.
            if (!string.IsNullOrEmpty(effectiveAccountId))
            {
                imageItems = await _resourcesService.GetAccountImages(effectiveAccountId);
            }

            // Value is the compute type name later sent to AWS, and Text is only for display. For
            // example, "GENERALPURPOSE.4XLARGE" is shown as "GENERALPURPOSE_4XLARGE".
            var computeTypes = new List<SelectListItem>
            {
                new SelectListItem{Value = "VALUE",Text = "Value"},
                new SelectListItem{Value = "STANDARD",Text = "Standard"},
                new SelectListItem{Value = "PERFORMANCE",Text = "Performance"},
                new SelectListItem{Value = "POWER",Text = "Power"},
                new SelectListItem{Value = "POWERPRO",Text = "PowerPro"},
                new SelectListItem{Value = "GRAPHICS",Text = "Graphics"},
                new SelectListItem{Value = "GRAPHICSPRO",Text = "GraphicsPro"},
                new SelectListItem{Value = "GENERALPURPOSE.4XLARGE",Text = "GENERALPURPOSE_4XLARGE"},
                new SelectListItem{Value = "GENERALPURPOSE.8XLARGE",Text = "GENERALPURPOSE_8XLARGE"},
            };

            // The form starts with an 80 GiB root volume and a 10 GiB user volume.
            var createBundleDto = new CreateBundleDto
            {
                AwsAccountId = effectiveAccountId,
                AwsAccounts = accountItems,
                ComputeTypes = computeTypes,
                Images = imageItems,
                RootVolumeSizeGiB = 80,
                UserVolumeSizeGiB = 10
            };

            return PartialView("_CreateBundleModal", createBundleDto);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> CreateBundle(CreateBundleDto model)
        {
            if (!ModelState.IsValid)
            {
                model.AwsAccounts = await _resourcesService.GetAWSAccount();
                model.Images = await _resourcesService.GetAccountImages(model.AwsAccountId);
                // Validation errors are flattened into a plain list of messages. These responses
                // use a capitalised "Success" key, unlike the lowercase "success" used by other
                // actions.
                return Json(new { Success = false, Errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList() });
            }

            // normalise and enforce unique bundle names within the selected account
            var bundleName = model.BundleName.Trim();
            // The uniqueness check uses the trimmed name, so " Gold " is checked as "Gold". A true
            // result means a bundle with that name already exists in the account.
            var nameExists = await _resourcesService.CheckBundleNameUnique(model.AwsAccountId, bundleName);
            if (nameExists)
            {
                return Json(new { Success = false, Errors = new[] { "A bundle with this name already exists." } });
            }

            //get the images AWS ID
            var image = await _resourcesService.GetImageFromId(model.ImageId!.Value);

            var request = new CreateWorkspaceBundleRequest
            {
                BundleName = model.BundleName,
                ImageId = image.ImageId,
                BundleDescription = model.BundleDescription,
                ComputeType = new ComputeType { Name = model.ComputeTypeName },
                RootStorage = new RootStorage { Capacity = model.RootVolumeSizeGiB.ToString() },
                UserStorage = new UserStorage { Capacity = model.UserVolumeSizeGiB.ToString() }
            };

            var result = await _amazonServiceFactory.AmazonWorkspaceImageService.CreateWorkSpaceBundle(model.AwsAccountId, image.Region, request);
            // Only an HTTP 200 response counts as success. A failure returns no error messages.
            if (result.HttpStatusCode == System.Net.HttpStatusCode.OK)
            {
                return Json(new { Success = true });
            }

            return Json(new { Success = false });
        }

        [HttpGet]
        public async Task<IActionResult> GetImagesForAccount(string awsAccountId)
        {
            // Returns the image choices for one account as JSON select items.
            var imageItems = await _resourcesService.GetAccountImages(awsAccountId);

            return Json(imageItems);
        }
    }
}
