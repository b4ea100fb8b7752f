using System.Linq;
using Amazon.EC2.Model;
using Models;

namespace Services.AmazonWsm.Facades;

/// <summary>
/// Mapper class for converting AWS EC2 instances to Ec2Instance entities
/// </summary>
public static class Ec2Mapper
{
    /// <summary>
    /// Converts an AWS Amazon.EC2.Model.Instance to an Ec2Instance entity
    /// </summary>
    /// <param name="awsInstance">The AWS EC2 instance</param>
    /// <param name="account">The account identifier</param>
    /// <param name="region">The AWS region</param>
    /// <returns>An Ec2Instance entity</returns>
    public static Ec2Instance? FromAwsInstance(Amazon.EC2.Model.Instance? awsInstance, string? account, string? region)
    {
        // Null maps to null. Tag keys match case-insensitively and the first match wins.
        // ComputerName comes only from its tag here, and tags with blank keys are not copied.
        if (awsInstance == null)
            return null;

        // Extract Name tag
        var nameTag = awsInstance.Tags?.FirstOrDefault(t => t.Key.Equals("Name", StringComparison.OrdinalIgnoreCase));

        // Extract ComputerName tag
        var computerNameTag = awsInstance.Tags?.FirstOrDefault(t => t.Key.Equals("ComputerName", StringComparison.OrdinalIgnoreCase));

        // Create the entity with all basic properties
        var entity = new Ec2Instance
        {
            InstanceId = awsInstance.InstanceId,
            ComputerName = computerNameTag?.Value,
            Name = nameTag?.Value,
            InstanceType = awsInstance.InstanceType?.Value,
            State = awsInstance.State?.Name?.Value,
            BootMode = awsInstance.BootMode?.Value,
            Platform = awsInstance.Platform?.Value,
            Architecture = awsInstance.Architecture?.Value,
            AvailabilityZone = awsInstance.Placement?.AvailabilityZone,
            PrivateIpAddress = awsInstance.PrivateIpAddress,
            PublicIpAddress = awsInstance.PublicIpAddress,
            KeyName = awsInstance.KeyName,
            LaunchTime = awsInstance.LaunchTime.Value,
            MonitoringState = awsInstance.Monitoring?.State?.Value,
            Account = account,
            Region = region,
            Ec2Tags = awsInstance.Tags?
                .Where(t => !string.IsNullOrWhiteSpace(t.Key))
                .Select(t => new Ec2InstanceTag
                {
                    Key = t.Key,
                    Value = t.Value
                })
                .ToList()
        };

        return entity;
    }

    /// <summary>
    /// Updates an existing Ec2Instance entity with data from an AWS instance
    /// </summary>
    /// <param name="entity">The existing entity to update</param>
    /// <param name="awsInstance">The AWS instance with new data</param>
    public static void UpdateFromAwsInstance(Ec2Instance? entity, Amazon.EC2.Model.Instance? awsInstance)
    {
        // If either argument is null, the entity is left untouched.
        if (entity == null || awsInstance == null)
            return;

        // Extract tags from AWS instance
        var awsTags = awsInstance.Tags ?? new List<Amazon.EC2.Model.Tag>();
        var nameTag = awsTags.FirstOrDefault(t => t.Key.Equals("Name", StringComparison.OrdinalIgnoreCase));
        var computerNameTag = awsTags.FirstOrDefault(t => t.Key.Equals("ComputerName", StringComparison.OrdinalIgnoreCase));

        // Update basic properties
        entity.InstanceType = awsInstance.InstanceType?.Value;

        // If no ComputerName tag, try to extract it from AWSEC2- Name tag
        if (!string.IsNullOrEmpty(computerNameTag?.Value))
        {
            entity.ComputerName = computerNameTag?.Value;
        } else if (!string.IsNullOrEmpty(nameTag?.Value) && nameTag.Value.StartsWith("AWSEC2-", StringComparison.OrdinalIgnoreCase))
        {
            var nameValue = nameTag.Value;
            var firstDash = nameValue.IndexOf('-');
            var secondDash = nameValue.IndexOf('-', firstDash + 1);
            // The prefix puts the first dash at index 6. "AWSEC2-ABC123-web" becomes
            // "AWSEC2-ABC123", while "AWSEC2-ABC123" with no second dash is kept whole.
            if (secondDash > 0)
            {
                entity.ComputerName = nameValue.Substring(0, secondDash);
            }
            else
            {
                entity.ComputerName = nameValue;
            }
        }

        // Reset these in-proc computed values on each sync to ensure they don't stay stale
        entity.RequiredComputerName = entity.RequiredComputerName;
        entity.Ec2InstanceTypeId = entity.Ec2InstanceTypeId;

        // With neither a ComputerName tag nor an AWSEC2- Name, ComputerName keeps its previous
        // value, whereas Name is cleared to null.
        entity.Name = nameTag?.Value;
        entity.State = awsInstance.State?.Name?.Value;
        entity.BootMode = awsInstance.BootMode?.Value;
        entity.Platform = awsInstance.Platform?.Value;
        entity.Architecture = awsInstance.Architecture?.Value;
        entity.AvailabilityZone = awsInstance.Placement?.AvailabilityZone;
        entity.PrivateIpAddress = awsInstance.PrivateIpAddress;
        entity.PublicIpAddress = awsInstance.PublicIpAddress;
        entity.KeyName = awsInstance.KeyName;
        // A missing launch time is stored as the default DateTime rather than keeping the old
        // value.
        entity.LaunchTime = awsInstance.LaunchTime ?? default;
        entity.MonitoringState = awsInstance.Monitoring?.State?.Value;

        // Update or add new tags - store all AWS tags verbatim without modification or filtering
        entity.Ec2Tags ??= new List<Ec2InstanceTag>();

        // Update existing tags and add new ones
        foreach (var awsTag in awsTags)
        {
            // Keys match case-insensitively, so a stored tag keeps its key casing and only its
            // value changes. Two AWS keys differing only in case land on the same stored tag, and
            // the later value wins. Tags with blank keys are copied here, unlike in
            // FromAwsInstance.
            var existingTag = entity.Ec2Tags.FirstOrDefault(t => t.Key.Equals(awsTag.Key, StringComparison.OrdinalIgnoreCase));
            if (existingTag == null)
            {
                // Add new tag verbatim
                entity.Ec2Tags.Add(new Ec2InstanceTag
                {
                    Key = awsTag.Key,
                    Value = awsTag.Value
                });
            }
            else if (existingTag.Value != awsTag.Value)
            {
                // Update existing tag verbatim
                existingTag.Value = awsTag.Value;
            }
        }

        // Remove tags that no longer exist in AWS - only remove if it doesn't exist in AWS at all
        var tagsToRemove = entity.Ec2Tags
            .Where(existingTag => !awsTags.Any(awsTag => awsTag.Key.Equals(existingTag.Key, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Removals are gathered into a list first so Ec2Tags is not modified while being
        // enumerated.
        foreach (var tag in tagsToRemove)
        {
            entity.Ec2Tags.Remove(tag);
        }
    }
}
