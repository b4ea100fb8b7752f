/*
 * Lists the directory workspaces an admin may see by running the DirectoryWorkspaces query through
 * DirectoryWorkspaceRoleFilter for that admin's name. One overload creates and disposes its own
 * context, while the other uses the caller's.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Models;
using Services.Facades;
using Microsoft.EntityFrameworkCore;
using Models.Context;

namespace Services.AmazonWsm;

public class AmazonWorkspaceAuthorisationService : IAmazonWorkspaceAuthorisationService
{

    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public AmazonWorkspaceAuthorisationService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }


    public async Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(string adminName)
    {
        // The context is disposed once the list has been read, so the returned entities are no
        // longer tracked by a live context.
        using (var db = await _contextFactory.CreateDbContextAsync())
            return await WorkSpacesForAdmin(db, adminName);
    }

    public async Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(WsmContext db, string adminName)
    {
        var query = db.DirectoryWorkspaces.AsQueryable();
        DirectoryWorkspaceRoleFilter directoryWorkspaceRoleFilter = new DirectoryWorkspaceRoleFilter(db);
        // The filter is built onto the query before ToListAsync, so the query runs only once, with
        // the filter applied.
        query = directoryWorkspaceRoleFilter.FilterQuery(query, adminName);

        return await query.ToListAsync();
    }
}
