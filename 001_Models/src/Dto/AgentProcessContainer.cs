/*
 * Groups AgentProcess entries with the user, instance, compute type and creation time they share.
 */
using System;
using System.Collections.Generic;

namespace Models.Dto;

public class AgentProcessContainer
{
    public string ComputeTypeName { get; set; }

    public string Username { get; set; }

    public DateTime CreatedDate { get; set; }

    public List<AgentProcess> Processes { get; set; }

    public string InstanceId { get; set;  }
}
