using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Jank.Client.Tests;

public class GuestTests
{
    [AvaloniaFact]
    public async Task Unreachable_server_shows_its_error_and_no_campaigns()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await using var client = await ClientWindow.OpenAsync($"http://127.0.0.1:{port}");

        Assert.Contains("Connection refused", client.Status);
        Assert.Equal("Nothing available.", client.TextAfter("Spotlight Campaigns"));
    }
}
