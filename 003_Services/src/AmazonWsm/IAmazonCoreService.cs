#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Net.Mail;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Context;
using Models.Requests;
using AWSAccount = Models.AWSAccount;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonCoreService
{
    /// <summary>
    /// Read-only, so the interface gives callers no way to change the bucket.
    /// </summary>
    string DefaultBucket { get; }

    /// <summary>
    /// Two overloads: one takes only the email, the other also takes the caller's WsmContext.
    /// </summary>
    string AlternateEmail(string email);

    string AlternateEmail(string email, WsmContext db);

    /// <summary>
    /// The second argument is a role, not a region.
    /// </summary>
    Task<SessionAWSCredentials> AssumeRole(string account, string role);

    /// <summary>
    ///     Get an account for a specific workspace - used for persisting AWS account on AD Changes, etc
    /// </summary>
    /// <returns></returns>
    AWSAccount GetAccountforWs(string accountid);

    /// <summary>
    ///     Fetches the list of available accounts that the application can fetch details from
    /// </summary>
    /// <returns></returns>
    Task<List<AWSAccount>> GetAccounts();

    Task<List<string>> GetAwsAppStreamRegions();

    /// <summary>
    ///     Fetches the available regions for current account as an enumerable of strings
    /// </summary>
    /// <returns></returns>
    Task<List<string>> GetAwsRegions();

    /// <summary>
    /// Get a specific AWS connection alias by its alias id
    /// </summary>
    /// <param name="client"></param>
    /// <param name="aliasId"></param>
    /// <returns></returns>
    Task<DescribeConnectionAliasesResponse> GetConnectionAliasAsync(IAmazonWorkSpaces client, string aliasId);

    /// <summary>
    ///     Function to fetch the country code for a given IP address
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    Task<IpLocationCache> GetCountryFromIPAsync(string ip);

    /// <summary>
    ///     Fetches the available directories for current account as a list of objects
    /// </summary>
    /// <returns></returns>
    Task<List<WorkspaceDirectory>> GetDirectories();

    /// <summary>
    /// GetNewJitterValue returns nothing, so the new value can only be seen through a later
    /// GetJitter call.
    /// </summary>
    int GetJitter();

    void GetNewJitterValue();

    /// <summary>
    /// The result is nullable, so callers must handle an entry that yields no date.
    /// </summary>
    DateTime? GetPasswordExpirationDate(DirectoryEntry entry);

    /// <summary>
    ///     Fetches the number of retries from the application config file
    /// </summary>
    /// <returns></returns>
    int GetRetries();

    /// <summary>
    /// The sleep depends on the retry number and on the account and region pair.
    /// </summary>
    int GetSleep(int retry, string account, string region);

    void PopulateEmailTemplateVariables(TemplatedCommunicationRequest request,
        DirectoryWorkspace workspace);

    int RateExceptionsCount();

    /// <summary>
    /// This and SendWorkSpaceCreated report the outcome as a bool. The SendEmail overloads return
    /// nothing.
    /// </summary>
    bool SendDeleteScheduled(string recipientemail, string WorkSpaceId, string deleteDate);

    void SendEmail(MailMessage message);

    void SendEmail(string recipientemail, string username, string regcode, string password, string directorycode);

    bool SendWorkSpaceCreated(string recipientemail, string username, string regcode, string workspaceId);

    /// <summary>
    /// Generic over any element type, but it takes a List, not any enumerable.
    /// </summary>
    DataTable ToDataTable<T>(List<T> items);

    void UpdateEmail(string userName, string email, string givenName, string surname);

    void WriteToFile(string Message);
}
