/*
 * Picks the prompt's title, detail line and buddy face from the notice kind by pattern matching.
 * Available, Downloading and Ready show the release version, UpToDate shows the running version,
 * and any other kind falls to the connection-failure wording.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The prompt itself: a title, a detail line and the buttons that fit the notice's kind.
/// </summary>
public sealed partial class UpdateNoticeView : PixelPanelBox
{
    public UpdateNoticeKind Kind { get; }
    public TextBlock DetailText { get; }
    public IReadOnlyList<PixelLabelButton> Buttons { get; }

    /// <summary>
    /// A release on offer gets Download and Later, a ready one Restart and Later, a download in
    /// progress no button, and the up-to-date and failed notices a single OK.
    /// </summary>
    public UpdateNoticeView(UpdateNoticeKind kind, Action<UpdateRelease> onDownload, Action<UpdateRelease> onLater,
        Action onDone, Action<UpdateRelease> onRestart)
        : base(null, raised: true)
    {
        Kind = kind;
        DetailText = new TextBlock
        {
            Text = Detail,
            FontFamily = ArcadeFonts.Body,
            FontSize = 11,
            Foreground = new SolidColorBrush(Arcade.InkSoft),
            MaxWidth = 240,
            TextWrapping = TextWrapping.Wrap,
        };
        Buttons = kind switch
        {
            UpdateNoticeKind.Available available =>
            [
                new PixelLabelButton("Download", action: () => onDownload(available.Release)),
                new PixelLabelButton("Later", PixelButtonKind.Secondary, action: () => onLater(available.Release)),
            ],
            UpdateNoticeKind.Ready ready =>
            [
                new PixelLabelButton("Restart", action: () => onRestart(ready.Release)),
                new PixelLabelButton("Later", PixelButtonKind.Secondary, action: () => onLater(ready.Release)),
            ],
            UpdateNoticeKind.Downloading => [],
            _ => [new PixelLabelButton("OK", action: onDone)],
        };
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        foreach (var button in Buttons) row.Children.Add(button);
        var text = new StackPanel { Spacing = 6, Children = { new PixelText(Title, 2, wrap: 240), DetailText, row } };
        Child = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Children = { new BuddySpriteView(Pose, 3, GameProgress.Shared.ShownLook), text },
        };
    }

    public string Title => Kind switch
    {
        UpdateNoticeKind.Available available => $"FenneFen {available.Release.Version.Text} is out",
        UpdateNoticeKind.Downloading downloading => $"Getting FenneFen {downloading.Release.Version.Text}",
        UpdateNoticeKind.Ready ready => $"FenneFen {ready.Release.Version.Text} is ready",
        UpdateNoticeKind.UpToDate => "You're up to date",
        _ => "Couldn't check just now",
    };

    public string Detail => Kind switch
    {
        UpdateNoticeKind.Available available => available.Release.Notes,
        UpdateNoticeKind.Downloading => "This takes a moment. You can keep playing.",
        UpdateNoticeKind.Ready => "Restart to finish updating. Your pet and coins stay.",
        UpdateNoticeKind.UpToDate upToDate => $"FenneFen {upToDate.Version.Text} is the newest version.",
        _ => "Check your connection and try again in a bit.",
    };

    /// <summary>The buddy's face for the notice: happy unless the check failed.</summary>
    public BuddyPose Pose => Kind is UpdateNoticeKind.Failed
        ? new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Small }
        : new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile, Blush = true };
}
