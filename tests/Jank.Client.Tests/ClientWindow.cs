using Avalonia.Controls;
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
    public IEnumerable<TextBlock> TextBlocks => Window.GetLogicalDescendants().OfType<TextBlock>()
        .Where(block => block.FindLogicalAncestorOfType<Button>() is null);
    public IEnumerable<string> Texts => TextBlocks.Select(block => block.Text ?? "");

    /// <summary>The status line: the first text under the header.</summary>
    public string Status => Texts.Skip(2).First();

    public string? TextAfter(string text) => Texts.SkipWhile(value => value != text).Skip(1).FirstOrDefault();

    /// <summary>
    /// Waits until no request is running: while one runs, every button is disabled.
    /// </summary>
    public async Task IdleAsync()
    {
        for (int i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (Status != "Starting client..." && Buttons("Refresh").All(button => button.IsEnabled))
            {
                return;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException("The client stayed busy.");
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

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await Task.Delay(1);
    }
}
