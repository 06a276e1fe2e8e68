using Avalonia.Headless.XUnit;
using Xunit;

namespace Jank.Client.Tests;

public class AccountTests
{
    [AvaloniaFact]
    public async Task Api_token_signs_in_chats_and_clears()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.Guest.Value.BaseUrl);
        await client.ClickAsync("Save Token");
        Assert.Equal("Guest session ready.", client.Status);
        Assert.False(File.Exists(client.StateFile));

        client.Type(client.TokenInput, "jank_sk_wrong");
        await client.ClickAsync("Save Token");
        Assert.Equal("Saved API token could not be used: The API token is not valid.", client.Status);
        Assert.Contains("Spotlight Campaigns", client.Texts);
        await client.ClickAsync("Clear");
        Assert.Equal("", client.TokenInput.Text);

        client.Type(client.TokenInput, " jank_sk_ada_7f3c9e21 ");
        await client.ClickAsync("Save Token");
        Assert.Equal("Signed in with API token as ada.", client.Status);
        Assert.Equal("jank_sk_ada_7f3c9e21", client.Saved("apiToken"));
        Assert.Equal(["Mira", "Lighthouse keeper with a secret", "SFW", "API token", "Orrin", "Masculine Automaton", "SFW", "API token", "Campaigns", "Nothing available."],
            client.Texts.SkipWhile(text => text != "Characters").Skip(1));
        await client.WaitAsync(() => client.Images.Count(image => image.Source is not null) == 2);

        await client.ClickAsync("Chat");
        Assert.Equal("Chat with Mira", client.Title);
        await client.SendAsync("Hello Mira");
        Assert.Contains("\"Hello Mira\"? Mira thinks it over and asks you to go on.", client.Texts);

        await client.ClickAsync("Back");
        await client.ClickAsync("Clear");
        Assert.Equal("Guest session ready.", client.Status);
        Assert.Null(client.Saved("apiToken"));
    }

    [AvaloniaFact]
    public async Task Signed_in_session_plays_and_continues_a_campaign_and_chats()
    {
        await using var client = await ClientWindow.OpenAsync(StubServer.SignedIn.Value.BaseUrl);
        Assert.Equal(("Native client", "Signed in as ada."), (client.Subtitle, client.Status));
        Assert.Equal(["Mira", "Orrin"], client.Texts.Where(text => text is "Mira" or "Orrin"));
        Assert.Equal(["The Drowned Lighthouse", "Gull Rock Lighthouse", "Group", "2 goals", "1 CGs", "New"],
            client.Texts.SkipWhile(text => text != "Campaigns").Skip(1).Take(6));
        Assert.Equal(4, client.Buttons("Start").Count());

        await client.ClickAsync("Start");
        Assert.Equal(("The Drowned Lighthouse", "Keeper's Hall"), (client.Title, client.Subtitle));
        await client.SendAsync("Light the lamp");
        Assert.Contains("\"Light the lamp\"? Mira thinks it over in the Keeper's Hall and asks you to go on.", client.Texts);
        await client.ClickAsync("Go Cellar Stairs");
        Assert.Equal("Cellar Stairs", client.Subtitle);
        Assert.Equal(["Go Keeper's Hall"], client.RoomButtons);

        await client.ClickAsync("Back");
        Assert.Equal("Continue", client.Buttons("Continue").Single().Content);
        await client.ClickAsync("Continue");
        Assert.Equal(("The Drowned Lighthouse", "Cellar Stairs"), (client.Title, client.Subtitle));
        Assert.Contains("Light the lamp", client.Texts);

        await client.ClickAsync("Back");
        await client.ClickAsync("Chat", 1);
        Assert.Equal("Chat with Orrin", client.Title);
        await client.SendAsync("Status report?");
        Assert.Contains("\"Status report?\"? Orrin thinks it over and asks you to go on.", client.Texts);
    }
}
