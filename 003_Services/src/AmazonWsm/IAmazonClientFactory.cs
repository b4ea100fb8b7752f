/*
 * Declares an asynchronous factory for AWS SDK clients covering WorkSpaces, CloudWatch, CloudWatch
 * Logs, S3, Directory Service, Service Quotas, AppStream, resource tagging, EC2 and both Bedrock
 * runtimes. All eleven methods take the same (account, region) string pair in that order, and each
 * returns a Task that must be awaited before the client can be used.
 */
using System.Threading.Tasks;
using Amazon.AppStream;
using Amazon.BedrockAgentRuntime;
using Amazon.BedrockRuntime;
using Amazon.CloudWatch;
using Amazon.CloudWatchLogs;
using Amazon.DirectoryService;
using Amazon.EC2;
using Amazon.ResourceGroupsTaggingAPI;
using Amazon.S3;
using Amazon.ServiceQuotas;
using Amazon.WorkSpaces;

namespace Services.AmazonWsm;

public interface IAmazonClientFactory
{
    Task<IAmazonWorkSpaces> CreateWorkSpacesClient(string account, string region);

    Task<IAmazonCloudWatch> CreateCloudWatchClient(string account, string region);

    Task<IAmazonS3> CreateS3Client(string account, string region);

    Task<IAmazonDirectoryService> CreateDirectoryServiceClient(string account, string region);

    Task<IAmazonServiceQuotas> CreateServiceQuotasClient(string account, string region);

    Task<IAmazonAppStream> CreateAppStreamClient(string account, string region);

    Task<IAmazonResourceGroupsTaggingAPI> CreateResourceGroupTaggingClient(string account, string region);

    Task<IAmazonCloudWatchLogs> CreateCloudWatchLogsClient(string account, string region);

    Task<IAmazonEC2> CreateEc2Client(string account, string region);

    Task<IAmazonBedrockAgentRuntime> CreateBedrockAgentClient(string account, string region);

    Task<IAmazonBedrockRuntime> CreateBedrockClient(string account, string region);
}
