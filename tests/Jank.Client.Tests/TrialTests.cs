/*
 * Drives the guest trial flow through ClientWindow against the shared guest server, and in one
 * test against an HttpListener built in place. The tests cover the opening scene and ignored blank
 * input. They also cover the three-message limit that disables the chat box and stays spent on a
 * new start, and room moves and Resume. Other tests keep or drop the saved trial token across
 * restarts that share a config folder, and load room, prop and character pictures as bitmaps.
 */
using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Xunit;

namespace Jank.Client.Tests;

public class TrialTests
{
    [AvaloniaFact]
    public async Task Trial_plays_until_its_message_limit()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl);
        await client.ClickAsync("Start Trial");

        Assert.Equal(("The Drowned Lighthouse", "Keeper's Hall"), (client.Title, client.Subtitle));
        Assert.Contains("A damp hall with a cold stove and a ledger left open.", client.Texts);
        Assert.Equal(["Go Lamp Room", "Go Cellar Stairs"], client.RoomButtons);
        Assert.StartsWith("trial_", client.Saved("trialToken"));

        // A whitespace-only message must add no chat entry, so no "You" label appears.
        await client.SendAsync("   ", withEnter: false);
        Assert.DoesNotContain("You", client.Texts);

        await client.SendAsync("Who lit the stove?");
        Assert.Contains("Who lit the stove?", client.Texts);
        // The reply quotes the sent text and names the current room.
        Assert.Contains("\"Who lit the stove?\"? Mira thinks it over in the Keeper's Hall and asks you to go on.", client.Texts);
        // Two of three messages are spent here, so input stays enabled until the third.
        await client.SendAsync("Second", withEnter: false);
        Assert.True(client.ChatInput.IsEnabled);
        await client.SendAsync("Third");

        Assert.False(client.ChatInput.IsEnabled);
        Assert.Equal("Register to keep playing...", client.ChatInput.PlaceholderText);
        Assert.False(client.Buttons("Send").Single().IsEnabled);
        await client.ClickAsync("Back");
        // TextAfter reads the line after the card title; three sent messages leave 0/3.
        Assert.Equal("0/3 trial messages left", client.TextAfter("The Drowned Lighthouse"));

        // Starting again passes the saved trial token along, so the limit stays spent.
        await client.ClickAsync("Start Trial", 1);
        Assert.Equal("Starport Nine", client.Title);
        Assert.False(client.ChatInput.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Trial_moves_room_and_resumes_after_back()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl);
        await client.ClickAsync("Start Trial", 1);
        await client.SendAsync("Where is crate 19?");
        await client.ClickAsync("Go Market Deck");

        Assert.Equal(("Starport Nine", "Market Deck"), (client.Title, client.Subtitle));
        Assert.Contains("Stalls sell everything, including answers.", client.Texts);
        Assert.Equal(["Go Docking Ring", "Go Bridge"], client.RoomButtons);
        await client.ClickAsync("Go Bridge");
        Assert.Equal(["Go Market Deck"], client.RoomButtons);

        await client.ClickAsync("Back");
        // One message sent leaves 2/3; the two room moves did not count.
        Assert.Equal("2/3 trial messages left", client.TextAfter("Starport Nine"));
        await client.ClickAsync("Resume");
        Assert.Equal(("Starport Nine", "Bridge"), (client.Title, client.Subtitle));
        Assert.Contains("Where is crate 19?", client.Texts);
    }

    [AvaloniaFact]
    public async Task Restart_resumes_the_saved_trial_and_drops_an_unknown_one()
    {
        string configFolder;
        // The first window is disposed before the second opens on the same config folder, so the
        // second sees only what was saved to disk.
        await using (var first = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl))
        {
            await first.ClickAsync("Start Trial");
            await first.SendAsync("Remember me");
            configFolder = first.ConfigFolder;
        }

        await using (var second = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl, configFolder))
        {
            Assert.Equal(("The Drowned Lighthouse", "Keeper's Hall"), (second.Title, second.Subtitle));
            Assert.Contains("Remember me", second.Texts);
            // A token the server never issued makes the third start fall back to the guest session
            // and clear the saved token.
            File.WriteAllText(second.StateFile, """{ "trialToken": "trial_the_server_never_issued" }""");
        }

        await using var third = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl, configFolder);
        Assert.Equal("Guest session ready.", third.Status);
        Assert.Null(third.Saved("trialToken"));
    }

    [AvaloniaFact]
    public async Task Restart_keeps_the_saved_trial_when_its_resume_is_cut_off()
    {
        // A server that answers the guest start but drops the connection on the trial resume.
        string baseUrl = "http://127.0.0.1:" + StubServer.FreePort();
        using var server = new HttpListener { Prefixes = { baseUrl + "/" } };
        server.Start();
        // Background loop: every POST is aborted, paths ending in "session" get an empty JSON
        // object and all others an empty array.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await server.GetContextAsync();
                if (context.Request.HttpMethod == "POST")
                {
                    context.Response.Abort();
                    continue;
                }

                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath.EndsWith("session") ? "{}" : "[]"));
                context.Response.Close();
            }
        });
        string configFolder = Directory.CreateTempSubdirectory("jank-client-").FullName;
        // Seeds the state file in the "Jank AI" subfolder with a token before the client starts.
        Directory.CreateDirectory(Path.Combine(configFolder, "Jank AI"));
        File.WriteAllText(Path.Combine(configFolder, "Jank AI", "client-state.json"), """{ "trialToken": "trial_saved_earlier" }""");

        await using var client = await ClientWindow.OpenAsync(baseUrl, configFolder);
        // A resume cut off by the connection is not treated like an unknown token, so the token
        // stays saved.
        Assert.Equal("trial_saved_earlier", client.Saved("trialToken"));
    }

    [AvaloniaFact]
    public async Task Scene_pictures_are_fetched_from_the_server()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl);
        await client.ClickAsync("Start Trial");

        // Room art, the lantern prop and Mira: three relative /media/ URLs.
        await client.WaitAsync(() => client.Images.Count(image => image.Source is Bitmap { PixelSize.Width: 48 }) == 3);
    }
}
