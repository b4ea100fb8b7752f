using Amazon.AppStream.Model;
using System.Collections.Generic;

namespace Models.Dto;

public class AppStreamFleetStackCollection
{
    /// <summary>
    /// FleetStacks is null until assigned.
    /// </summary>
    public List<AppStreamFleetStack> FleetStacks { get; set; }
}

/// <summary>
/// Model for linking FleetStack to a Customer.
/// </summary>
public class AppStreamFleetStack
{
    /// <summary>
    /// Fleet and Stack are the AppStream model types from the AWS SDK.
    /// </summary>
    public global::Amazon.AppStream.Model.Fleet Fleet { get; set; }
    public Stack Stack { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }
}
