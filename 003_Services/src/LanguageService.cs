/*
 * Looks up localized strings from the SharedResource resources in the assembly that defines
 * SharedResource. It also reports the name of the current thread's culture.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Localization;
using Models.Resources;

namespace Services;

public class LanguageService
{
    private readonly IStringLocalizer _localizer;

    public LanguageService(IStringLocalizerFactory factory)
    {
        var type = typeof(SharedResource);
        // Only the simple assembly name goes to the factory, not the full display name.
        var assemblyName = new System.Reflection.AssemblyName(type.GetTypeInfo().Assembly.FullName);
        _localizer = factory.Create("SharedResource", assemblyName.Name);
    }

    public LocalizedString GetKey(string key)
    {
        return _localizer[key];
    }
        
    public string GetCurrentLocalization()
    {
        return CultureInfo.CurrentCulture.Name;
    }
}
