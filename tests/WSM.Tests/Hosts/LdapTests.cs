using System.Net;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services;
using Services.ActiveDirectory;
using WSM.Tests.Database;

namespace WSM.Tests.Hosts;

/// <summary>
/// The directory jobs that go over LDAP (System.DirectoryServices.Protocols), through the program's
/// services on PostgreSQL, against the Active Directory stand-in that stubs/ldap/host.sh starts
/// (slapd, domain "localhost"). The service account is given as its DN: on Linux the Negotiate
/// binds go out as simple binds, which need one. Passwords are stored the way the services read them.
/// </summary>
public class LdapTests
{
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/test.sh.");
    private static readonly string Server = Env("WSM_LDAP_SERVER"), Base = Env("WSM_LDAP_BASE"), BindDn = Env("WSM_LDAP_BIND_DN"), Password = Env("WSM_LDAP_PASSWORD");

    /// <summary>A database whose portal configuration points at the directory server given, with the
    /// service account as the forest account.</summary>
    private static async Task<PostgresFactory> Database(string name, string server = null)
    {
        var factory = new PostgresFactory("wsm_test_ldap_" + name);
        await using var db = factory.CreateDbContext();
        await db.Database.EnsureDeletedAsync();
        await db.Database.EnsureCreatedAsync();
        db.PortalConfiguration.Add(new PortalConfiguration
        {
            Id = Guid.NewGuid(), ADUser = BindDn, ADPwd = "x", FQDN = Server, NetBiosName = "LOCALHOST", Region = "eu-west-2", PreferredDomain = server ?? Server,
            DefaultUserOU = "OU=Users," + Base, ForestGroupOu = "OU=Groups," + Base, ForestAccount = BindDn,
            ForestPasswordDecrypted = Password
        });
        await db.SaveChangesAsync();
        return factory;
    }

    [Fact]
    public async Task GroupFoundByNameGivesItsMailedMembersTheMappedRole()
    {
        var factory = await Database("groups");
        var roles = new UserRoleService(factory);
        var guid = await roles.GetGroupObjectGuid("WSM Admins");
        Assert.Equal(Guid.Parse("8eae494a-1ca0-4f1a-bd7a-664e69ea458c"), guid);

        var role = new WsmRole("Directory Admins");
        var ann = new WsmUser { UserName = "ann", Email = "Ann.Lee@corp.example" };
        await using (var db = factory.CreateDbContext())
        {
            db.Roles.Add(role);
            db.Users.AddRange(ann, new WsmUser { UserName = "bob", Email = "bob.kent@corp.example" });
            await db.SaveChangesAsync();
        }
        var group = await roles.AddAdGroup(new ActiveDirectoryGroup { GroupName = "Old name", ObjectGuid = guid.Value });
        await roles.AddRoleMapping(new ActiveDirectoryGroupRoleMapping { ActiveDirectoryGroupId = group.Id, WsmRoleId = role.Id });

        await roles.SyncUserAdGroups();

        // Ann is a member; Bob is one only through the nested group "WSM Users", which is not expanded.
        await using var check = factory.CreateDbContext();
        Assert.Equal(new[] { ann.Id }, await check.UserRoles.Where(x => x.RoleId == role.Id).Select(x => x.UserId).ToListAsync());
        Assert.Equal("WSM Admins", (await check.AdGroups.SingleAsync()).GroupName);

        // Ann's role is now recorded through "WSM Users", which she is not in, and that group maps it too:
        // WSM Admins still holds her, so she keeps the role and its record moves there.
        var users = await roles.AddAdGroup(new ActiveDirectoryGroup { GroupName = "WSM Users", ObjectGuid = (await roles.GetGroupObjectGuid("WSM Users")).Value });
        await roles.AddRoleMapping(new ActiveDirectoryGroupRoleMapping { ActiveDirectoryGroupId = users.Id, WsmRoleId = role.Id });
        (await check.AdAssignRoles.SingleAsync()).ActiveDirectoryGroupId = users.Id;
        await check.SaveChangesAsync();

        await roles.SyncUserAdGroups();

        await using var after = factory.CreateDbContext();
        Assert.Contains(ann.Id, await after.UserRoles.Where(x => x.RoleId == role.Id).Select(x => x.UserId).ToListAsync());
        Assert.Equal(group.Id, (await after.AdAssignRoles.SingleAsync(x => x.UserId == ann.Id)).ActiveDirectoryGroupId);
    }

    [Fact]
    public void DirectorySyncReadsThePeopleWithMail()
    {
        // As SyncService builds it from a directory account.
        var users = new ActiveDirectorySyncService(Server, Base, null, new NetworkCredential(BindDn, Password)).SyncDirectory();

        Assert.Equal(new[] { "annlee", "bobkent", "helpdesk" }, users.Select(x => x.UserName).Order());
        Assert.Equal("", users.Single(x => x.UserName == "helpdesk").FirstName);
        var ann = users.Single(x => x.UserName == "annlee");
        Assert.Equal(("e6832631-e6a1-4bf0-b4f9-fd5be3de3550", "Ann", "Lee", "ann.lee@corp.example"), (ann.Guid, ann.FirstName, ann.LastName, ann.Email));
    }

    [Fact]
    public async Task ForestDomainsAreListed()
    {
        var factory = await Database("trust");
        Assert.Equal(new[] { "localhost" }, await new ActiveDirectoryService(factory, null, new LoggingService(factory)).OneWayTrustAsync());
    }

    [Fact]
    public async Task StatusCheckAcceptsTheServiceAccountAndRefusesAWrongPassword()
    {
        var factory = await Database("status");
        await using (var db = factory.CreateDbContext())
        {
            foreach (var (id, password) in new[] { ("d-good", Password), ("d-bad", "Wrong-Passw0rd!") })
                db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = id, Domain = Server, Account = BindDn, NetBios = "LOCALHOST", PasswordDecrypted = password });
            await db.SaveChangesAsync();
        }
        var status = new StatusService(null, factory, new LoggingService(factory));

        Assert.True((await status.DirectoryRegionCheck("111122223333", "eu-west-2", "d-good", "localhost")).ValidAd);
        var refused = await status.DirectoryRegionCheck("111122223333", "eu-west-2", "d-bad", "localhost");
        Assert.Equal((false, "Invalid Active Directory configuration"), (refused.ValidAd, refused.Error));
    }

    [Fact]
    public async Task SignInAgainstAnUnreachableDirectoryFailsAndIsLogged()
    {
        // Nothing answers LDAP on 127.0.0.2: the stand-in listens on 127.0.0.1 only.
        var factory = await Database("signin", "127.0.0.2");

        Assert.Null(await new AdAuthService(factory, new LoggingService(factory)).AuthenticateAsync("annlee", "Ann-Passw0rd!"));
        await using var db = factory.CreateDbContext();
        Assert.Contains("against 127.0.0.2 failed: The LDAP server is unavailable", (await db.WsmLogs.SingleAsync()).Message);
    }
}
