/*
 * Runs JankServer.dll from the test output folder as a child dotnet process, created lazily once
 * per mode. The constructor blocks until the server answers. Each instance gets a free loopback
 * port passed as --urls, adds --signed-in-user only when a user name is given, and lowers logging
 * to warnings. The process is killed when the test process exits.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Jank.Client.Tests;

/// <summary>
/// The server stand-in from stubs/JankServer, started once for the test run on a free loopback
/// port: one where every caller is a guest, one that signs the seeded user "ada" in.
/// </summary>
public sealed class StubServer
{
    public static readonly Lazy<StubServer> Guest = new(() => new StubServer(null));
    public static readonly Lazy<StubServer> SignedIn = new(() => new StubServer("ada"));

    private StubServer(string? signedInUser)
    {
        BaseUrl = "http://127.0.0.1:" + FreePort();
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JankServer.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        if (signedInUser is not null)
        {
            start.ArgumentList.Add("--signed-in-user");
            start.ArgumentList.Add(signedInUser);
        }

        start.Environment["Logging__LogLevel__Default"] = "Warning";
        Process process = Process.Start(start)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();

        using var http = new HttpClient();
        // Polls the spotlighted-campaigns endpoint every 100 ms for up to 300 tries, about 30
        // seconds, before giving up with a TimeoutException.
        for (int i = 0; i < 300; i++)
        {
            try
            {
                http.GetAsync(BaseUrl + "/api/client/spotlighted-campaigns").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }

        throw new TimeoutException("The server stand-in did not start.");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port; it is read back and the
    /// listener stopped, so the caller can bind it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
