using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace VelriFen.Setup.Core.Tests;

/// <summary>
/// Before any test runs, the refusing licence stand-in listens on a free loopback port. Every test
/// that calls a server builds LemonSqueezyClient with Client(), so none reaches the real licence hosts.
/// </summary>
internal static class LicenseServerSetup
{
    public static string BaseAddress { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        VelriFen.Setup.Stubs.RefusingLicenseServer.Start(port);
        BaseAddress = "http://127.0.0.1:" + port;
    }

    public static LemonSqueezyClient Client() => new(BaseAddress);
}
