using Avalonia.Headless.XUnit;
using Xunit;

namespace Jank.Client.Tests;

public class BrowserTests
{
    [AvaloniaFact]
    public async Task Website_buttons_open_the_browser_at_the_server()
    {
        string guestUrl = StubServer.Guest.Value.BaseUrl, signedInUrl = StubServer.SignedIn.Value.BaseUrl;
        string bin = Directory.CreateTempSubdirectory("jank-bin-").FullName, opened = Path.Combine(bin, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            await using (var guest = await ClientWindow.OpenAsync(guestUrl))
            {
                await guest.ClickAsync("Login / Register");
                await guest.ClickAsync("API Page");
                await guest.ClickAsync("Open API Page");
            }

            await using (var signedIn = await ClientWindow.OpenAsync(signedInUrl))
            {
                await signedIn.ClickAsync("Login / Register");
                await signedIn.WaitAsync(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 4);
            }

            string[] expected = [guestUrl + "/Account/Login", guestUrl + "/developers", guestUrl + "/developers", signedInUrl + "/"];
            Assert.Equal(expected.Order(), File.ReadAllLines(opened).Order());

            // With no program to open it, the failure shows in the status line.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("jank-empty-").FullName);
            await using var failing = await ClientWindow.OpenAsync(guestUrl);
            await failing.ClickAsync("API Page");
            Assert.Contains(guestUrl + "/developers", failing.Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
