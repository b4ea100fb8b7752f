/*
 * Configures and starts the web portal. One provider flag picks SQL Server or PostgreSQL for EF
 * Core, Identity, the data-protection keys and Hangfire alike, and most of the service container
 * is filled by scanning the Services assembly. After Build, the PostgreSQL schema is created if it
 * is absent, the Hangfire job filter is installed, seed data is written and the recurring jobs are
 * rescheduled, all before app.Run accepts requests. The middleware pipeline is then assembled in
 * the order that authentication and authorization need.
 */
using Amazon;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Razor.Hosting;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Services.Api;
using Services.BatchChannelWorker;
using Services.LoadGuard;
using WSM.Configuration;
using WSM.Filters;
using WSM.Helpers;
using WSM.Hubs;
using WSM.Middleware;

// The views compiled ahead of time in AspNetCoreGeneratedDocument, at the paths MVC looks for them.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Users_ViewUser), "mvc.1.0.view", "/Views/Users/ViewUser.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Search_Index), "mvc.1.0.view", "/Views/Search/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Report_WorkspaceProvisioning), "mvc.1.0.view", "/Views/Report/WorkspaceProvisioning.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Report_WorkspaceQuotas), "mvc.1.0.view", "/Views/Report/WorkspaceQuotas.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_DatabaseHealth__Diagnostics), "mvc.1.0.view", "/Views/DatabaseHealth/_Diagnostics.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_DatabaseHealth__IndexMaintenance), "mvc.1.0.view", "/Views/DatabaseHealth/_IndexMaintenance.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_WorkSpacesApplications__SessionCosting), "mvc.1.0.view", "/Views/WorkSpacesApplications/_SessionCosting.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_WorkSpacesApplications__SessionCrashes), "mvc.1.0.view", "/Views/WorkSpacesApplications/_SessionCrashes.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_WorkSpacesApplications__SessionStats), "mvc.1.0.view", "/Views/WorkSpacesApplications/_SessionStats.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Resource_EmailTemplates), "mvc.1.0.view", "/Views/Resource/EmailTemplates.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Resource_GetDirectoryCards), "mvc.1.0.view", "/Views/Resource/GetDirectoryCards.cshtml")]

// The database is chosen by "DatabaseProvider": SqlServer (the default, with its migrations) or
// PostgreSql (the schema is created from the model at start).
var builder = WebApplication.CreateBuilder(args);

// A missing section yields default settings rather than null, so the singleton and the connection
// calls below always have an object.
var databaseSettings = builder.Configuration.GetSection("DatabaseSettings").Get<DatabaseSettings>() ?? new DatabaseSettings();
// Any other value, or none, means SQL Server; the match ignores case, so postgresql also counts.
var usePostgreSql = string.Equals(builder.Configuration["DatabaseProvider"], "PostgreSql", StringComparison.OrdinalIgnoreCase);
if (usePostgreSql)
{
    // The code writes local DateTime values; this keeps them writable to timestamp columns.
    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
}

// The code was written for AWS response lists that are never null.
AWSConfigs.InitializeCollections = true;
AppInfo.LicensingUrl = builder.Configuration["AppInfo:LicensingUrl"];

// Shared by the context factory and the scoped context, so both use the same provider and spatial
// support.
void UseDatabase(DbContextOptionsBuilder options)
{
    if (usePostgreSql)
        options.UseNpgsql(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
    else
        options.UseSqlServer(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
}

builder.Services.AddSingleton(databaseSettings);
builder.Services.AddDbContextFactory<WsmContext>(UseDatabase);
// The options get a singleton lifetime to agree with AddDbContextFactory, so the singleton factory
// never depends on scoped options.
builder.Services.AddDbContext<WsmContext>(UseDatabase, ServiceLifetime.Scoped, ServiceLifetime.Singleton);

builder.Services.AddIdentity<WsmUser, WsmRole>()
    .AddEntityFrameworkStores<WsmContext>()
    .AddDefaultTokenProviders()
    .AddClaimsPrincipalFactory<AdditionalUserClaimsPrincipalFactory>();
builder.Services.ConfigureApplicationCookie(options =>
{
    options.LoginPath = "/Identity/Account/Login";
    options.LogoutPath = "/Identity/Account/Logout";
    options.AccessDeniedPath = "/Identity/Account/AccessDenied";
});
// The keys live in the database, so every instance using that database can read the cookies the
// others protected.
builder.Services.AddDataProtection().PersistKeysToDbContext<WsmContext>();
// The provider is a singleton and the handler is scoped, so the handler may depend on scoped
// services.
builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider, PermissionPolicyProvider>();
builder.Services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

builder.Services.AddControllersWithViews();
builder.Services.AddRazorPages();
builder.Services.AddLocalization();
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSignalR();

// Every Services class that implements one of Services' interfaces, or is named as a service, is
// registered under each of its own interfaces and as itself; the queues, their workers and the
// hosted services are singletons, so each queue has one reader.
var servicesAssembly = typeof(LanguageService).Assembly;
// A class is kept if it is public, top-level, concrete and non-generic, lies outside Services.Api,
// is not a hosted service, and has a constructor whose parameters are all reference types other
// than string (a parameterless one qualifies). A class that needs an int or a string argument is
// skipped, because the container could not supply it.
foreach (var type in servicesAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
             && !t.IsNested && t.IsPublic && !typeof(IHostedService).IsAssignableFrom(t)
             && !(t.Namespace ?? "").StartsWith("Services.Api")
             && t.GetConstructors().Any(c => c.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string)))))
{
    // Only non-generic interfaces declared in the Services assembly count; framework interfaces
    // such as IDisposable are ignored.
    var contracts = type.GetInterfaces().Where(i => i.Assembly == servicesAssembly && !i.IsGenericType).ToList();
    // Example: an XService with no interfaces is kept by its name; a Foo that implements IFoo is
    // registered as Foo and as IFoo; a class with neither is skipped. Each AddScoped(contract,
    // type) builds its own instance, so Foo and IFoo resolved in one scope are two objects.
    if (contracts.Count == 0 && !type.Name.EndsWith("Service") && type != typeof(CursorCodec))
        continue;
    builder.Services.AddScoped(type);
    foreach (var contract in contracts)
    {
        builder.Services.AddScoped(contract, type);
    }
}
// These AWS clients take their credentials and region from the SDK's default chain.
builder.Services.AddSingleton<Amazon.RDS.IAmazonRDS>(_ => new Amazon.RDS.AmazonRDSClient());
builder.Services.AddSingleton<Amazon.CloudWatch.IAmazonCloudWatch>(_ => new Amazon.CloudWatch.AmazonCloudWatchClient());
builder.Services.AddSingleton<Amazon.SimpleSystemsManagement.IAmazonSimpleSystemsManagement>(_ => new Amazon.SimpleSystemsManagement.AmazonSimpleSystemsManagementClient());
builder.Services.AddSingleton<Services.Validators.WorkspaceIdProtection>();
builder.Services.AddSingleton<Wsm.ComputeRecommendations.IComputeRecommendationPolicy, Wsm.ComputeRecommendations.ComputeRecommendationPolicy>();
builder.Services.AddScoped<Models.Setup.PortalSetupService>();
builder.Services.AddSingleton(builder.Configuration.GetSection("IntentKeywords").Get<Models.IntentEngine.IntentKeywordConfig>() ?? new Models.IntentEngine.IntentKeywordConfig());

// The workspace advisor's rules and spike windows (Models).
builder.Services.AddSingleton<Models.WorkspaceAdvisor.IMetricSpikeWindowService, Models.WorkspaceAdvisor.MetricSpikeWindowService>();
foreach (var rule in typeof(Models.WorkspaceAdvisor.IWorkSpaceAdvisorRule).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(Models.WorkspaceAdvisor.IWorkSpaceAdvisorRule).IsAssignableFrom(t)))
{
    builder.Services.AddSingleton(typeof(Models.WorkspaceAdvisor.IWorkSpaceAdvisorRule), rule);
}

// Open generic: each closed BatchingChannelQueue<T> is one instance for the whole process.
builder.Services.AddSingleton(typeof(BatchingChannelQueue<>));
// The scoped scan above left these Services.Api types out, so this singleton registration is their
// only one.
foreach (var type in servicesAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && (t.Namespace ?? "").StartsWith("Services.Api")
             && (t.Name.EndsWith("UpdateQueue") || t.Name.EndsWith("PostProcessingQueue"))))
{
    builder.Services.AddSingleton(type);
}
foreach (var type in servicesAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IHostedService).IsAssignableFrom(t)))
{
    // The class itself is the singleton and IHostedService is forwarded to it, so the host starts
    // the same object that other services receive.
    builder.Services.AddSingleton(type);
    builder.Services.AddSingleton(typeof(IHostedService), sp => sp.GetRequiredService(type));
    if (typeof(IQueueMonitor).IsAssignableFrom(type))
        builder.Services.AddSingleton(typeof(IQueueMonitor), sp => sp.GetRequiredService(type));
    // Each further Services interface resolves to that same instance; IQueueMonitor is excluded
    // here because it was added just above.
    foreach (var contract in type.GetInterfaces().Where(i => i.Assembly == servicesAssembly && i != typeof(IQueueMonitor)))
        builder.Services.AddSingleton(contract, sp => sp.GetRequiredService(type));
}
// A constructor parameter of type Lazy<T> receives a LazyService<T>, which resolves T only when
// Value is first read.
builder.Services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));

// The web program's own helpers, hub registry, filter and e-mail sender.
builder.Services.AddScoped<ConfigurationCheckFilter>();
builder.Services.AddScoped<WorkspaceDetailsViewModelService>();
builder.Services.AddScoped<MigrationRunner>();
builder.Services.AddSingleton<ProcessCommandRegistry>();
builder.Services.AddTransient<Microsoft.AspNetCore.Identity.UI.Services.IEmailSender, WsmEmailService>();

// Background jobs keep their state in the program's own database.
builder.Services.AddHangfire(configuration =>
{
    configuration.UseSimpleAssemblyNameTypeSerializer().UseRecommendedSerializerSettings();
    if (usePostgreSql)
        configuration.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(databaseSettings.ConnectionString));
    else
        configuration.UseSqlServerStorage(databaseSettings.ConnectionString);
});
// One server reads every queue the code uses: the AWS jobs' "aws-api" and Hangfire's "default".
builder.Services.AddHangfireServer(options => options.Queues = new[] { "aws-api", "default" });

var app = builder.Build();

if (usePostgreSql)
{
    // Uses the factory because no request scope exists yet; the context is disposed as soon as the
    // check is done.
    await using var db = await app.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
    // EnsureCreatedAsync builds the schema from the model only when the database has none, and it
    // does not change an existing schema.
    await db.Database.EnsureCreatedAsync();
}

// Added before app.Run starts the Hangfire server, so every job that server runs passes through
// the filter. The filter takes the scope factory rather than scoped services because it lives for
// the whole process.
GlobalJobFilters.Filters.Add(new LoadGuardServerFilter(app.Services.GetRequiredService<IServiceScopeFactory>()));

// The scope supplies the scoped UserManager and RoleManager. All of this finishes before app.Run,
// so no request meets an unseeded database.
using (var scope = app.Services.CreateScope())
{
    await WSM.Data.ContextSeed.SeedRolesAsync(scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>(), scope.ServiceProvider.GetRequiredService<RoleManager<WsmRole>>());
    await WSM.Data.ContextSeed.SeedSuperAdminAsync(scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>(), scope.ServiceProvider.GetRequiredService<RoleManager<WsmRole>>());
    var contextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<WsmContext>>();
    await WSM.Data.ContextSeed.SeedTenant(contextFactory);
    await WSM.Data.ContextSeed.SeedBundleFilters(contextFactory);
    await WSM.Data.ContextSeed.SeedEmailTemplates(contextFactory);
    await WSM.Data.ContextSeed.SeedRegions(contextFactory);
    // The recurring jobs follow the stored configuration once the portal has been set up.
    var configuration = await scope.ServiceProvider.GetRequiredService<IConfigurationService>().GetConfiguration();
    // When it is null nothing is rescheduled; otherwise the stored DisableScheduler value is
    // passed on.
    if (configuration != null)
        await scope.ServiceProvider.GetRequiredService<ITaskService>().UpdateHangFireScheduling(configuration.DisableScheduler);
}

// wwwroot is served ahead of routing and authentication, so static files need no sign-in.
app.UseStaticFiles();
// The pages' libraries, restored from the npm registry by the build (package.json), under /lib.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules")), RequestPath = "/lib" });
app.UseRouting();
app.UseRequestLocalization();
// Authentication must come first, because authorization needs the user it sets.
app.UseAuthentication();
app.UseAuthorization();
// Placed after authorization, so it sees the signed-in user, and requests that authorization
// rejects never reach it.
app.UseMiddleware<ConfigurationCheckMiddleware>();
app.MapHub<LiveStats>("/liveStats");
app.MapRazorPages();
// {area:exists} matches only the names of existing areas, so every other URL falls through to the
// default route.
app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();

/// <summary>
/// Resolves a Lazy&lt;T&gt; constructor argument from the container on first use.
/// </summary>
internal sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(provider.GetRequiredService<T>);

public partial class Program;
