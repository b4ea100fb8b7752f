// AWS stand-in for AppStream: the fleets, stacks, fleet–stack associations, images and streaming sessions a region holds, and how each call reads or changes them.
using Amazon.AppStream;
using Amazon.AppStream.Model;

namespace AwsStandIn
{
    public class FleetStackAssociation
    {
        public string FleetName { get; set; }
        public string StackName { get; set; }
    }

    public partial class RegionState
    {
        public List<Fleet> AppStreamFleets { get; set; } = new();
        public List<Stack> AppStreamStacks { get; set; } = new();
        public List<FleetStackAssociation> AppStreamAssociations { get; set; } = new();
        public List<Image> AppStreamImages { get; set; } = new();
        public List<Session> AppStreamSessions { get; set; } = new();
    }
}

namespace Amazon.AppStream
{
    using AwsStandIn;

    /// <summary>
    /// AppStream rules: unknown fleet, stack or image names give ResourceNotFoundException; a
    /// started fleet is STARTING then RUNNING with its desired capacity running, a stopped one
    /// STOPPING then STOPPED with its sessions ended (after AWS_STANDIN_TRANSITION_SECONDS).
    /// </summary>
    internal static class StandIn
    {
        private static Exception NotFound(string what, string name) =>
            StandInErrors.Make<ResourceNotFoundException>($"The {what} {name} does not exist.", "ResourceNotFoundException");

        private static Exception BadToken(string message) =>
            StandInErrors.Make<InvalidParameterCombinationException>(message, "InvalidParameterCombinationException");

        private static Fleet FindFleet(RegionState r, string name) =>
            r.AppStreamFleets.FirstOrDefault(f => f.Name == name) ?? throw NotFound("fleet", name);

        /// <summary>Keeps ComputeCapacityStatus in line with the fleet's state and its sessions.</summary>
        private static void Recount(RegionState r, Fleet fleet)
        {
            var status = fleet.ComputeCapacityStatus ??= new ComputeCapacityStatus { Desired = 0 };
            var desired = status.Desired ?? 0;
            var inUse = r.AppStreamSessions.Count(s => s.FleetName == fleet.Name && s.State != SessionState.EXPIRED);
            // Once the state is RUNNING, Running jumps straight to max(desired, in use): desired 3
            // with 1 live session gives Running 3, InUse 1, Available 2. In every other state it
            // drops to 0. The AppStream service instead brings instances up and down over time.
            var running = fleet.State == FleetState.RUNNING ? Math.Max(desired, inUse) : 0;
            status.Running = running;
            status.InUse = fleet.State == FleetState.RUNNING ? inUse : 0;
            status.Available = Math.Max(0, running - (status.InUse ?? 0));
        }

        public static DescribeFleetsResponse DescribeFleets(RegionState r, DescribeFleetsRequest q)
        {
            IEnumerable<Fleet> items = r.AppStreamFleets;
            if (q.Names != null && q.Names.Count > 0)
                items = q.Names.Select(n => FindFleet(r, n));
            var list = items.ToList();
            foreach (var f in list) Recount(r, f);
            var page = Paging.Page(list, q.NextToken, null, 100, out var next, BadToken);
            return new DescribeFleetsResponse { Fleets = StandInState.CloneAll(page), NextToken = next };
        }

        public static DescribeStacksResponse DescribeStacks(RegionState r, DescribeStacksRequest q)
        {
            IEnumerable<Stack> items = r.AppStreamStacks;
            if (q.Names != null && q.Names.Count > 0)
                items = q.Names.Select(n => r.AppStreamStacks.FirstOrDefault(s => s.Name == n) ?? throw NotFound("stack", n));
            var page = Paging.Page(items.ToList(), q.NextToken, null, 100, out var next, BadToken);
            return new DescribeStacksResponse { Stacks = StandInState.CloneAll(page), NextToken = next };
        }

        public static ListAssociatedStacksResponse ListAssociatedStacks(RegionState r, ListAssociatedStacksRequest q)
        {
            if (string.IsNullOrEmpty(q.FleetName)) throw StandInErrors.Make<InvalidParameterCombinationException>("FleetName is required.", "ValidationException");
            var names = r.AppStreamAssociations.Where(a => a.FleetName == q.FleetName).Select(a => a.StackName).Distinct().ToList();
            var page = Paging.Page(names, q.NextToken, null, 100, out var next, BadToken);
            return new ListAssociatedStacksResponse { Names = page, NextToken = next };
        }

        public static DescribeSessionsResponse DescribeSessions(RegionState r, DescribeSessionsRequest q)
        {
            if (string.IsNullOrEmpty(q.StackName) || string.IsNullOrEmpty(q.FleetName))
                throw StandInErrors.Make<InvalidParameterCombinationException>("StackName and FleetName are required.", "ValidationException");
            if (q.Limit is < 1 or > 50)
                throw StandInErrors.Make<InvalidParameterCombinationException>("Limit must be between 1 and 50.", "ValidationException");
            FindFleet(r, q.FleetName);
            if (r.AppStreamStacks.All(s => s.Name != q.StackName)) throw NotFound("stack", q.StackName);
            IEnumerable<Session> items = r.AppStreamSessions.Where(s => s.FleetName == q.FleetName && s.StackName == q.StackName && s.State != SessionState.EXPIRED);
            if (!string.IsNullOrEmpty(q.UserId)) items = items.Where(s => s.UserId == q.UserId);
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, 50, out var next, BadToken);
            return new DescribeSessionsResponse { Sessions = StandInState.CloneAll(page), NextToken = next };
        }

        public static ExpireSessionResponse ExpireSession(RegionState r, ExpireSessionRequest q)
        {
            if (string.IsNullOrEmpty(q.SessionId)) throw StandInErrors.Make<InvalidParameterCombinationException>("SessionId is required.", "ValidationException");
            var session = r.AppStreamSessions.FirstOrDefault(s => s.Id == q.SessionId);
            if (session != null)
            {
                r.AppStreamSessions.Remove(session);
                var fleet = r.AppStreamFleets.FirstOrDefault(f => f.Name == session.FleetName);
                if (fleet != null) Recount(r, fleet);
            }
            return new ExpireSessionResponse();
        }

        public static StartFleetResponse StartFleet(RegionState r, StartFleetRequest q)
        {
            var fleet = FindFleet(r, q.Name);
            if (fleet.State == FleetState.STOPPING)
                throw StandInErrors.Make<ConcurrentModificationException>($"The fleet {fleet.Name} is stopping.", "ConcurrentModificationException");
            if (fleet.State == FleetState.STOPPED || fleet.State == null)
            {
                fleet.State = FleetState.STARTING;
                r.Later("fleet:" + fleet.Name, () => { fleet.State = FleetState.RUNNING; Recount(r, fleet); });
            }
            return new StartFleetResponse();
        }

        public static StopFleetResponse StopFleet(RegionState r, StopFleetRequest q)
        {
            var fleet = FindFleet(r, q.Name);
            if (fleet.State == FleetState.STARTING)
                throw StandInErrors.Make<ConcurrentModificationException>($"The fleet {fleet.Name} is starting.", "ConcurrentModificationException");
            if (fleet.State == FleetState.RUNNING)
            {
                fleet.State = FleetState.STOPPING;
                r.Later("fleet:" + fleet.Name, () =>
                {
                    fleet.State = FleetState.STOPPED;
                    r.AppStreamSessions.RemoveAll(s => s.FleetName == fleet.Name);
                    Recount(r, fleet);
                });
            }
            return new StopFleetResponse();
        }

        public static UpdateFleetResponse UpdateFleet(RegionState r, UpdateFleetRequest q)
        {
            var fleet = FindFleet(r, q.Name);
            var stopped = fleet.State == FleetState.STOPPED;
            if (!stopped && !string.IsNullOrEmpty(q.InstanceType) && q.InstanceType != fleet.InstanceType)
                throw StandInErrors.Make<InvalidParameterCombinationException>("The instance type can be changed only while the fleet is stopped.", "InvalidParameterCombinationException");
            if (!string.IsNullOrEmpty(q.ImageArn) || !string.IsNullOrEmpty(q.ImageName))
            {
                var image = r.AppStreamImages.FirstOrDefault(i => !string.IsNullOrEmpty(q.ImageArn) ? i.Arn == q.ImageArn : i.Name == q.ImageName)
                            ?? throw NotFound("image", q.ImageArn ?? q.ImageName);
                fleet.ImageArn = image.Arn;
                fleet.ImageName = image.Name;
                fleet.Platform ??= image.Platform;
            }
            if (q.DisplayName != null) fleet.DisplayName = q.DisplayName;
            if (q.Description != null) fleet.Description = q.Description;
            if (q.DisconnectTimeoutInSeconds.HasValue) fleet.DisconnectTimeoutInSeconds = q.DisconnectTimeoutInSeconds;
            if (q.IdleDisconnectTimeoutInSeconds.HasValue) fleet.IdleDisconnectTimeoutInSeconds = q.IdleDisconnectTimeoutInSeconds;
            if (q.MaxUserDurationInSeconds.HasValue) fleet.MaxUserDurationInSeconds = q.MaxUserDurationInSeconds;
            if (!string.IsNullOrEmpty(q.InstanceType)) fleet.InstanceType = q.InstanceType;
            if (q.IamRoleArn != null) fleet.IamRoleArn = q.IamRoleArn;
            if (q.DomainJoinInfo != null) fleet.DomainJoinInfo = StandInState.Clone(q.DomainJoinInfo);
            if (q.VpcConfig != null) fleet.VpcConfig = StandInState.Clone(q.VpcConfig);
            if (q.EnableDefaultInternetAccess.HasValue) fleet.EnableDefaultInternetAccess = q.EnableDefaultInternetAccess;
            if (q.ComputeCapacity?.DesiredInstances is { } desired)
            {
                if (desired < 0) throw StandInErrors.Make<InvalidParameterCombinationException>("DesiredInstances must not be negative.", "InvalidParameterCombinationException");
                (fleet.ComputeCapacityStatus ??= new ComputeCapacityStatus()).Desired = desired;
            }
            Recount(r, fleet);
            return new UpdateFleetResponse { Fleet = StandInState.Clone(fleet) };
        }

        public static DescribeImagesResponse DescribeImages(RegionState r, DescribeImagesRequest q)
        {
            if (q.MaxResults is < 0 or > 25)
                throw StandInErrors.Make<InvalidParameterCombinationException>("MaxResults must be between 0 and 25.", "ValidationException");
            IEnumerable<Image> items = r.AppStreamImages;
            if (q.Names != null && q.Names.Count > 0)
                items = q.Names.Select(n => r.AppStreamImages.FirstOrDefault(i => i.Name == n) ?? throw NotFound("image", n));
            if (q.Arns != null && q.Arns.Count > 0)
                items = items.Where(i => q.Arns.Contains(i.Arn));
            if (q.Type != null) items = items.Where(i => (i.Visibility ?? VisibilityType.PRIVATE) == q.Type);
            var page = Paging.Page(items.ToList(), q.NextToken, q.MaxResults is > 0 ? q.MaxResults : null, 25, out var next, BadToken);
            return new DescribeImagesResponse { Images = StandInState.CloneAll(page), NextToken = next };
        }
    }
}
