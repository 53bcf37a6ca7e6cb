/*
 * Builds and runs the chat popup as an Avalonia panel. Its contents come from a ChatModel and
 * AppSettings: a header row of buttons, the message list, an attachment chip, a daily allowance
 * line, the input bar, a length menu, a header tooltip and a feedback screen. ModelChanged and
 * SettingsChanged take a changed property name and call only the Rebuild methods that depend on
 * it. RebuildAll redoes every part after a side, theme or name change. Cached keys (headerKey, and
 * a key per message row) let a rebuild skip work when nothing visible changed, and clearing them
 * forces fresh controls. Opening runs a spring and closing runs an eased fall; a 60 Hz
 * DispatcherTimer steps both, scaling and fading the content around the bubble's tail.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Easing = FenneFen.ChatEasing;

namespace FenneFen;

/// The chat popup: header, message list, input bar and its presentation animation state.
public sealed class ChatView : Panel
{
    /// <summary>
    /// Gap between the window edge and the bubble. TailAnchor assumes the content is 2 × 12 = 24
    /// smaller than the window in each direction, and the empty state reuses it as a vertical
    /// shift.
    /// </summary>
    public const double OuterPadding = 12;
    /// <summary>
    /// How far above the bottom padding the tail's point sits; only TailAnchor uses it.
    /// </summary>
    public const double TailFromBottom = 70;
    /// <summary>
    /// Width of the tail. RebuildAll reserves this much margin on the tail side, and EmptyState
    /// reuses it as spacing.
    /// </summary>
    public const double TailWidth = 10;
    /// <summary>
    /// EmptyState compares a pill's label with this text to decide between a screen capture and an
    /// ordinary send.
    /// </summary>
    public const string LookSuggestion = "Look at my screen";
    public const string AiLine = "FenneFen is an AI, not a person.";

    /// Shown in the empty chat, before anything is sent.
    public const string Disclosure =
        "What you send goes to an outside AI service to write my answers. " +
        "Keep private things out of chat.";

    /// <summary>
    /// One pill per entry, in this order. Each pill's Tag is its text, which is what TapSuggestion
    /// matches on.
    /// </summary>
    public static readonly string[] Suggestions = { LookSuggestion, "Quiz me on what I'm studying", "Check my answer before I submit" };

    private readonly ChatModel model;
    public ChatModel Model => model;
    private readonly AppSettings settings;
    private readonly BubbleBackground background;
    private readonly Grid column;
    private readonly Panel headerHost;
    private readonly Border ruleLine;
    private readonly ScrollViewer scroll;
    private readonly StackPanel list;
    private readonly Panel chipHost;
    private readonly TextBlock allowance;
    private readonly Border inputBar;
    private readonly TextBlock aiLine;
    private readonly TextBox inputField;
    private readonly CircleButton cameraButton;
    public Control CameraButton => cameraButton;
    private readonly CircleButton sendButton;
    public Control NewChatButton { get; private set; }
    public Control LengthButton { get; private set; }
    public Control ShopButton { get; private set; }
    public Control ArcadeButton { get; private set; }
    public Control SettingsButton { get; private set; }
    private readonly Panel menuLayer;
    private readonly Canvas tipLayer;
    private readonly Panel content;
    private readonly ScaleTransform scaleTransform;
    /// <summary>
    /// Per message Id, the RowKey the row was built with and the built control. RebuildList reuses
    /// the control while the key is unchanged. ThemeChanged and NameChanged clear this so that
    /// every row is rebuilt.
    /// </summary>
    private readonly Dictionary<Guid, (string key, Control view)> rows = new();
    /// <summary>
    /// Feedback drafts per message Id, so text typed into an open reply form survives a rebuild of
    /// its row. RebuildList prunes every entry except the one for model.Feedback.FormID.
    /// </summary>
    private readonly Dictionary<Guid, ReplyFeedbackDraft> drafts = new();
    private readonly Panel feedbackHost;
    private readonly Panel innerHost;
    /// <summary>
    /// Built once and reused while the chat stays empty. It is set back to null when messages
    /// appear or the theme or name changes.
    /// </summary>
    private Control? emptyState;
    /// <summary>
    /// Replaced when the hidden-message count or the theme changes; null while nothing is hidden.
    /// </summary>
    private EarlierMessagesButton? earlierButton;
    /// <summary>
    /// The HeaderKey the current header was built from. Null forces the next RebuildHeader to
    /// build.
    /// </summary>
    private string? headerKey;
    private ThemeVariant? builtVariant;
    private ChatTheme? theme;
    private string petName;
    /// <summary>
    /// Last length and effort seen by SettingsChanged. The model is told about a change only when a
    /// new value differs from these.
    /// </summary>
    private ResponseLength shownLength;
    private AnswerEffort shownEffort;
    /// <summary>
    /// Hover state reported by the length menu card. It is passed back in on every RebuildMenu so a
    /// rebuild keeps the highlight.
    /// </summary>
    private ResponseLength? hoveredLength;
    private AnswerEffort? hoveredEffort;
    private DispatcherTimer? animationTimer;
    /// <summary>
    /// Fade-ins for rows, chips and the feedback screen run only while this is true.
    /// </summary>
    private bool loaded;
    public ScrollViewer Scroller => scroll;
    public TextBox Field => inputField;
    public StackPanel MessageList => list;

    /// The scale factor the open/close animation drives: 0 … 1, above 1
    /// while overshooting.
    public double Presentation { get => presentation; }
    /// <summary>
    /// Current scale driver, and its rate of change while the spring runs.
    /// </summary>
    double presentation;
    double velocity;
    /// <summary>
    /// At most one of springing and closing is true. When both are false, StepAnimation stops the
    /// timer.
    /// </summary>
    bool springing;
    /// <summary>
    /// Value the close started from, and seconds elapsed since then; StepAnimation eases from
    /// closeFrom down to 0.
    /// </summary>
    double closeFrom;
    double closeElapsed;
    bool closing;
    /// <summary>
    /// The pending hover delay for header tooltips; only the latest one may show a tip.
    /// </summary>
    DispatcherTimer? tipTimer;

    /// <summary>
    /// True between StartAnimation and StopAnimation, since the timer field is non-null only in
    /// that span.
    /// </summary>
    public bool IsAnimating => animationTimer != null;

    /// <summary>
    /// Builds the fixed parts once: the bubble body, and over it a column of header, rule, message
    /// list, attachment chip, allowance line, input bar and AI line, with the menu, feedback and
    /// tip layers above the column. Changes from the model, the feedback state, the settings, the
    /// name, the look and the theme variant then rebuild only the parts that show them.
    /// </summary>
    public ChatView(ChatModel model, AppSettings? settings = null)
    {
        this.model = model;
        this.settings = settings ?? AppSettings.Shared;
        petName = PetName.Current;
        shownLength = this.settings.ResponseLength;
        shownEffort = this.settings.AnswerEffort;

        background = new BubbleBackground();
        headerHost = new Panel { Margin = new Thickness(12, 10, 12, 8) };
        ruleLine = new Border { Height = 1 };
        list = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10) };
        scroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        chipHost = new Panel { Margin = new Thickness(12, 0, 12, 6), IsVisible = false };
        allowance = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        inputField = new TextBox();
        foreach (var state in new[] { "", ":pointerover", ":focus" }) inputField.Styles.Add(PlainFieldStyle(state));
        cameraButton = new CircleButton(28);
        sendButton = new CircleButton(28);
        inputBar = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(6, 4), Margin = new Thickness(12, 0, 12, 4) };
        aiLine = new TextBlock { Text = AiLine, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        column = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto") };
        Control[] parts = [headerHost, ruleLine, scroll, chipHost, allowance, inputBar, aiLine];
        for (var row = 0; row < parts.Length; row++)
        {
            Grid.SetRow(parts[row], row);
            column.Children.Add(parts[row]);
        }
        menuLayer = new Panel { IsHitTestVisible = false };
        feedbackHost = new Panel { IsVisible = false };
        tipLayer = new Canvas { IsHitTestVisible = false };
        innerHost = new Panel();
        innerHost.Children.Add(column);
        innerHost.Children.Add(menuLayer);
        innerHost.Children.Add(feedbackHost);
        innerHost.Children.Add(tipLayer);
        scaleTransform = new ScaleTransform(1, 1);
        content = new Panel { Margin = new Thickness(OuterPadding), RenderTransform = scaleTransform };
        content.Children.Add(background);
        content.Children.Add(innerHost);
        Children.Add(content);
        BuildInput();

        model.PropertyChanged += (_, e) => ModelChanged(e.PropertyName);
        model.Feedback.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ReplyFeedback.ScreenOpen)) RebuildFeedbackScreen();
            else RebuildList();
        };
        this.settings.PropertyChanged += (_, e) => SettingsChanged(e.PropertyName);
        PetName.DidChange += NameChanged;
        GameProgress.Shared.PropertyChanged += (_, _) =>
        {
            if (GameProgress.Shared.ShownLook != theme?.Look) ThemeChanged();
        };
        if (Application.Current is { } app) app.ActualThemeVariantChanged += VariantChanged;
        AttachedToVisualTree += (_, _) => loaded = true;
        ThemeChanged();
        RebuildFeedbackScreen();
        ApplyPresentation();
    }

    /// <summary>
    /// Style for the TextBox template's PART_BorderElement: transparent background, no border, no
    /// border brush, so the theme's box chrome disappears. Passing ":pointerover" or ":focus" adds
    /// that pseudo-class to the selector; any other string matches the plain state.
    /// </summary>
    static Style PlainFieldStyle(string state)
    {
        var style = new Style(x =>
        {
            Selector template = x.OfType<TextBox>();
            if (state == ":pointerover") template = template.Class(":pointerover");
            if (state == ":focus") template = template.Class(":focus");
            return template.Template().OfType<Border>().Name("PART_BorderElement");
        });
        style.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
        return style;
    }

    void VariantChanged(object? sender, EventArgs e) => ThemeChanged();

    /// <summary>
    /// Records the active variant, builds a ChatTheme from the current look, and drops the cached
    /// rows, empty state and header key so every part is rebuilt in the new colours.
    /// </summary>
    internal void ThemeChanged()
    {
        builtVariant = Application.Current?.ActualThemeVariant;
        theme = new ChatTheme(GameProgress.Shared.ShownLook);
        rows.Clear();
        earlierButton = null;
        emptyState = null;
        headerKey = null;
        RebuildAll();
    }

    /// <summary>
    /// The name appears in the header, the placeholders, the empty state and the tooltips, so all
    /// caches are dropped and everything is rebuilt.
    /// </summary>
    internal void NameChanged()
    {
        petName = PetName.Current;
        rows.Clear();
        emptyState = null;
        headerKey = null;
        RebuildAll();
    }

    /// <summary>
    /// Lays out the bubble for its side, then rebuilds every part. A bubble on the right gets its
    /// tail on the left, so Side Right gives a margin of (10, 0, 0, 0) and TailOnLeft = true.
    /// </summary>
    void RebuildAll()
    {
        var right = model.Side == BubbleSide.Right;
        innerHost.Margin = new Thickness(right ? TailWidth : 0, 0, right ? 0 : TailWidth, 0);
        background.TailOnLeft = right;
        background.Theme = theme!;
        background.InvalidateVisual();
        // Scaling runs around the tail's point, so opening grows out of the tail.
        content.RenderTransformOrigin = TailAnchor(right);

        ruleLine.Background = ChatTheme.Brush(theme!.Rule);
        allowance.Foreground = ChatTheme.Brush(ChatTheme.Secondary);
        allowance.FontFamily = ChatFonts.System;
        aiLine.Foreground = ChatTheme.Brush(ChatTheme.Secondary);
        aiLine.FontFamily = ChatFonts.System;

        // Theme colours are not part of HeaderKey, so the key is cleared here to force a header
        // rebuild.
        headerKey = null;
        RebuildHeader();
        RebuildList();
        RebuildChip();
        RebuildAllowance();
        RefreshInput();
        RebuildMenu();
        RebuildTip();
    }

    /// <summary>
    /// Maps a changed ChatModel property name to the parts that show it. IsBusy touches the header
    /// (typing status), the input (send turns into stop) and the list (row actions). Scrolling is
    /// posted at Background priority so it runs after the pending layout of new rows. Names not
    /// listed are ignored.
    /// </summary>
    void ModelChanged(string? name)
    {
        switch (name)
        {
            case nameof(ChatModel.Messages):
                RebuildList();
                RebuildHeader();
                break;
            case nameof(ChatModel.IsBusy):
                RebuildHeader();
                RefreshInput();
                RebuildList();
                break;
            case nameof(ChatModel.Side): RebuildAll(); break;
            case nameof(ChatModel.FocusToken): FocusSoon(); break;
            case nameof(ChatModel.LengthMenuOpen):
                RebuildHeader();
                RebuildMenu();
                break;
            case nameof(ChatModel.HeaderTip): RebuildTip(); break;
            case nameof(ChatModel.Attachments):
                RebuildChip();
                RefreshInput();
                break;
            case nameof(ChatModel.IsCapturing):
            case nameof(ChatModel.Input):
                RefreshInput();
                break;
            case nameof(ChatModel.AnswersLeft): RebuildAllowance(); break;
            case nameof(ChatModel.ScrollToken):
                Dispatcher.UIThread.Post(ScrollToBottom, DispatcherPriority.Background);
                break;
            case nameof(ChatModel.ShownLimit): RebuildList(); break;
            case nameof(ChatModel.KeepInView):
                Dispatcher.UIThread.Post(ScrollKeptIntoView, DispatcherPriority.Background);
                break;
        }
    }

    /// <summary>
    /// A length change is passed to the model only when it differs from shownLength; effort is
    /// handled the same way against shownEffort. A null name means everything may have changed, so
    /// it takes the same path as the tier and visibility settings and rebuilds the header, the list
    /// and the menu.
    /// </summary>
    void SettingsChanged(string? name)
    {
        switch (name)
        {
            case nameof(AppSettings.ResponseLength):
                if (settings.ResponseLength != shownLength)
                {
                    shownLength = settings.ResponseLength;
                    model.NoteLengthChange(shownLength);
                }
                RebuildHeader();
                RebuildMenu();
                break;
            case nameof(AppSettings.AnswerEffort):
                var effort = settings.AnswerEffort;
                if (effort != shownEffort) model.NoteEffortChange(effort);
                shownEffort = effort;
                RebuildMenu();
                break;
            case nameof(AppSettings.PremiumTier):
            case nameof(AppSettings.HideFromScreenShare):
            case nameof(AppSettings.CritterInvisible):
            case null:
                shownEffort = settings.AnswerEffort;
                RebuildHeader();
                RebuildList();
                RebuildMenu();
                break;
        }
    }

    // MARK: Views

    public static string AllowanceText(int left) => left switch
    {
        0 => "No answers left today",
        1 => "1 answer left today",
        _ => left + " answers left today",
    };

    /// <summary>
    /// True when neither optional toggle appears; the header buttons then get 3 px spacing instead
    /// of 1 and are built in their roomy form.
    /// </summary>
    bool Roomy => !settings.CanHideFromScreenShare && !settings.CanMakeCritterInvisible;

    /// <summary>
    /// Joins every value the header shows with "|", so any change yields a different string and
    /// RebuildHeader knows it must build.
    /// </summary>
    string HeaderKey() =>
        $"{model.Messages.Count > 0}|{model.IsBusy}|{model.LengthMenuOpen}|{settings.ResponseLength.Title}|" +
        $"{settings.CanHideFromScreenShare}|{settings.HidesFromScreenShare}|{settings.CanMakeCritterInvisible}|{settings.CritterInvisible}|{petName}";

    /// <summary>
    /// The built header row, or null before the first build.
    /// </summary>
    internal Control? HeaderRow => headerHost.Children.Count > 0 ? headerHost.Children[0] : null;

    /// <summary>
    /// Returns early when the key matches and a row exists. Otherwise it builds a DockPanel: the
    /// right-docked button group first, then the left-docked avatar, and last the titles, which
    /// fill the remaining width because LastChildFill is true. The public button properties are
    /// reassigned on each build so they point at the controls on screen.
    /// </summary>
    void RebuildHeader()
    {
        var key = HeaderKey();
        if (key == headerKey && headerHost.Children.Count > 0) return;
        headerKey = key;

        var row = new DockPanel { LastChildFill = true };

        var buttonGroup = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = Roomy ? 3 : 1, VerticalAlignment = VerticalAlignment.Center };
        // The tooltip text flips with the current hide state; the click toggles the setting, which
        // comes back through SettingsChanged and rebuilds this row.
        if (settings.CanHideFromScreenShare)
        {
            var hidden = settings.HidesFromScreenShare;
            var label = hidden ? "Show in screen shares again" : "Hide from screen sharing";
            buttonGroup.Children.Add(Tipped(new HeaderGlyphButton(
                "Hide from screen sharing",
                hidden,
                theme!.Tint,
                color => new ChatIcon(ChatIconKind.VideoSlash, 14, color),
                () => settings.HideFromScreenShare = !settings.HideFromScreenShare),
                label));
        }
        if (settings.CanMakeCritterInvisible)
        {
            var invisible = settings.CritterInvisible;
            var label = invisible ? "Show " + petName + " again" : "Make " + petName + " invisible";
            buttonGroup.Children.Add(Tipped(new HeaderGlyphButton(
                label,
                invisible,
                theme!.Tint,
                color => new EyeOffGlyph(1.5, color),
                () => settings.CritterInvisible = !settings.CritterInvisible),
                label));
        }
        // Disabled when there are no messages. Clearing is followed by a focus call so the user
        // can type straight away.
        var newChat = new HeaderButton(ChatIconKind.SquarePencil, Roomy, "New chat", () => { model.Clear(); FocusInput(); })
        {
            IsEnabled = model.Messages.Count > 0,
        };
        NewChatButton = newChat;
        ShopButton = new HeaderButton(ChatIconKind.Storefront, Roomy, "Shop", () => model.OnOpenShop?.Invoke());
        ArcadeButton = new HeaderButton(ChatIconKind.GameController, Roomy, "Games", () => model.OnOpenGames?.Invoke());
        SettingsButton = new HeaderButton(ChatIconKind.Gear, Roomy, "Settings", model.OpenSettings);
        buttonGroup.Children.Add(Tipped(newChat, "New chat"));
        buttonGroup.Children.Add(Tipped(ShopButton, "Open the Shop"));
        buttonGroup.Children.Add(Tipped(ArcadeButton, "Open the Arcade"));
        buttonGroup.Children.Add(Tipped(SettingsButton, "Settings"));
        buttonGroup.Children.Add(Tipped(new HeaderButton(ChatIconKind.XMark, Roomy, "Close chat", () => model.RequestClose()), "Close chat"));
        DockPanel.SetDock(buttonGroup, Dock.Right);
        row.Children.Add(buttonGroup);

        var avatar = new ChatAvatar(32, theme!) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);

        var name = new TextBlock
        {
            Text = petName,
            FontFamily = ChatFonts.System,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = ChatTheme.Brush(ChatTheme.Label),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };
        var status = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        // The dot uses the tint colour while busy and green otherwise.
        status.Children.Add(new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = ChatTheme.Brush(model.IsBusy ? theme!.Tint : Color.FromRgb(52, 199, 89)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // While busy, "typing…" replaces the length button, so the menu cannot be opened
        // mid-answer.
        if (model.IsBusy)
        {
            status.Children.Add(new TextBlock
            {
                Text = "typing…",
                FontFamily = ChatFonts.System,
                FontSize = 11,
                Foreground = ChatTheme.Brush(ChatTheme.Secondary),
            });
        }
        else
        {
            status.Children.Add(LengthMenuButton());
        }
        var titles = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(name);
        titles.Children.Add(status);
        row.Children.Add(titles);

        headerHost.Children.Clear();
        headerHost.Children.Add(row);
    }

    /// <summary>
    /// Shows the current length title and a chevron, which turns 180° and takes the tint colour
    /// while the menu is open. The −5 left margin cancels the border's 5 px padding so the text
    /// lines up with the name above. It also sets LengthButton to this control.
    /// </summary>
    Control LengthMenuButton()
    {
        var open = model.LengthMenuOpen;
        var color = open ? theme!.Tint : ChatTheme.Secondary;

        var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(new TextBlock
        {
            Text = settings.ResponseLength.Title,
            FontFamily = ChatFonts.System,
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = ChatTheme.Brush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new ChatIcon(ChatIconKind.ChevronDown, 8, color)
        {
            RenderTransform = new RotateTransform(open ? 180 : 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var button = new PlainButton(new Border
        {
            Child = content,
            Padding = new Thickness(5, 2),
            CornerRadius = new CornerRadius(6),
            Background = ChatTheme.Brush(theme!.Tint.Opacity(open ? 0.12 : 0)),
        }, () => model.LengthMenuOpen = !model.LengthMenuOpen)
        {
            Margin = new Thickness(-5, 0, 0, 0),
        };
        ToolTip.SetTip(button, "Choose the answer length");
        AutomationProperties.SetName(button, "Choose the answer length");
        LengthButton = button;
        return button;
    }

    /// <summary>
    /// Shows a tooltip after a 0.4 s hover. Each enter stops the previous timer and starts a new
    /// one; the tick checks that it is still the current tipTimer, so a superseded timer does
    /// nothing. Exit clears the tip only if it belongs to this button. A press, caught in the
    /// tunnel phase before the button handles it, hides any tip.
    /// </summary>
    Control Tipped(Control button, string text)
    {
        button.PointerEntered += (_, _) =>
        {
            tipTimer?.Stop();
            DispatcherTimer? pending = null;
            pending = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.4) };
            pending.Tick += (_, _) =>
            {
                pending.Stop();
                if (tipTimer != pending) return;
                tipTimer = null;
                // The frame is in innerHost coordinates, which RebuildTip uses for placement. If
                // the point cannot be translated, no tip is shown.
                if (button.TranslatePoint(new Point(0, 0), innerHost) is { } at)
                    model.HeaderTip = new HeaderTip(text, new Rect(at, button.Bounds.Size));
            };
            tipTimer = pending;
            pending.Start();
        };
        button.PointerExited += (_, _) =>
        {
            tipTimer?.Stop();
            tipTimer = null;
            if (model.HeaderTip?.Text == text) model.HeaderTip = null;
        };
        button.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            tipTimer?.Stop();
            tipTimer = null;
            model.HeaderTip = null;
        }, RoutingStrategies.Tunnel);
        return button;
    }

    /// <summary>
    /// Sets the tip directly; it is drawn when ModelChanged receives HeaderTip.
    /// </summary>
    public void ShowTip(HeaderTip tip) => model.HeaderTip = tip;

    /// <summary>
    /// Measures the box at up to 240 px, then right-aligns it 6 px past the button's right edge,
    /// kept inside innerHost minus 8 px and not left of 0. Example: frame right 300, host width
    /// 290, box width 120 gives room 282, so left = min(306, 282) − 120 = 162. Before layout, the
    /// host width is 0 and the frame edge is used instead.
    /// </summary>
    void RebuildTip()
    {
        tipLayer.Children.Clear();
        var tip = model.HeaderTip;
        if (tip == null) return;
        var box = new PixelPanelBox(
            new TextBlock
            {
                Text = tip.Text,
                FontFamily = ChatFonts.System,
                FontSize = 11,
                Foreground = ChatTheme.Brush(ChatTheme.Label),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
            },
            theme!.Paper,
            ArcadeColor.Outline,
            false,
            true,
            1.5)
        { Padding = new Thickness(8, 5), MaxWidth = 240 };
        box.Measure(new Size(240, double.PositiveInfinity));
        var room = innerHost.Bounds.Width > 0 ? innerHost.Bounds.Width - 8 : tip.Frame.Right + 6;
        Canvas.SetLeft(box, Math.Max(0, Math.Min(tip.Frame.Right + 6, room) - box.DesiredSize.Width));
        Canvas.SetTop(box, tip.Frame.Bottom + 6);
        tipLayer.Children.Add(box);
    }

    /// <summary>
    /// The layer takes hits only while the menu is open, so a closed menu never blocks clicks.
    /// Picking a length or an effort writes the setting and closes the menu 0.12 s later. The hover
    /// callback stores the hovered pair for later rebuilds. The last callback closes the menu,
    /// clears hover and opens the feedback screen.
    /// </summary>
    void RebuildMenu()
    {
        menuLayer.Children.Clear();
        menuLayer.IsHitTestVisible = model.LengthMenuOpen;
        if (!model.LengthMenuOpen) return;

        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) }; // alpha ~0 catches clicks
        scrim.PointerPressed += (_, e) => { CloseLengthMenu(); e.Handled = true; };
        menuLayer.Children.Add(scrim);
        var card = new LengthMenuCard(settings.ResponseLength, settings.AnswerEffort, hoveredLength, hoveredEffort, length =>
        {
            settings.ResponseLength = length;
            DispatcherTimer.RunOnce(CloseLengthMenu, TimeSpan.FromSeconds(0.12));
        }, effort =>
        {
            settings.AnswerEffort = effort;
            DispatcherTimer.RunOnce(CloseLengthMenu, TimeSpan.FromSeconds(0.12));
        }, (length, effort) => { hoveredLength = length; hoveredEffort = effort; }, () =>
        {
            model.LengthMenuOpen = false;
            hoveredLength = null;
            hoveredEffort = null;
            model.Feedback.ScreenOpen = true;
        })
        {
            Margin = new Thickness(34, 50, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        menuLayer.Children.Add(card);
    }

    /// <summary>
    /// Also clears hover so the next opening starts without a highlight, and returns focus to the
    /// field.
    /// </summary>
    public void CloseLengthMenu()
    {
        model.LengthMenuOpen = false;
        hoveredLength = null;
        hoveredEffort = null;
        FocusInput();
    }

    /// <summary>
    /// While the screen is open, every conversation control below it keeps Tab inside itself and
    /// ignores pointer hits. Closing restores Continue navigation and hit-testing. The note gets
    /// focus 0.05 s later, after the new screen has been added.
    /// </summary>
    void RebuildFeedbackScreen()
    {
        feedbackHost.Children.Clear();
        feedbackHost.IsVisible = model.Feedback.ScreenOpen;
        // Keep the conversation controls out of reach while the screen is up.
        foreach (var control in new Control[] { scroll, chipHost, allowance, inputBar, aiLine })
        {
            KeyboardNavigation.SetTabNavigation(control, model.Feedback.ScreenOpen
                ? KeyboardNavigationMode.Contained : KeyboardNavigationMode.Continue);
            control.IsHitTestVisible = !model.Feedback.ScreenOpen;
        }
        if (!model.Feedback.ScreenOpen) return;
        var screen = new FeedbackScreen(model.ChatMessageCount, theme!,
            () => { model.Feedback.ScreenOpen = false; FocusInput(); },
            model.SubmitGeneralFeedback, "", false);
        if (loaded) FadeIn(screen);
        feedbackHost.Children.Add(screen);
        DispatcherTimer.RunOnce(() => screen.Note.Focus(), TimeSpan.FromSeconds(0.05));
    }

    /// <summary>
    /// Null when the feedback screen is closed.
    /// </summary>
    public FeedbackScreen? ShownFeedbackScreen => feedbackHost.Children.OfType<FeedbackScreen>().FirstOrDefault();

    /// <summary>
    /// Holds every input that changes how a row looks. chatCount counts only while that row's
    /// feedback form is open, so other rows keep their key as the count grows. Image lengths are
    /// included instead of the images themselves.
    /// </summary>
    string RowKey(ChatMessage message, ReplyActions? actions, int chatCount) =>
        $"{actions}|{(actions?.FormOpen == true ? chatCount : 0)}|{message.Role}|{message.Text}|{message.IsNotice}|{message.IsMarker}|" +
        $"{message.Action}|{message.Stopped}|{message.HadScreenshots}|" +
        $"{string.Join(",", message.Images.Select(image => image.Length))}|" +
        $"{(message.Action == ChatAction.Retry && model.CanRetry(message.Id))}|{settings.PremiumTier != PremiumTier.Premium}";

    /// Keeps each unchanged message's row across rebuilds and only touches the
    /// panel's children from the first difference on.
    void RebuildList()
    {
        // Only fade in new rows when the popup is loaded and presented; rows built while hidden
        // appear at once.
        bool presented = loaded && model.IsPresented;
        var entries = new List<Control>();

        if (model.Messages.Count == 0)
        {
            emptyState ??= EmptyState();
            entries.Add(emptyState);
        }
        else
        {
            emptyState = null;
        }

        if (model.HiddenCount > 0)
        {
            var count = model.HiddenCount;
            // Rebuilt only when the count changes or the cache was cleared, so the same control stays in the list
            // otherwise.
            if (earlierButton?.Count != count)
                earlierButton = new EarlierMessagesButton(count, theme!, model.ShowEarlier);
            entries.Add(earlierButton);
        }
        else
        {
            earlierButton = null;
        }

        var seen = new HashSet<Guid>();
        var latestReply = ReplyFeedback.LatestReply(model.Messages, model.StreamingID);
        var chatCount = model.ChatMessageCount;
        // Only the draft for the open form is kept; drafts for all other messages are dropped.
        foreach (var stale in drafts.Keys.Where(id => model.Feedback.FormID != id).ToList()) drafts.Remove(stale);

        foreach (var message in model.ShownMessages)
        {
            seen.Add(message.Id);
            var actions = model.Feedback.Actions(message, model.StreamingID, latestReply);
            var key = RowKey(message, actions, chatCount);
            // Same key means nothing visible changed, so the existing control is reused and its
            // place in the list is kept.
            if (rows.TryGetValue(message.Id, out var cached) && cached.key == key)
            {
                entries.Add(cached.view);
                continue;
            }
            var fresh = !rows.ContainsKey(message.Id);
            var retry = message.Action == ChatAction.Retry && model.CanRetry(message.Id);
            ReplyFeedbackDraft? draft = null;
            if (actions?.FormOpen == true)
            {
                // Reuses the held draft so typed text survives a rebuild; otherwise a new draft is
                // stored.
                draft = drafts.TryGetValue(message.Id, out var held) ? held : new ReplyFeedbackDraft();
                drafts[message.Id] = draft;
            }
            // The first action callback also returns focus to the field; the second only performs
            // the action.
            var row = new MessageRow(message, retry, settings.PremiumTier != PremiumTier.Premium, theme!, action =>
            {
                model.Perform(action, message.Id);
                FocusInput();
            }, actions, chatCount, action => model.Perform(action, message.Id), draft);
            if (fresh && presented) FadeIn(row); // only a newly built bubble may fade in
            rows[message.Id] = (key, row);
            entries.Add(row);
        }
        // Forget rows whose messages are no longer shown, so the cache cannot grow past the shown
        // list.
        foreach (var id in rows.Keys.Where(id => !seen.Contains(id)).ToList()) rows.Remove(id);

        // Update in place: only where the entries differ from the panel's
        // children, split at the common prefix.
        int prefix = 0;
        while (prefix < entries.Count && prefix < list.Children.Count && list.Children[prefix] == entries[prefix]) prefix++;
        // Example: children [A, B, C] and entries [A, B, D, E] give prefix 2, so C is removed and
        // D and E are added, while A and B stay untouched.
        if (prefix < list.Children.Count) list.Children.RemoveRange(prefix, list.Children.Count - prefix);
        for (int index = prefix; index < entries.Count; index++) list.Children.Add(entries[index]);
    }

    /// <summary>
    /// Over 0.22 s with ease-out, opacity goes from 0 to 1 while the control slides up from 8 px
    /// below. It replaces the control's RenderTransform and stops its timer at t = 1.
    /// </summary>
    static void FadeIn(Control row)
    {
        var shift = new TranslateTransform(0, 8);
        row.RenderTransform = shift;
        row.Opacity = 0;
        var start = DateTime.UtcNow;
        DispatcherTimer? timer = null;
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60), DispatcherPriority.Render, (_, _) => { });
        timer.Tick += (_, _) =>
        {
            var t = Math.Min(1, (DateTime.UtcNow - start).TotalSeconds / 0.22);
            var eased = Easing.EaseOut(t);
            row.Opacity = eased;
            shift.Y = 8 * (1 - eased);
            if (t >= 1) timer?.Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// Builds the avatar flanked by two motifs: the left one lifted 14 px, the right one mirrored
    /// with ScaleX −1 and lowered by OuterPadding. Below come the greeting, a hint, the disclosure
    /// and the suggestion pills.
    /// </summary>
    Control EmptyState()
    {
        var skin = theme!.Look.Skin;
        var ears = new CritterMotifView(skin.Species, skin.Palette)
        {
            Opacity = 0.8,
            RenderTransform = new TranslateTransform(0, -14),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var right = new CritterMotifView(skin.Species, skin.Palette) { Opacity = 0.8 };
        right.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(-1, 1), new TranslateTransform(0, OuterPadding) },
        };
        right.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, TailWidth, 0, 0),
        };
        row.Children.Add(ears);
        row.Children.Add(new ChatAvatar(64, theme, drawEars: true));
        row.Children.Add(right);
        var copy = new StackPanel { Spacing = TailWidth, HorizontalAlignment = HorizontalAlignment.Stretch };
        copy.Children.Add(row);
        copy.Children.Add(new TextBlock
        {
            Text = "Hi, I'm " + petName + ".",
            FontFamily = ChatFonts.System,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = ChatTheme.Brush(ChatTheme.Label),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        copy.Children.Add(new TextBlock
        {
            Text = "Type a question, or I can look at your screen.",
            FontFamily = ChatFonts.System,
            FontSize = 12,
            Foreground = ChatTheme.Brush(ChatTheme.Secondary),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        // What is typed goes to an outside AI service, so say so before
        // anything is sent.
        copy.Children.Add(new TextBlock
        {
            Text = Disclosure,
            FontFamily = ChatFonts.System,
            FontSize = 11,
            Foreground = ChatTheme.Brush(ChatTheme.Secondary),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        var suggestions = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var suggestion in Suggestions)
        {
            // Each pill is fixed at 220 px wide and trims long text with an ellipsis.
            var label = suggestion;
            var pill = new Border
            {
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = ChatFonts.System,
                    FontSize = 12,
                    FontWeight = FontWeight.Medium,
                    Foreground = ChatTheme.Brush(theme!.Tint),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                Padding = new Thickness(12, 6),
                MaxWidth = 220,
                Width = 220,
                CornerRadius = new CornerRadius(13),
                Background = ChatTheme.Brush(theme.Tint.Opacity(0.1)),
                BorderBrush = ChatTheme.Brush(theme.Tint.Opacity(0.35)),
                BorderThickness = new Thickness(1),
            };
            suggestions.Children.Add(new PlainButton(pill, () =>
            {
                // The look pill starts a screen capture with its label as the prompt; every other
                // pill puts its text in the input and sends it.
                if (label == LookSuggestion) model.CaptureScreen(label);
                else { model.Input = label; model.Send(); }
                FocusInput();
            })
            {
                // TapSuggestion finds the pill through this tag.
                Tag = label,
            });
        }
        copy.Children.Add(suggestions);
        return copy;
    }

    /// Fires one of the suggestion pills, the way tapping it fires it.
    public void TapSuggestion(string text)
    {
        foreach (var button in this.GetLogicalDescendantsOf<PlainButton>())
        {
            if (Equals(button.Tag, text))
            {
                button.PerformClick();
                return;
            }
        }
    }

    /// <summary>
    /// Hidden and empty when there are no attachments; otherwise a single chip lists them all and
    /// removes through the model.
    /// </summary>
    void RebuildChip()
    {
        chipHost.Children.Clear();
        chipHost.IsVisible = model.Attachments.Count > 0;
        if (model.Attachments.Count == 0) return;
        var chip = new AttachmentChip(model.Attachments, theme!, model.RemoveAttachment);
        if (loaded) FadeIn(chip);
        chipHost.Children.Add(chip);
    }

    /// <summary>
    /// Hidden when AnswersLeft is null; the text is updated only when there is a count.
    /// </summary>
    void RebuildAllowance()
    {
        allowance.IsVisible = model.AnswersLeft != null;
        if (model.AnswersLeft is int left) allowance.Text = AllowanceText(left);
    }

    /// <summary>
    /// Syncs the field both ways. Typing writes to the model only when the text differs, and
    /// RefreshInput writes back only when the model differs, so neither side loops. Enter without
    /// Shift is caught in the tunnel phase, before the TextBox inserts a newline, and sends;
    /// Shift+Enter keeps the newline because AcceptsReturn is true. The camera docks left, send
    /// docks right, and the field, added last, fills the middle.
    /// </summary>
    void BuildInput()
    {
        inputField.AcceptsReturn = true;
        inputField.TextWrapping = TextWrapping.Wrap;
        inputField.MinLines = 1;
        inputField.MaxLines = 5;
        inputField.FontSize = 13;
        inputField.FontFamily = ChatFonts.System;
        inputField.Padding = new Thickness(0, 3);
        inputField.MinHeight = 0;
        inputField.Background = Brushes.Transparent;
        inputField.BorderThickness = new Thickness(0);
        inputField.VerticalAlignment = VerticalAlignment.Center;
        inputField.VerticalContentAlignment = VerticalAlignment.Center;
        inputField.Text = model.Input;
        inputField.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && (inputField.Text ?? "") != model.Input)
                model.Input = inputField.Text ?? "";
        };
        inputField.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                model.Send();
                FocusInput();
            }
        }, RoutingStrategies.Tunnel);
        inputField.GotFocus += (_, _) => { focusedInput = true; RefreshInput(); };
        inputField.LostFocus += (_, _) => { focusedInput = false; RefreshInput(); };

        cameraButton.Click += () => { model.CaptureScreen(); FocusInput(); };
        sendButton.Click += () =>
        {
            // Send doubles as Stop while an answer is being generated.
            if (model.IsBusy) model.Stop(); else model.Send();
            FocusInput();
        };

        var dock = new DockPanel { LastChildFill = true };
        cameraButton.VerticalAlignment = VerticalAlignment.Bottom;
        sendButton.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(cameraButton, Dock.Left);
        DockPanel.SetDock(sendButton, Dock.Right);
        cameraButton.Margin = new Thickness(0, 0, 6, 0);
        sendButton.Margin = new Thickness(6, 0, 0, 0);
        dock.Children.Add(cameraButton);
        dock.Children.Add(sendButton);
        dock.Children.Add(inputField);
        inputBar.Child = dock;
    }

    /// <summary>
    /// Drives the input bar's border: tint while focused, rule colour otherwise.
    /// </summary>
    bool focusedInput;

    /// <summary>
    /// Recomputes the field, the bar and both buttons from the model. The camera is disabled while
    /// capturing, while busy or when ShotsFull; it shows a spinner during capture and a different
    /// icon once shots are attached. Send stays enabled while busy, so it can stop, or when
    /// CanSend. It keeps full colour when disabled because DimWhenDisabled is false.
    /// </summary>
    void RefreshInput()
    {
        if ((inputField.Text ?? "") != model.Input) inputField.Text = model.Input;
        inputField.PlaceholderText = model.Attachments.Count == 0 ? "Message " + petName + "…" : "Ask about your screen…";
        inputField.Foreground = ChatTheme.Brush(ChatTheme.Label);
        inputField.PlaceholderForeground = ChatTheme.Brush(ChatTheme.Secondary);
        inputField.CaretBrush = ChatTheme.Brush(ChatTheme.Label);
        inputBar.Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.06));
        inputBar.BorderBrush = ChatTheme.Brush(focusedInput ? theme!.Tint.Opacity(0.55) : theme!.Rule.Opacity(0.7));

        var hasShots = model.Attachments.Count > 0;
        var full = model.ShotsFull;
        cameraButton.Fill = hasShots ? theme.Accent : theme.Tint.Opacity(0.13);
        cameraButton.Content = model.IsCapturing
            ? new Spinner(12, ChatTheme.Secondary)
            : new ChatIcon(hasShots ? ChatIconKind.PhotoBadgePlus : ChatIconKind.PhotoOnRectangle, 13,
                hasShots ? theme.OnAccent : theme.Tint);
        cameraButton.IsEnabled = !model.IsCapturing && !model.IsBusy && !full;
        var label = full ? "That's 4 screenshots, the most for one message"
            : hasShots ? "Add another screenshot" : "Show " + petName + " your screen";
        ToolTip.SetTip(cameraButton, label);
        AutomationProperties.SetName(cameraButton, label);

        var generating = model.IsBusy;
        var enabled = generating || model.CanSend;
        sendButton.Fill = enabled ? theme.Accent : ChatTheme.Secondary.Opacity(0.35);
        sendButton.Content = new ChatIcon(
            generating ? ChatIconKind.Stop : ChatIconKind.ArrowUp,
            11, enabled ? theme.OnAccent : Colors.White);
        sendButton.IsEnabled = enabled;
        sendButton.DimWhenDisabled = false;
        var sendLabel = generating ? "Stop" : "Send (Enter)";
        ToolTip.SetTip(sendButton, sendLabel);
        AutomationProperties.SetName(sendButton, sendLabel);
    }

    /// <summary>
    /// Does nothing while the feedback screen is open, so focus stays on that screen.
    /// </summary>
    public void FocusInput()
    {
        if (model.Feedback.ScreenOpen) return;
        inputField.Focus();
    }

    /// <summary>
    /// Returns the tail's point relative to the content. The x value reduces to exactly 0 (tail on
    /// left) or 1 (tail on right); y reduces to 1 − 70 / (height − 24). Example: a 500 px tall
    /// window gives y = 1 − 70/476 ≈ 0.853.
    /// </summary>
    static RelativePoint TailAnchor(bool tailOnLeft)
    {
        var s = ChatController.Size;
        // The tail's point as a fraction of the content, which is 24 smaller
        // than the window each way.
        var hf = tailOnLeft ? OuterPadding / s.Width : (s.Width - OuterPadding) / s.Width;
        var vf = (s.Height - OuterPadding - TailFromBottom) / s.Height;
        var horizontalSpan = s.Width - 24;
        var verticalSpan = s.Height - 24;
        var center = hf * s.Width - OuterPadding;
        var mid = vf * s.Height - OuterPadding;
        return new RelativePoint(center / horizontalSpan, mid / verticalSpan, RelativeUnit.Relative);
    }

    /// <summary>
    /// Waits 0.05 s before focusing.
    /// </summary>
    void FocusSoon() => DispatcherTimer.RunOnce(FocusInput, TimeSpan.FromSeconds(0.05));

    void ScrollToBottom() => scroll.ScrollToEnd();

    /// Scrolls so the kept message's top sits at the top of the view.
    void ScrollKeptIntoView()
    {
        if (model.KeepInView is not { } id || !rows.TryGetValue(id, out var entry)) return;
        if (entry.view.TranslatePoint(new Point(0, 0), list) is not { } top) return;
        scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, top.Y));
    }

    /// <summary>
    /// Stops any animation and jumps straight to fully open (1) or closed (0) with no velocity.
    /// </summary>
    public void SnapPresented(bool presented)
    {
        StopAnimation();
        presentation = presented ? 1 : 0;
        velocity = 0;
        ApplyPresentation();
    }

    /// <summary>
    /// With reduced motion it snaps. Opening springs from the current value and velocity, so
    /// reopening mid-close continues smoothly; closing eases down from wherever presentation is.
    /// </summary>
    public void AnimatePresented(bool presented)
    {
        if (Desktop.Current.ReduceMotion) { SnapPresented(presented); return; }
        if (presented)
        {
            springing = true;
            closing = false;
        }
        else
        {
            springing = false;
            closing = true;
            closeFrom = presentation;
            closeElapsed = 0;
        }
        StartAnimation();
    }

    /// <summary>
    /// Advances one frame of dt seconds. The spring integrates in substeps of at most 1/240 s,
    /// updating velocity before position; dt = 1/30 gives 8 steps. Because the spring is
    /// underdamped it overshoots above 1, and it settles once within 0.0005 of 1 with speed under
    /// 0.005. Closing runs 0.14 s of ease-in: from 1 at 0.07 s, t = 0.5 and presentation = 1 −
    /// EaseIn(0.5).
    /// </summary>
    public void StepAnimation(double dt)
    {
        if (springing)
        {
            double stiffness = Math.Pow(16.534698176788385, 2); // (2π / 0.38)²
            const double damping = 22.487189520432207;  // 2·0.68·2π / 0.38
            int steps = Math.Max(1, (int)Math.Ceiling(dt / (1.0 / 240)));
            double h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                double force = -stiffness * (presentation - 1) - damping * velocity;
                velocity += force * h;
                presentation += velocity * h;
            }
            if (Math.Abs(presentation - 1) < 0.0005 && Math.Abs(velocity) < 0.005)
            {
                presentation = 1;
                velocity = 0;
                springing = false;
            }
        }
        else if (closing)
        {
            closeElapsed += dt;
            var t = Math.Min(1, closeElapsed / 0.14);
            presentation = closeFrom * (1 - Easing.EaseIn(t));
            velocity = 0;
            if (t >= 1) { presentation = 0; closing = false; }
        }
        ApplyPresentation();
        // Both phases finished, so the timer is released and IsAnimating turns false.
        if (!springing && !closing) StopAnimation();
    }

    /// <summary>
    /// Does nothing if a timer already runs. Each tick measures real elapsed time with
    /// GameSession.Uptime and caps it at 1/30 s, so a stalled frame cannot jump the animation
    /// forward.
    /// </summary>
    void StartAnimation()
    {
        if (animationTimer != null) return;
        var last = GameSession.Uptime;
        animationTimer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60), DispatcherPriority.Render, (_, _) =>
        {
            var now = GameSession.Uptime;
            var nextDt = Math.Clamp(now - last, 0, 1.0 / 30);
            last = now;
            StepAnimation(nextDt);
        });
        animationTimer.Start();
    }

    void StopAnimation()
    {
        animationTimer?.Stop();
        animationTimer = null;
    }

    /// <summary>
    /// Scale maps 0 to 0.4 and 1 to 1.0; an overshoot of 1.05 gives 1.03. Opacity is clamped to 0 …
    /// 1 because the spring can pass outside that range.
    /// </summary>
    void ApplyPresentation()
    {
        var scale = 0.4 + 0.6 * presentation;
        scaleTransform.ScaleX = scale;
        scaleTransform.ScaleY = scale;
        content.Opacity = Math.Clamp(presentation, 0, 1);
    }

    /// Animates a window's opacity down to nothing, then runs `done`. The
    /// returned timer lets the caller stop it early once its window has gone.
    public DispatcherTimer FadeWindow(Window window, double duration, Action done)
    {
        var start = GameSession.Uptime;
        var from = window.Opacity;
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60), DispatcherPriority.Render, (_, _) => { });
        timer.Tick += (_, _) =>
        {
            var t = Math.Min(1, (GameSession.Uptime - start) / duration);
            window.Opacity = from * (1 - Easing.EaseInOut(t));
            if (t >= 1) { timer.Stop(); done(); }
        };
        timer.Start();
        return timer;
    }
}
