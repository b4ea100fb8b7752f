using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace WSM.Tests.Web;

public class StartupTests : IClassFixture<WsmFactory>
{
    private readonly WsmFactory _factory;

    public StartupTests(WsmFactory factory) => _factory = factory;

    [Fact]
    public void EveryControllerAndHubIsConstructedFromTheProgramsContainer()
    {
        using var scope = _factory.Services.CreateScope();
        var failures = new List<string>();
        foreach (var type in typeof(Program).Assembly.GetTypes().Where(t => !t.IsAbstract
                     && (typeof(ControllerBase).IsAssignableFrom(t) || typeof(Microsoft.AspNetCore.SignalR.Hub).IsAssignableFrom(t))))
        {
            try
            {
                ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            }
            catch (Exception e)
            {
                failures.Add($"{type.Name}: {(e is TargetInvocationException t ? t.InnerException : e)?.Message}");
            }
        }

        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }
}
