using System.Runtime.CompilerServices;

namespace GaldaRen.Tests;

internal static class TestSetup
{
    /// <summary>Points the settings folder (ApplicationData) at a fresh temporary folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void RedirectSettings()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galdaren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
