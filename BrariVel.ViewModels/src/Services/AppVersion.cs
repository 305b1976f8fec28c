using System.Reflection;

namespace BrariVel.Services;

public static class AppVersion
{
    /// <summary>The informational version of the running app, e.g. "1.4.2+abc".</summary>
    public static string Number { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
}
