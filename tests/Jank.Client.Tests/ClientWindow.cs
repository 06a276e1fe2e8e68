using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace Jank.Client.Tests;

/// <summary>
/// The program's own MainWindow, shown headless with its server address and config folder set as a
/// user's start sets them, and read back through the texts and buttons it shows.
/// </summary>
public sealed class ClientWindow : IAsyncDisposable
{
    private ClientWindow(MainWindow window, string configFolder)
    {
        Window = window;
        ConfigFolder = configFolder;
    }

    public MainWindow Window { get; }
    public string ConfigFolder { get; }
    public string StateFile => Path.Combine(ConfigFolder, "Jank AI", "client-state.json");

    public static async Task<ClientWindow> OpenAsync(string baseUrl, string? configFolder = null)
    {
        configFolder ??= Directory.CreateTempSubdirectory("jank-client-").FullName;
        Environment.SetEnvironmentVariable("JANK_CLIENT_BASE_URL", baseUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configFolder);
        var client = new ClientWindow(new MainWindow(), configFolder);
        client.Window.Show();
        await client.IdleAsync();
        return client;
    }

    /// <summary>The texts shown, button labels left out.</summary>
    public IEnumerable<string> Texts => Window.GetLogicalDescendants().OfType<TextBlock>()
        .Where(block => block.FindLogicalAncestorOfType<Button>() is null).Select(block => block.Text ?? "");

    /// <summary>The header's title and subtitle, then in the guest and account view the status line.</summary>
    public string Title => Texts.First();
    public string Subtitle => Texts.ElementAt(1);
    public string Status => Texts.ElementAt(2);

    public TextBox ChatInput => Window.GetLogicalDescendants().OfType<TextBox>().Single(box => box.PasswordChar == default);
    public TextBox TokenInput => Window.GetLogicalDescendants().OfType<TextBox>().Single(box => box.PasswordChar == '*');
    public IEnumerable<string> RoomButtons => Window.GetLogicalDescendants().OfType<Button>()
        .Select(button => button.Content as string ?? "").Where(text => text.StartsWith("Go "));
    public IEnumerable<Image> Images => Window.GetLogicalDescendants().OfType<Image>();

    /// <summary>A value of client-state.json, null when the file or the value is missing.</summary>
    public string? Saved(string name)
        => File.Exists(StateFile) && JsonDocument.Parse(File.ReadAllText(StateFile)).RootElement.TryGetProperty(name, out var value)
            ? value.GetString()
            : null;

    public string? TextAfter(string text) => Texts.SkipWhile(value => value != text).Skip(1).FirstOrDefault();

    /// <summary>
    /// Waits until no request is running: while one runs, every button is disabled.
    /// </summary>
    public Task IdleAsync() => WaitAsync(() => Buttons("Refresh").Any() && Buttons("Refresh").All(button => button.IsEnabled));

    public async Task WaitAsync(Func<bool> condition)
    {
        for (int i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
            {
                return;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException("The window did not get there.");
    }

    public IEnumerable<Button> Buttons(string text)
        => Window.GetLogicalDescendants().OfType<Button>().Where(button => Equals(button.Content, text));

    public async Task ClickAsync(string text, int index = 0)
    {
        Button button = Buttons(text).ElementAt(index);
        Assert.True(button.IsEffectivelyEnabled, $"'{text}' is disabled.");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await IdleAsync();
    }

    public void Type(TextBox box, string text)
    {
        Assert.True(box.IsEffectivelyEnabled, "The text box is disabled.");
        box.Focus();
        Window.KeyTextInput(text);
    }

    /// <summary>Types a message into the chat and sends it with Enter, or with the Send button.</summary>
    public async Task SendAsync(string text, bool withEnter = true)
    {
        Type(ChatInput, text);
        if (withEnter)
        {
            Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            await IdleAsync();
        }
        else
        {
            await ClickAsync("Send");
        }
    }

    public ValueTask DisposeAsync()
    {
        Window.Close();
        return ValueTask.CompletedTask;
    }
}
