#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.S3;
using Models.Context;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonCostOptimizerService
{
    Task GetChargeData(WsmContext db);

    /// <summary>
    /// Reads one named metric for one workspace between starttime and endtime.
    /// </summary>
    Task<List<Datapoint>> GetDataPoints(IAmazonCloudWatch client, DateTime starttime, DateTime endtime,
        string workspace, string metric);

    /// <summary>
    /// Synchronous although it is given a client. It works from a list of datapoints that has
    /// already been fetched.
    /// </summary>
    List<Datapoint> GetSessionDataPoints(IAmazonCloudWatch client, List<Datapoint> dataPoints);

    int GetUserConnectedHours(List<int> sessions);

    /// <summary>
    /// Async, unlike GetSessionDataPoints. It takes the mode and autoStopminutes alongside the
    /// session points.
    /// </summary>
    Task<List<int>> GetUserSessions(IAmazonCloudWatch client, List<Datapoint> sessionPoints,
        string workspace, string mode, int autoStopminutes);

    /// <summary>
    ///     Import the data from the cost optimiser S3 bucket into a local database.
    /// </summary>
    /// <param name="s3Client">An initialised client for the relevant bucket/region</param>
    /// <param name="directory">Directory containing the store files.</param>
    /// <param name="region">Region the data is for.</param>
    /// <param name="account">Name of the account to process data for.</param>
    /// <param name="db">Database context.</param>
    /// <returns></returns>
    Task ImportCostOptimiserDataFromS3(IAmazonS3 s3Client, string directory, string region, string account,
        WsmContext db);
}
