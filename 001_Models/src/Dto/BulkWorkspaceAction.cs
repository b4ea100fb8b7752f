/*
 * Immutable wrapper for a policy string; the constructor rejects null with ArgumentNullException.
 */
using System;

namespace Models.Dto;

public sealed class BulkWorkspaceAction
{
    public string Policy { get; }

    public BulkWorkspaceAction(string policy)
    {
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }
}
