using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace GaldaRen.Tests;

internal static class TestSetup
{
    /// <summary>Free loopback ports for stubs/Backend: the web services, and the update manifest.</summary>
    internal static readonly (int Backend, int Update) Ports = FreePorts();

    /// <summary>Points the settings folder (ApplicationData) at a fresh temporary folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void RedirectSettings()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galdaren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Points ApiService, WebSocketService and UpdateService at stubs/Backend before their first use.</summary>
    [ModuleInitializer]
    internal static void PointAtBackend()
    {
        Environment.SetEnvironmentVariable("GALDAREN_API_URL", $"http://127.0.0.1:{Ports.Backend}");
        Environment.SetEnvironmentVariable("GALDAREN_WS_URL", $"ws://127.0.0.1:{Ports.Backend}/ws");
        Environment.SetEnvironmentVariable("GALDAREN_UPDATE_URL", $"http://127.0.0.1:{Ports.Update}/api/update/latest");
    }

    private static (int, int) FreePorts()
    {
        TcpListener a = new(IPAddress.Loopback, 0), b = new(IPAddress.Loopback, 0);
        a.Start();
        b.Start();
        try { return (((IPEndPoint)a.LocalEndpoint).Port, ((IPEndPoint)b.LocalEndpoint).Port); }
        finally { a.Stop(); b.Stop(); }
    }
}
