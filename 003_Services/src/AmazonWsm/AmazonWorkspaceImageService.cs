/*
 * Wraps the WorkSpaces API for image and bundle work: copying an image between regions, capturing
 * an image from a workspace, creating updated images, creating and updating bundles, and checking
 * an image's tenancy. Each call first asks the client factory for a WorkSpaces client bound to the
 * given account and region, then sends one request. Most methods catch any exception, log it
 * through the logging service, and return a fallback (null, false or a BadRequest response)
 * instead of throwing; CreateUpdatedWorkspaceImage has no catch, so its errors reach the caller.
 * EmailWhenCopyComplete polls an image's state once a minute and mails the recipient through the
 * communication service when the image becomes available or when polling fails.
 */
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using System.Net;
namespace Services.AmazonWsm
{    public class AmazonWorkspaceImageService(IAmazonClientFactory amazonClientFactory, ILoggingService loggingService, ICommunicationService communicationService, IConfigurationService configurationService) : IAmazonWorkspaceImageService
    {
        private readonly IAmazonClientFactory _amazonClientFactory = amazonClientFactory;
        private readonly ICommunicationService _communicationService = communicationService;
        private readonly IConfigurationService _configurationService = configurationService;
        private readonly ILoggingService _loggingService = loggingService;
        /// <summary>
        /// The client is built for the destination region, while the source region comes from
        /// imageRequest.Region. The method returns the new image ID, or null after logging if any
        /// step throws, so a null result means no copy was requested.
        /// </summary>
        public async Task<string> CopyWorkspaceImage(string account, string destinationRegion, Image imageRequest)
        {
            try
            {
                var service = await _amazonClientFactory.CreateWorkSpacesClient(account, destinationRegion);
                var copyImageRequest = new CopyWorkspaceImageRequest
                {
                    Name = imageRequest.Name,
                    Description = imageRequest.Description,
                    SourceImageId = imageRequest.ImageId,
                    SourceRegion = imageRequest.Region
                };
                var response = await service.CopyWorkspaceImageAsync(copyImageRequest);
                return response.ImageId;
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog("Error copying WorkSpace image: " + imageRequest.ImageId, "AmazonWorkspaceImageService", "CopyImageRequest", LoggingSeverity.Error, appException);
            }
            return null;
        }
        /// <summary>
        /// Returns the ID the service assigns to the image captured from workspaceId, or null after
        /// logging any failure.
        /// </summary>
        public async Task<string> CreateImageFromWorkspace(string workspaceId, string account, string region, string name, string description)
        {
            try
            {
                var service = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                var createImageRequest = new CreateWorkspaceImageRequest
                {
                    Name = name,
                    Description = description,
                    WorkspaceId = workspaceId
                };
                var response = await service.CreateWorkspaceImageAsync(createImageRequest);
                return response.ImageId;
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog("Error creating image from WorkSpace: " + workspaceId, "AmazonWorkspaceImageService", "CreateImageFromWorkspace", LoggingSeverity.Error, appException);
            }
            return null;
        }
        public async Task EmailWhenCopyComplete(string imageId, string account, string region, string email)
        {
            // The configuration is loaded outside the try, so a failure here reaches the caller
            // and no mail is sent. Inside the try, configuration.FromEmail is the sender for both
            // the success mail and the failure mail.
            var configuration = await _configurationService.GetConfiguration();
            try
            {
                bool imageIsAvailable = false;
                var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                var workspaceImageRequest = new DescribeWorkspaceImagesRequest { ImageIds = new List<string> { imageId } };
                // Any state other than AVAILABLE or ERROR keeps polling, and the shown loop sets no limit
                // on attempts, so the task can run as long as the image stays pending.
                while (!imageIsAvailable)
                {
                    var workspaceImageResponse = await client.DescribeWorkspaceImagesAsync(workspaceImageRequest);
                    // A missing or empty image list means the ID is unknown. Throwing moves
                    // control to the catch, which logs the error and sends the failure notice.
                    if (workspaceImageResponse.Images == null || !workspaceImageResponse.Images.Any())
                    {
                        throw new KeyNotFoundException("Image ID not found");
                    }
                    // Only the first image is checked, since the request names a single ID.
                    var newImage = workspaceImageResponse.Images.FirstOrDefault();
                    if (newImage.State == WorkspaceImageState.ERROR)
                    {
                        throw new InvalidOperationException("Image entered the error state");
                    }
                    if (newImage.State == WorkspaceImageState.AVAILABLE)
                    {
                        // Setting the flag after the send ends the loop, but the delay below still
                        // runs once more, so the method returns about a minute after the mail goes
                        // out.
                        await _communicationService.SendSimpleCommunication($"WorkSpace image ({newImage.ImageId} - {newImage.Name}) has finished creation and is now available.", "WorkSpace image creation complete", configuration.FromEmail, email);
                        imageIsAvailable = true;
                    }
                    // Waits 60000 ms, one minute, between describe calls. For example, an image
                    // first seen as AVAILABLE on the third poll is mailed about two minutes after
                    // polling starts.
                    await Task.Delay(60000);
                }
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog(appException.Message, "AmazonWorkspaceImageService", "EmailWhenCopyComplete", LoggingSeverity.Error, appException);
                // Every failure yields this same message quoting the polled imageId. That includes
                // the ERROR state, an unknown ID, and a throw while sending the success mail.
                await _communicationService.SendSimpleCommunication($"Unable to complete WorkSpace image copy, could not find new Image ID ({imageId})", "WorkSpace image copying failed", configuration.FromEmail, email);
            }
        }
        /// <summary>
        /// Returns true only when the service answers HTTP 200. Any other status, or a logged
        /// exception, gives false.
        /// </summary>
        public async Task<bool> UpdateWorkspaceBundle(string bundleId, string imageId, string account, string region)
        {
            try
            {
                var service = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                var request = new UpdateWorkspaceBundleRequest { BundleId = bundleId, ImageId = imageId };
                var response = await service.UpdateWorkspaceBundleAsync(request);
                return response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog(appException.Message, "AmazonWorkspaceImageService", "UpdateWorkspaceBundle", LoggingSeverity.Error, appException);
            }
            return false;
        }
        /// <summary>
        /// There is no try/catch, so exceptions from client creation or the request reach the
        /// caller. The response, including any new image ID, is discarded.
        /// </summary>
        public async Task CreateUpdatedWorkspaceImage(string account, string region, string id)
        {
            var service = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
            var request = new CreateUpdatedWorkspaceImageRequest { SourceImageId = id };
            await service.CreateUpdatedWorkspaceImageAsync(request);
        }
        public async Task<CreateWorkspaceBundleResponse> CreateWorkSpaceBundle(string account, string region, CreateWorkspaceBundleRequest request)
        {
            try
            {
                // The caller's request is sent unchanged, and the service response is returned as
                // is.
                return await (await _amazonClientFactory.CreateWorkSpacesClient(account, region)).CreateWorkspaceBundleAsync(request);
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog(appException.Message, "AmazonWorkspaceImageService", "CreateWorkSpaceBundle", LoggingSeverity.Error, appException);
                // On failure this returns a built response with BadRequest status instead of
                // throwing, so callers must test HttpStatusCode. Its other fields stay unset.
                return new CreateWorkspaceBundleResponse { HttpStatusCode = HttpStatusCode.BadRequest };
            }
        }
        /// <summary>
        /// Returns true only when the described image's RequiredTenancy is "DEDICATED". A non-OK
        /// status, an empty image list, or any exception (logged) gives false.
        /// </summary>
        public async Task<bool> CheckImageIsByol(string bundleId, string imageId, string account, string region)
        {
            try
            {
                var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                var request = new DescribeWorkspaceImagesRequest { ImageIds = [imageId] };
                var response = await client.DescribeWorkspaceImagesAsync(request);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    var image = response.Images.FirstOrDefault();
                    if (image != null)
                    {
                        // The string == comparison is ordinal and case-sensitive, so "dedicated"
                        // in lower case would give false.
                        if (image.RequiredTenancy == "DEDICATED")
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception appException)
            {
                _loggingService.CreateErrorLog(appException.Message, "AmazonWorkspaceImageService", "CheckImageIsByol", LoggingSeverity.Error, appException);
                return false;
            }
        }
    }
}
