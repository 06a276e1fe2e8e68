/*
 * Runs the desktop window of a client for a web API that serves characters, campaigns and guest
 * trials, and builds its whole UI in code. On open it reads the saved trial and API tokens from a
 * state store and fetches the session. It then loads either the account's characters and campaigns
 * or, for guests, spotlighted campaigns and any saved trial. All state lives in fields, and Render
 * throws away and rebuilds the visual tree from them: the selection view when no chat is open, the
 * play view otherwise. Every network action goes through RunBusyAsync, which guards against
 * overlapping runs, shares the window's cancellation token, records the error text and re-renders.
 * Images are downloaded through the API client, cached by URL and disposed when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Threading;
using Jank.Client.Models;
using Jank.Client.Services;
using System.IO;

namespace Jank.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created once from GetBaseUri and disposed on Closing. Its bearer token is switched with
    /// SetApiToken, and HasApiToken reports what the client is using right now, which can differ
    /// from savedApiToken.
    /// </summary>
    private readonly JankApiClient api;
    /// <summary>
    /// Cancelled on Closing. Its token is handed to every busy action and image download, so
    /// pending requests end once the window goes away.
    /// </summary>
    private readonly CancellationTokenSource disposeCts = new();
    private readonly ClientStateStore stateStore = new();
    /// <summary>
    /// Keyed by URL ignoring case, so two URLs that differ only in letter case share one bitmap.
    /// Entries stay until the window closes, when each bitmap is disposed.
    /// </summary>
    private readonly Dictionary<string, Bitmap> imageCache = new(StringComparer.OrdinalIgnoreCase);
    private ClientSession? session;
    private ClientUser? user;
    private IReadOnlyList<ClientCharacter> characters = Array.Empty<ClientCharacter>();
    private IReadOnlyList<ClientCampaign> campaigns = Array.Empty<ClientCampaign>();
    private IReadOnlyList<ClientCampaign> spotlightedCampaigns = Array.Empty<ClientCampaign>();
    /// <summary>
    /// Set together with activeChat for campaign play. Where it is set, its room name, summary,
    /// background and characters take precedence over the chat's environment.
    /// </summary>
    private ClientCampaignRun? activeRun;
    /// <summary>
    /// Decides the view: null builds the selection view, and anything else builds the play view.
    /// </summary>
    private ClientChat? activeChat;
    /// <summary>
    /// Non-null only for a guest trial. Sends and room moves then go through the trial token
    /// instead of the account chat calls.
    /// </summary>
    private ClientTrial? activeTrial;
    /// <summary>
    /// These two fields are exactly what SaveClientStateAsync persists, so they must hold the
    /// wanted values before it is called.
    /// </summary>
    private string? savedTrialToken;
    private string? savedApiToken;
    /// <summary>
    /// Mirrors the token TextBox, because the box itself is recreated on every Render.
    /// </summary>
    private string apiTokenDraft = "";
    private string statusText = "Starting client...";
    /// <summary>
    /// True while RunBusyAsync runs an action. Buttons and inputs built during that time are
    /// disabled, and further RunBusyAsync calls return without running.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// While non-null it replaces statusText in the status bar. Each busy action clears it at its
    /// start.
    /// </summary>
    private string? errorText;

    public MainWindow()
    {
        InitializeComponent();
        api = new JankApiClient(GetBaseUri());
        // The first load waits until the window is shown, because LoadCoreAsync's result is
        // displayed through Render.
        Opened += async (_, _) => await LoadAsync();
        Closing += (_, _) =>
        {
            // Cancelling first ends pending awaits before the client they use is disposed.
            disposeCts.Cancel();
            api.Dispose();
            foreach (Bitmap bitmap in imageCache.Values)
            {
                bitmap.Dispose();
            }
        };
    }

    /// <summary>
    /// Only an absolute URI in JANK_CLIENT_BASE_URL is used. An unset, empty or relative value such
    /// as "/api" falls back to the fixed default host.
    /// </summary>
    private static Uri GetBaseUri()
    {
        return Uri.TryCreate(Environment.GetEnvironmentVariable("JANK_CLIENT_BASE_URL"), UriKind.Absolute, out Uri? uri)
            ? uri
            : new Uri("https://roleplay-portal.example");
    }

    /// <summary>
    /// Used for the first load and for Refresh. If a busy action is already running, the call
    /// returns without loading.
    /// </summary>
    private async Task LoadAsync()
    {
        await RunBusyAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Not guarded by isBusy itself. Token save and clear call it directly from inside their busy
    /// action, because going through LoadAsync there would return at once.
    /// </summary>
    private async Task LoadCoreAsync(CancellationToken token)
    {
        ClientStateSnapshot state = await stateStore.LoadAsync(token);
        savedTrialToken = state.TrialToken;
        // A blank stored token counts as none, and a real one is trimmed before use.
        savedApiToken = string.IsNullOrWhiteSpace(state.ApiToken) ? null : state.ApiToken.Trim();
        // The draft is only replaced when a token was saved, so text typed but not saved survives
        // a refresh.
        apiTokenDraft = savedApiToken ?? apiTokenDraft;
        api.SetApiToken(savedApiToken);
        // If the session call fails while a saved token is in use, the client retries anonymously.
        // The token stays saved, but the client stops using it. Without a saved token, the
        // exception is not caught here and reaches RunBusyAsync.
        try
        {
            session = await api.GetSessionAsync(token);
        }
        catch (Exception ex) when (!string.IsNullOrWhiteSpace(savedApiToken))
        {
            api.SetApiToken(null);
            session = await api.GetSessionAsync(token);
            // Set after the retry succeeds, so it is the message the status bar shows once the
            // busy action ends.
            errorText = "Saved API token could not be used: " + ex.Message;
        }

        // The signed-in path loads user, characters and campaigns one after another and drops
        // guest data. activeTrial is cleared in memory only, while savedTrialToken stays stored.
        if (session.IsAuthenticated)
        {
            user = await api.GetMeAsync(token);
            characters = await api.GetCharactersAsync(token);
            campaigns = await api.GetCampaignsAsync(token);
            spotlightedCampaigns = Array.Empty<ClientCampaign>();
            activeTrial = null;
            // The name comes from the session when present, and from the fetched user otherwise.
            statusText = api.HasApiToken
                ? $"Signed in with API token as {session.UserName ?? user.UserName}."
                : $"Signed in as {session.UserName ?? user.UserName}.";
            return;
        }

        // The guest path clears account data and shows spotlighted campaigns instead.
        user = null;
        characters = Array.Empty<ClientCharacter>();
        campaigns = Array.Empty<ClientCampaign>();
        spotlightedCampaigns = await api.GetSpotlightedCampaignsAsync(token);
        statusText = spotlightedCampaigns.Count == 0
            ? "Guest session."
            : "Guest session ready.";
        if (!string.IsNullOrWhiteSpace(savedTrialToken))
        {
            // Only the server's refusal drops the saved trial; a lost connection, a timeout or a
            // closed window leaves it saved.
            try
            {
                // SetActiveTrial also sets activeChat, so a resumed trial opens straight into the
                // play view after loading.
                SetActiveTrial(await api.ResumeTrialAsync(savedTrialToken, token));
            }
            catch (InvalidOperationException)
            {
                // Saving right away removes the refused token from the store, while the API token
                // is kept.
                savedTrialToken = null;
                await SaveClientStateAsync(token);
            }
        }
    }

    /// <summary>
    /// Every builder reads the fields, so a state change only shows after this runs. Unmirrored
    /// control state, such as text in the chat input, is lost on each rebuild.
    /// </summary>
    private void Render()
    {
        RootHost.Child = activeChat is null ? BuildSelectionView() : BuildPlayView();
    }

    private Control BuildSelectionView()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24)
        };

        root.Children.Add(BuildHeader("Jank AI", session?.IsAuthenticated == true ? "Native client" : "Guest trial client"));
        // Children[^1] is the header that was just added, placed in the Auto-height top row.
        Grid.SetRow(root.Children[^1], 0);

        var scroller = new ScrollViewer
        {
            Content = BuildSelectionContent(),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        root.Children.Add(scroller);
        Grid.SetRow(scroller, 1);
        return root;
    }

    /// <summary>
    /// Builds a vertical list: status, token card, a trial card for guests who have one, then
    /// either account characters and campaigns or guest spotlight campaigns.
    /// </summary>
    private Control BuildSelectionContent()
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(0, 18, 0, 0),
            Spacing = 18
        };

        stack.Children.Add(BuildStatusBar());
        stack.Children.Add(BuildApiTokenCard());
        // The resume card appears when a guest leaves the play view with Back, because Back keeps
        // activeTrial.
        if (activeTrial is not null && session?.IsAuthenticated != true)
        {
            stack.Children.Add(BuildResumeTrialCard());
        }

        if (session?.IsAuthenticated == true)
        {
            stack.Children.Add(BuildCardGrid("Characters", characters.Select(BuildCharacterCard)));
            stack.Children.Add(BuildCardGrid("Campaigns", campaigns.Select(campaign => BuildCampaignCard(campaign, isGuest: false))));
        }
        else
        {
            stack.Children.Add(BuildCardGrid("Spotlight Campaigns", spotlightedCampaigns.Select(campaign => BuildCampaignCard(campaign, isGuest: true))));
        }

        return stack;
    }

    /// <summary>
    /// The title falls back from run campaign name to chat title to "Chat". The subtitle takes the
    /// room name from the run, then from the chat environment, else an empty string that
    /// BuildHeader replaces with the host. The scene and chat columns share the width 7:4.
    /// </summary>
    private Control BuildPlayView()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(18)
        };

        root.Children.Add(BuildHeader(activeRun?.CampaignName ?? activeChat?.Title ?? "Chat", activeRun?.CurrentRoomName ?? activeChat?.Environment?.CurrentRoom.Name ?? ""));
        Grid.SetRow(root.Children[^1], 0);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("7*,4*"),
            Margin = new Thickness(0, 14, 0, 0)
        };

        grid.Children.Add(BuildScenePanel());
        Grid.SetColumn(grid.Children[^1], 0);
        grid.Children.Add(BuildChatPanel());
        Grid.SetColumn(grid.Children[^1], 1);
        root.Children.Add(grid);
        Grid.SetRow(grid, 1);
        return root;
    }

    /// <summary>
    /// The header shows a title and a subtitle on the left and action buttons on the right. A blank
    /// subtitle shows the API host name instead.
    /// </summary>
    private Control BuildHeader(string title, string subtitle)
    {
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        var header = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        header.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        header.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(subtitle) ? api.BaseUri.Host : subtitle, FontSize = 13, Foreground = Brush.Parse("#9AA4B2") });
        panel.Children.Add(header);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (activeChat is not null)
        {
            // Back clears only the chat and run. A guest trial stays in activeTrial and appears as
            // a resume card.
            actions.Children.Add(BuildButton("Back", () =>
            {
                activeChat = null;
                activeRun = null;
                Render();
            }, true));
        }

        // Refresh runs a full LoadAsync, keeping any open chat, run or trial fields.
        actions.Children.Add(BuildButton("Refresh", async () => await LoadAsync(), true));
        actions.Children.Add(BuildButton("API Page", OpenApiPage, true));
        actions.Children.Add(BuildButton("Login / Register", OpenLogin));
        panel.Children.Add(actions);
        Grid.SetColumn(actions, 1);
        return panel;
    }

    private Control BuildStatusBar()
    {
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = errorText ?? statusText,
                    Foreground = errorText is null ? Brush.Parse("#B8C0CC") : Brush.Parse("#FFB4A8"),
                    FontSize = 14
                }
            }
        };
    }

    /// <summary>
    /// The card's wording follows api.HasApiToken. After a saved token is rejected on load, it
    /// therefore shows the paste prompt, although the token is still saved.
    /// </summary>
    private Control BuildApiTokenCard()
    {
        var card = BuildCard();
        card.Children.Add(new TextBlock
        {
            Text = "API token",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        });
        card.Children.Add(new TextBlock
        {
            Text = api.HasApiToken
                ? "Using a saved API token for account characters and chats."
                : "Paste a token from the website API page to load your account characters in the native client.",
            Foreground = Brush.Parse("#9AA4B2"),
            TextWrapping = TextWrapping.Wrap
        });
        var tokenInput = new TextBox
        {
            Text = apiTokenDraft,
            PasswordChar = '*',
            PlaceholderText = "jank_sk_...",
            IsEnabled = !isBusy,
            MinHeight = 38
        };
        // Every Render rebuilds this TextBox, so the draft is mirrored into a field to survive
        // re-renders. TextChanging fires at once; TextChanged is posted, so a rebuilt box would
        // write its stale text back over a draft that Clear has emptied in the meantime.
        tokenInput.TextChanging += (_, _) => apiTokenDraft = tokenInput.Text ?? "";
        card.Children.Add(tokenInput);
        card.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                BuildButton("Save Token", async () => await SaveApiTokenAsync()),
                BuildButton("Clear", async () => await ClearApiTokenAsync(), true),
                BuildButton("Open API Page", OpenApiPage, true)
            }
        });
        return card;
    }

    /// <summary>
    /// The caller only builds this card when activeTrial is non-null. Resume restores the run and
    /// chat as the last trial response left them.
    /// </summary>
    private Control BuildResumeTrialCard()
    {
        var trial = activeTrial!;
        var card = BuildCard();
        card.Children.Add(new TextBlock
        {
            Text = trial.Run.CampaignName,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        });
        card.Children.Add(new TextBlock
        {
            Text = $"{trial.RemainingMessages}/{trial.MessageLimit} trial messages left",
            Foreground = Brush.Parse("#9AA4B2")
        });
        card.Children.Add(BuildButton("Resume", () =>
        {
            activeRun = trial.Run;
            activeChat = trial.Chat;
            Render();
        }));
        return card;
    }

    /// <summary>
    /// The lazy card sequence is enumerated exactly once here while counting. An empty sequence
    /// shows "Nothing available." in place of an empty wrap panel.
    /// </summary>
    private Control BuildCardGrid(string title, IEnumerable<Control> cards)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        // Each card gets a fixed 300 by 208 cell. Content taller than that is cut off by the
        // card's ClipToBounds.
        var wrap = new WrapPanel
        {
            ItemWidth = 300,
            ItemHeight = 208,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        int count = 0;
        foreach (Control card in cards)
        {
            wrap.Children.Add(card);
            count++;
        }

        if (count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "Nothing available.", Foreground = Brush.Parse("#9AA4B2") });
        }
        else
        {
            panel.Children.Add(wrap);
        }

        return panel;
    }

    private Control BuildCharacterCard(ClientCharacter character)
    {
        var card = BuildCard();
        AddCardImage(card, ResolveCharacterImageUrl(character), 68);
        card.Children.Add(BuildCardTitle(character.Name));
        // When the tagline is blank, the text becomes presentation and kind joined by a space.
        card.Children.Add(BuildCardText(string.IsNullOrWhiteSpace(character.Tagline)
            ? $"{character.Presentation} {character.CharacterKind}"
            : character.Tagline));
        card.Children.Add(BuildPills(character.ContentRating, character.ModelDisplayName));
        card.Children.Add(BuildButton("Chat", async () => await OpenCharacterChatAsync(character.Id)));
        return card;
    }

    /// <summary>
    /// Guests get "Start Trial". Signed-in users get "Start" when the campaign has no active run
    /// and "Continue" when it has one. The pills read, for example, chat mode, "5 goals", "2 CGs",
    /// "Continue".
    /// </summary>
    private Control BuildCampaignCard(ClientCampaign campaign, bool isGuest)
    {
        var card = BuildCard();
        card.Children.Add(BuildCardTitle(campaign.Name));
        card.Children.Add(BuildCardText(string.IsNullOrWhiteSpace(campaign.EnvironmentName) ? campaign.Premise : campaign.EnvironmentName));
        card.Children.Add(BuildPills(
            campaign.ChatMode,
            $"{campaign.GoalCount} goals",
            $"{campaign.AchievementCount} CGs",
            isGuest ? "Trial" : campaign.LatestActiveRunId is null ? "New" : "Continue"));
        card.Children.Add(BuildButton(
            isGuest ? "Start Trial" : campaign.LatestActiveRunId is null ? "Start" : "Continue",
            async () =>
            {
                if (isGuest)
                    await StartTrialAsync(campaign.Id);
                else
                    await OpenCampaignAsync(campaign);
            }));
        return card;
    }

    /// <summary>
    /// A plain StackPanel serves as the card container that every card builder fills.
    /// </summary>
    private StackPanel BuildCard() => new()
    {
        Margin = new Thickness(8),
        Spacing = 10,
        Background = Brush.Parse("#171B24"),
        ClipToBounds = true
    };

    private static TextBlock BuildCardTitle(string text) => new()
    {
        Text = text,
        Foreground = Brushes.White,
        FontSize = 17,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 50
    };

    private static TextBlock BuildCardText(string text) => new()
    {
        Text = text,
        Foreground = Brush.Parse("#AAB2BF"),
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 42
    };

    /// <summary>
    /// Null or blank values produce no pill, so optional fields such as a missing model name leave
    /// no empty chip.
    /// </summary>
    private static Control BuildPills(params string[] values)
    {
        var panel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (string value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            panel.Children.Add(new Border
            {
                Background = Brush.Parse("#242B38"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock
                {
                    Text = value,
                    FontSize = 12,
                    Foreground = Brush.Parse("#C5CCDA")
                }
            });
        }

        return panel;
    }

    /// <summary>
    /// No Image is added for a blank URL. Otherwise the control is placed at once and its bitmap is
    /// filled in later by a call that is not awaited, and a failed load leaves it blank.
    /// </summary>
    private void AddCardImage(StackPanel panel, string imageUrl, double height)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return;
        }

        var image = new Image
        {
            Height = height,
            Stretch = Stretch.UniformToFill,
            ClipToBounds = true
        };
        panel.Children.Add(image);
        _ = LoadImageAsync(image, imageUrl);
    }

    /// <summary>
    /// The scene panel is a single-cell grid of layers, painted in the order they are added:
    /// background image, translucent black overlay, props, then characters on top. Room name,
    /// summary and actions sit below it.
    /// </summary>
    private Control BuildScenePanel()
    {
        string roomName = activeRun?.CurrentRoomName ?? activeChat?.Environment?.CurrentRoom.Name ?? "Scene";
        string roomSummary = activeRun?.CurrentRoomSummary ?? activeChat?.Environment?.CurrentRoom.Summary ?? "";
        string backgroundUrl = activeRun?.CurrentRoomBackgroundImageUrl ?? activeChat?.Environment?.CurrentRoom.BackgroundImageUrl ?? "";
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 14, 0),
            ClipToBounds = true
        };

        var art = new Grid
        {
            Background = Brush.Parse("#11151D"),
            ClipToBounds = true
        };
        if (!string.IsNullOrWhiteSpace(backgroundUrl))
        {
            var background = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = 0.9
            };
            art.Children.Add(background);
            _ = LoadImageAsync(background, backgroundUrl);
        }
        art.Children.Add(new Border { Background = Brush.Parse("#66000000") });
        art.Children.Add(BuildPropLayer());
        art.Children.Add(BuildCharacterLayer());
        panel.Children.Add(art);
        Grid.SetRow(art, 0);

        var details = new StackPanel
        {
            Background = Brush.Parse("#171B24"),
            Margin = new Thickness(0),
            Spacing = 6
        };
        details.Children.Add(new TextBlock
        {
            Text = roomName,
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(16, 14, 16, 0)
        });
        details.Children.Add(new TextBlock
        {
            Text = roomSummary,
            Foreground = Brush.Parse("#ABB3C2"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 54,
            Margin = new Thickness(16, 0, 16, 14)
        });
        Control? roomActions = BuildRoomActions();
        // The room-actions row is left out entirely when there is nowhere to move.
        if (roomActions is not null)
        {
            details.Children.Add(roomActions);
        }
        panel.Children.Add(details);
        Grid.SetRow(details, 1);
        return panel;
    }

    /// <summary>
    /// Builds one button for each room reachable from the current room. While busy, each label
    /// reads "Moving..." and the button is disabled.
    /// </summary>
    private Control? BuildRoomActions()
    {
        IReadOnlyList<ClientLinkedRoom> rooms = GetCampaignRoomMoveOptions();
        if (rooms.Count == 0)
        {
            return null;
        }

        var panel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(16, 0, 16, 14)
        };
        foreach (ClientLinkedRoom room in rooms)
        {
            Button button = BuildButton(isBusy ? "Moving..." : $"Go {room.Name}", async () => await MoveCampaignRoomAsync(room.Id), true);
            button.Margin = new Thickness(0, 0, 8, 8);
            panel.Children.Add(button);
        }

        return panel;
    }

    private Control BuildCharacterLayer()
    {
        // The run's current-room characters take precedence, then the chat's participants, else
        // nobody is drawn.
        IReadOnlyList<ClientCharacterRef> participants = activeRun?.CurrentRoomCharacters ?? activeChat?.Participants ?? Array.Empty<ClientCharacterRef>();
        var layer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = -26,
            Margin = new Thickness(16)
        };

        foreach (ClientCharacterRef character in participants)
        {
            string imageUrl = ResolveCharacterImageUrl(character);
            // A character without any image gets a 180 by 260 box showing its name instead of a
            // portrait.
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                layer.Children.Add(new Border
                {
                    Width = 180,
                    Height = 260,
                    Background = Brush.Parse("#222B38"),
                    Child = new TextBlock
                    {
                        Text = character.Name,
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
                continue;
            }

            var image = new Image
            {
                Width = 230,
                MaxHeight = 520,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            layer.Children.Add(image);
            _ = LoadImageAsync(image, imageUrl);
        }

        return layer;
    }

    private Control BuildPropLayer()
    {
        // Props come only from the chat's environment, never from the run.
        IReadOnlyList<ClientEnvironmentProp> props = activeChat?.Environment?.CurrentRoom.Props ?? Array.Empty<ClientEnvironmentProp>();
        var layer = new Canvas();
        foreach (ClientEnvironmentProp prop in props)
        {
            string imageUrl = ResolvePropImageUrl(prop);
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                continue;
            }

            var image = new Image
            {
                Width = Math.Clamp(120 * Math.Max(prop.Scale, 0.3d), 60, 260),
                Stretch = Stretch.Uniform,
                Opacity = 0.95
            };
            // Percent positions are clamped to 0 to 100 and mapped onto a fixed 750 by 450
            // coordinate area, whatever size the panel really has. For example, 50% and 50% lands
            // at (375, 225).
            Canvas.SetLeft(image, Math.Clamp(prop.PositionXPercent, 0, 100) * 7.5);
            Canvas.SetTop(image, Math.Clamp(prop.PositionYPercent, 0, 100) * 4.5);
            layer.Children.Add(image);
            _ = LoadImageAsync(image, imageUrl);
        }

        return layer;
    }

    /// <summary>
    /// Builds the chat side: all messages in order in a scroller, and an input row below it.
    /// </summary>
    private Control BuildChatPanel()
    {
        var panel = new Grid
        {
            Background = Brush.Parse("#171B24"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };

        var messages = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(14)
        };
        foreach (ClientChatMessage message in activeChat?.Messages ?? Array.Empty<ClientChatMessage>())
        {
            messages.Children.Add(BuildMessageBubble(message));
        }
        var messageScroller = new ScrollViewer
        {
            Content = messages,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        panel.Children.Add(messageScroller);
        Grid.SetRow(messageScroller, 0);

        var input = new TextBox
        {
            PlaceholderText = activeTrial?.RequiresRegistration == true ? "Register to keep playing..." : "Type a message...",
            IsEnabled = activeChat is not null && activeTrial?.RequiresRegistration != true && !isBusy,
            MinHeight = 42
        };
        input.KeyDown += async (_, args) =>
        {
            // Enter sends and is marked handled before the await. Shift+Enter is left to the
            // TextBox.
            if (args.Key == Key.Enter && !args.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                args.Handled = true;
                await SendMessageAsync(input.Text ?? "");
            }
        };
        var inputRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14)
        };
        inputRow.Children.Add(input);
        inputRow.Children.Add(BuildButton("Send", async () => await SendMessageAsync(input.Text ?? ""), false, input.IsEnabled));
        Grid.SetColumn(inputRow.Children[^1], 1);
        panel.Children.Add(inputRow);
        Grid.SetRow(inputRow, 1);
        return panel;
    }

    private Control BuildMessageBubble(ClientChatMessage message)
    {
        // Only the role "user", in any letter case, is right-aligned in blue. Every other role is
        // left-aligned.
        bool isUserMessage = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase);
        var panel = new StackPanel
        {
            HorizontalAlignment = isUserMessage ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 430,
            Spacing = 4
        };
        panel.Children.Add(new TextBlock
        {
            Text = message.SpeakerName ?? (isUserMessage ? "You" : "AI"),
            Foreground = Brush.Parse("#8F98A8"),
            FontSize = 12
        });
        panel.Children.Add(new Border
        {
            Background = isUserMessage ? Brush.Parse("#31598F") : Brush.Parse("#242B38"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9),
            Child = new TextBlock
            {
                Text = message.Content,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap
            }
        });
        return panel;
    }

    /// <summary>
    /// Used for synchronous actions. Enabled state is fixed when the button is built, so a change
    /// of isBusy only shows after the next Render.
    /// </summary>
    private Button BuildButton(string text, Action action, bool secondary = false, bool isEnabled = true)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 8),
            Background = secondary ? Brush.Parse("#232A36") : Brush.Parse("#3F7CCC"),
            Foreground = Brushes.White,
            IsEnabled = isEnabled && !isBusy
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Lambdas written as async () =&gt; await X() bind to this overload, and the click handler
    /// awaits them.
    /// </summary>
    private Button BuildButton(string text, Func<Task> action, bool secondary = false, bool isEnabled = true)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 8),
            Background = secondary ? Brush.Parse("#232A36") : Brush.Parse("#3F7CCC"),
            Foreground = Brushes.White,
            IsEnabled = isEnabled && !isBusy
        };
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// A character chat is outside any campaign or trial, so run and trial are cleared before it
    /// opens.
    /// </summary>
    private async Task OpenCharacterChatAsync(Guid characterId)
    {
        await RunBusyAsync(async token =>
        {
            activeTrial = null;
            activeRun = null;
            activeChat = await api.OpenCharacterChatAsync(characterId, token);
            statusText = "Chat opened.";
        });
    }

    private async Task OpenCampaignAsync(ClientCampaign campaign)
    {
        await RunBusyAsync(async token =>
        {
            activeTrial = null;
            // An existing active run is continued. Otherwise a new run is started and its id is
            // used.
            Guid runId = campaign.LatestActiveRunId ?? (await api.StartCampaignRunAsync(campaign.Id, token)).Id;
            if (campaign.LatestActiveRunId is null)
            {
                // The list is reloaded after a new run starts, so the campaign card later shows
                // "Continue".
                campaigns = await api.GetCampaignsAsync(token);
            }

            activeRun = await api.GetCampaignRunAsync(runId, token);
            activeChat = await api.OpenCampaignChatAsync(runId, token);
            statusText = "Campaign opened.";
        });
    }

    /// <summary>
    /// The current saved trial token is passed along, and the returned trial is applied and
    /// persisted before the status changes.
    /// </summary>
    private async Task StartTrialAsync(Guid campaignId)
    {
        await RunBusyAsync(async token =>
        {
            ClientTrial trial = await api.StartCampaignTrialAsync(campaignId, savedTrialToken, token);
            SetActiveTrial(trial);
            await SaveClientStateAsync(token);
            statusText = "Trial started.";
        });
    }

    private async Task SendMessageAsync(string message)
    {
        // Blank input is ignored without entering the busy state. Otherwise the text is trimmed
        // before sending.
        if (activeChat is null || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        await RunBusyAsync(async token =>
        {
            if (activeTrial is not null)
            {
                // The trial response carries the whole trial, including chat and run. Its token
                // replaces the saved one and is persisted at once.
                ClientTrial trial = await api.SendTrialMessageAsync(activeTrial.TrialToken, message.Trim(), token);
                SetActiveTrial(trial);
                await SaveClientStateAsync(token);
            }
            else
            {
                // The returned chat replaces the open one. The run is fetched again so its room
                // and characters reflect the reply.
                activeChat = await api.SendMessageAsync(activeChat.CharacterId, activeChat.ConversationId, message.Trim(), token);
                if (activeRun is not null)
                {
                    activeRun = await api.GetCampaignRunAsync(activeRun.Id, token);
                }
            }
            statusText = "Message sent.";
        });
    }

    /// <summary>
    /// Mirrors SendMessageAsync: trial moves go through the trial token and are persisted, and
    /// account moves replace the chat and refetch the run.
    /// </summary>
    private async Task MoveCampaignRoomAsync(Guid roomId)
    {
        if (activeChat is null)
        {
            return;
        }

        await RunBusyAsync(async token =>
        {
            if (activeTrial is not null)
            {
                ClientTrial trial = await api.MoveTrialRoomAsync(activeTrial.TrialToken, roomId, token);
                SetActiveTrial(trial);
                await SaveClientStateAsync(token);
            }
            else
            {
                activeChat = await api.MoveCampaignRoomAsync(activeChat.CharacterId, activeChat.ConversationId, roomId, token);
                if (activeRun is not null)
                {
                    activeRun = await api.GetCampaignRunAsync(activeRun.Id, token);
                }
            }

            statusText = "Moved rooms.";
        });
    }

    /// <summary>
    /// Moves are offered only in a campaign conversation that has an environment. The choices are
    /// the rooms the current room lists as reachable.
    /// </summary>
    private IReadOnlyList<ClientLinkedRoom> GetCampaignRoomMoveOptions()
    {
        if (activeChat?.IsCampaignConversation != true || activeChat.Environment is null)
        {
            return Array.Empty<ClientLinkedRoom>();
        }

        return activeChat.Environment.CurrentRoom.AccessibleRooms;
    }

    /// <summary>
    /// Trial, run, chat and saved token are replaced together, so the play view and the stored
    /// token match the latest trial response. Callers still have to save the state.
    /// </summary>
    private void SetActiveTrial(ClientTrial trial)
    {
        activeTrial = trial;
        activeRun = trial.Run;
        activeChat = trial.Chat;
        savedTrialToken = trial.TrialToken;
    }

    private void OpenLogin()
    {
        // Signed-in users get the site root and guests get the login page, opened in the default
        // browser through the shell.
        Uri uri = session?.IsAuthenticated == true ? api.BaseUri : api.LoginUri;
        try
        {
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // This runs outside RunBusyAsync, so the error has to be rendered here.
            errorText = ex.Message;
            Render();
        }
    }

    private void OpenApiPage()
    {
        try
        {
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(api.DevelopersUri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            errorText = ex.Message;
            Render();
        }
    }

    /// <summary>
    /// A blank draft is ignored. Otherwise the open chat, run and trial are dropped so the reload
    /// lands on the selection view.
    /// </summary>
    private async Task SaveApiTokenAsync()
    {
        string tokenText = apiTokenDraft.Trim();
        if (string.IsNullOrWhiteSpace(tokenText))
        {
            return;
        }

        await RunBusyAsync(async token =>
        {
            savedApiToken = tokenText;
            api.SetApiToken(savedApiToken);
            activeChat = null;
            activeRun = null;
            activeTrial = null;
            // The token is saved before the reload, so it persists even if LoadCoreAsync then
            // rejects it and falls back to a guest session.
            await SaveClientStateAsync(token);
            await LoadCoreAsync(token);
        });
    }

    /// <summary>
    /// Clears the token and its draft, persists the change and reloads as a guest. savedTrialToken
    /// is kept, so a stored trial can resume.
    /// </summary>
    private async Task ClearApiTokenAsync()
    {
        await RunBusyAsync(async token =>
        {
            savedApiToken = null;
            apiTokenDraft = "";
            api.SetApiToken(null);
            activeChat = null;
            activeRun = null;
            activeTrial = null;
            await SaveClientStateAsync(token);
            await LoadCoreAsync(token);
        });
    }

    /// <summary>
    /// Persists whatever savedTrialToken and savedApiToken hold at call time.
    /// </summary>
    private Task SaveClientStateAsync(CancellationToken cancellationToken)
    {
        return stateStore.SaveAsync(new ClientStateSnapshot(savedTrialToken, savedApiToken), cancellationToken);
    }

    /// <summary>
    /// A call made while another action runs is dropped, not queued. The Render before the action
    /// shows controls disabled. Cancellation from closing is ignored silently. Any other failure's
    /// message goes to errorText, and the finally block re-renders in every case.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> action)
    {
        if (isBusy)
        {
            return;
        }

        isBusy = true;
        errorText = null;
        Render();
        try
        {
            await action(disposeCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Window closed.
        }
        catch (Exception ex)
        {
            errorText = ex.Message;
        }
        finally
        {
            isBusy = false;
            Render();
        }
    }

    private async Task LoadImageAsync(Image image, string imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return;
        }

        try
        {
            // A cache hit skips the download. Two loads of one URL that start before either
            // finishes both download, which the check at the add handles.
            if (!imageCache.TryGetValue(imageUrl, out Bitmap? bitmap))
            {
                await using (var memory = new MemoryStream())
                {
                    // The response is copied into memory inside the callback, so the bitmap is
                    // decoded from a complete, seekable buffer.
                    await api.StreamImageAsync(imageUrl, async stream => await stream.CopyToAsync(memory, disposeCts.Token), disposeCts.Token);
                    // The copy leaves the stream at its end, so the position is reset before the
                    // bitmap reads it.
                    memory.Position = 0;
                    bitmap = new Bitmap(memory);
                    // A load of the same URL that finished first keeps its bitmap in the cache.
                    if (!imageCache.TryAdd(imageUrl, bitmap))
                    {
                        bitmap.Dispose();
                        bitmap = imageCache[imageUrl];
                    }
                }
            }

            // The source is assigned on the UI thread, because this method can resume elsewhere
            // after its awaits.
            await Dispatcher.UIThread.InvokeAsync(() => image.Source = bitmap);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The campaign image wins when present, and the avatar is the fallback. An overload exists for
    /// each of the two character types.
    /// </summary>
    private static string ResolveCharacterImageUrl(ClientCharacter character)
    {
        return string.IsNullOrWhiteSpace(character.CampaignImageUrl)
            ? character.AvatarImageUrl
            : character.CampaignImageUrl;
    }

    private static string ResolveCharacterImageUrl(ClientCharacterRef character)
    {
        return string.IsNullOrWhiteSpace(character.CampaignImageUrl)
            ? character.AvatarImageUrl
            : character.CampaignImageUrl;
    }

    /// <summary>
    /// The same rule applies to props: the campaign image first, the prop's own image otherwise.
    /// </summary>
    private static string ResolvePropImageUrl(ClientEnvironmentProp prop)
    {
        return string.IsNullOrWhiteSpace(prop.CampaignImageUrl)
            ? prop.ImageUrl
            : prop.CampaignImageUrl;
    }
}
