// AWS stand-in for Directory Service: the directories a region holds and CreateAlias on them.
using System.Text.RegularExpressions;
using Amazon.DirectoryService.Model;

namespace AwsStandIn
{
    public partial class RegionState
    {
        public List<DirectoryDescription> Directories { get; set; } = new();
    }
}

namespace Amazon.DirectoryService
{
    using AwsStandIn;

    public partial interface IAmazonDirectoryService
    {
        Task<CreateAliasResponse> CreateAliasAsync(CreateAliasRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonDirectoryServiceClient
    {
        public Task<CreateAliasResponse> CreateAliasAsync(CreateAliasRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateAlias(this, r, request), cancellationToken);
    }

    /// <summary>
    /// CreateAlias: the directory must exist (EntityDoesNotExistException); an alias is set once per
    /// directory and is unique across the stand-in (EntityAlreadyExistsException); it must be 1–62
    /// letters, digits or hyphens not starting with "d-". The access URL becomes alias.awsapps.com,
    /// and a WorkSpaces directory with the same id shows the new alias.
    /// </summary>
    internal static class StandIn
    {
        private static readonly Regex AliasPattern = new("^(?!D-|d-)([\\da-zA-Z]+)([-]*[\\da-zA-Z])*$");

        public static CreateAliasResponse CreateAlias(AmazonDirectoryServiceClient c, RegionState r, CreateAliasRequest q)
        {
            if (string.IsNullOrEmpty(q.Alias) || q.Alias.Length > 62 || !AliasPattern.IsMatch(q.Alias))
                throw StandInErrors.Make<InvalidParameterException>($"Invalid alias: {q.Alias}", "InvalidParameterException");
            var directory = r.Directories.FirstOrDefault(d => d.DirectoryId == q.DirectoryId)
                            ?? throw StandInErrors.Make<EntityDoesNotExistException>($"Directory {q.DirectoryId} does not exist.", "EntityDoesNotExistException");
            if (!string.IsNullOrEmpty(directory.Alias) && directory.Alias != directory.DirectoryId)
                throw StandInErrors.Make<EntityAlreadyExistsException>($"Directory {q.DirectoryId} already has the alias {directory.Alias}.", "EntityAlreadyExistsException");
            var taken = StandInState.State.Accounts.Values.SelectMany(a => a.Regions.Values).SelectMany(x => x.Directories)
                .Any(d => string.Equals(d.Alias, q.Alias, StringComparison.OrdinalIgnoreCase));
            if (taken)
                throw StandInErrors.Make<EntityAlreadyExistsException>($"The alias {q.Alias} is already in use.", "EntityAlreadyExistsException");
            directory.Alias = q.Alias;
            directory.AccessUrl = q.Alias + ".awsapps.com";
            foreach (var ws in r.WorkspaceDirectories.Where(d => d.DirectoryId == q.DirectoryId)) ws.Alias = q.Alias;
            return new CreateAliasResponse { DirectoryId = directory.DirectoryId, Alias = directory.Alias };
        }
    }
}
