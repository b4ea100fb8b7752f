/*
 * Creates a scope from the given container and builds an HTTP context whose user carries the given
 * name and roles. It fills in route data and an action descriptor for the controller, then creates
 * the controller from the scope and runs the caller's action on it. The returned result is
 * executed into an in-memory response body, which is read back and returned as text, whether that
 * is HTML, JSON or file content.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace WSM.Tests.Web;

/// <summary>
/// Runs a controller action inside the program's own container and renders the view it returns,
/// as MVC would for a signed-in user; pages behind the licence check are reached this way.
/// </summary>
public static class ViewRendering
{
    public static async Task<string> RenderAsync<TController>(IServiceProvider services, string actionName, Func<TController, Task<IActionResult>> action,
        string userName = "tester@portal.example", params string[] roles) where TController : Controller
    {
        // Scoped services used by the controller and by the result live only for this one render
        // and are disposed when it returns.
        using var scope = services.CreateScope();
        var claims = new List<Claim> { new(ClaimTypes.Name, userName) };
        claims.AddRange(roles.Select(r => new Claim(ClaimTypes.Role, r)));
        // A non-empty authentication type makes the identity count as authenticated.
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")),
        };
        // The default response body discards writes, so a readable stream is needed to get the
        // output back.
        http.Response.Body = new MemoryStream();
        http.SetEndpoint(new Endpoint(_ => Task.CompletedTask, EndpointMetadataCollection.Empty, "test"));
        // Cuts the suffix, so WorkspacesController becomes Workspaces; a type name shorter than
        // the suffix throws.
        var name = typeof(TController).Name[..^"Controller".Length];
        var route = new RouteData();
        route.Values["controller"] = name;
        route.Values["action"] = actionName;
        var descriptor = new ControllerActionDescriptor { ControllerName = name, ActionName = actionName, ControllerTypeInfo = typeof(TController).GetTypeInfo() };
        var actionContext = new ActionContext(http, route, descriptor);
        var controller = ActivatorUtilities.CreateInstance<TController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext(actionContext);
        controller.Url = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Mvc.Routing.IUrlHelperFactory>().GetUrlHelper(controller.ControllerContext);
        controller.TempData = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionaryFactory>().GetTempData(http);

        var result = await action(controller);
        // Rewinding is needed because writing leaves the stream positioned at its end.
        await result.ExecuteResultAsync(actionContext);
        http.Response.Body.Position = 0;
        return await new StreamReader(http.Response.Body).ReadToEndAsync();
    }
}
