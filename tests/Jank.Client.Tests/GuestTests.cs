/*
 * Checks what a guest sees on the client's start screen. When nothing listens on the chosen port,
 * the status carries the connection error and the spotlight list is empty. Against the guest
 * server, the header, two spotlight cards and their Start Trial buttons appear. Refresh after
 * starting a trial reopens that trial, and going back restores the guest status and the same
 * cards.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace Jank.Client.Tests;

public class GuestTests
{
    [AvaloniaFact]
    public async Task Unreachable_server_shows_its_error_and_no_campaigns()
    {
        // FreePort returns a loopback port whose listener has just been stopped, so connecting to
        // it is expected to be refused.
        await using var client = await ClientWindow.OpenAsync($"http://127.0.0.1:{StubServer.FreePort()}");

        Assert.Contains("Connection refused", client.Status);
        Assert.Equal("Nothing available.", client.TextAfter("Spotlight Campaigns"));
    }

    [AvaloniaFact]
    public async Task Guest_start_shows_spotlight_cards_and_refresh_loads_them_again()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl);

        Assert.Equal(["Jank AI", "Guest trial client", "Guest session ready."], client.Texts.Take(3));
        string[] cards = ["The Drowned Lighthouse", "Gull Rock Lighthouse", "Group", "2 goals", "1 CGs", "Trial",
            "Starport Nine", "A smuggler's cargo goes missing on the busiest dock in the sector.", "Single", "1 goals", "0 CGs", "Trial"];
        // SkipWhile drops everything before the heading and Skip(1) drops the heading itself, so
        // only the card texts are compared, in order, six per card.
        Assert.Equal(cards, client.Texts.SkipWhile(text => text != "Spotlight Campaigns").Skip(1));
        Assert.Equal(2, client.Buttons("Start Trial").Count());

        await client.ClickAsync("Start Trial");
        await client.ClickAsync("Back");
        Assert.Equal("Trial started.", client.Status);
        await client.ClickAsync("Refresh");

        // Refresh loads the session, the campaigns and the saved trial again.
        Assert.Equal(("The Drowned Lighthouse", "Keeper's Hall"), (client.Title, client.Subtitle));
        await client.ClickAsync("Back");
        Assert.Equal("Guest session ready.", client.Status);
        Assert.Equal(cards, client.Texts.SkipWhile(text => text != "Spotlight Campaigns").Skip(1));
    }
}
