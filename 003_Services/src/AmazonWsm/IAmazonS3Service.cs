using System.Threading.Tasks;
using Amazon.S3;

namespace Services.AmazonWsm;

/// <summary>
///     Interface for initialising an S3 client
/// </summary>
public interface IAmazonS3Service
{
    /// <summary>
    /// Returns the concrete AmazonS3Client rather than the IAmazonS3 interface that
    /// IAmazonClientFactory returns.
    /// </summary>
    Task<AmazonS3Client> GetS3Client(string account, string region);
}
