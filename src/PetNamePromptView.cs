/*
 * The naming window's content: the critter, a name box and a Done button. Done, or Enter in the
 * box, keeps the name only when PetName.Clean leaves something of it; an empty or unusable name
 * is refused with a hint and the window stays open.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace FenneFen;

public sealed class PetNamePromptView : StackPanel
{
    private readonly Action done;
    private readonly TextBox box;
    private readonly PixelText hint;

    public PetNamePromptView(bool renaming, Action done)
    {
        this.done = done;
        Spacing = 12;
        Margin = new Thickness(24);
        Children.Add(new PixelText(renaming ? "Rename your critter" : "Name your critter", 2, (Paint)ArcadeColor.Ink)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        Children.Add(new BuddySpriteView(new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile }, 5,
            GameProgress.Shared.ShownLook) { HorizontalAlignment = HorizontalAlignment.Center });
        box = new TextBox
        {
            Text = renaming ? PetName.Current : "",
            PlaceholderText = PetName.Fallback,
            MaxLength = PetName.MaxLength,
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Submit();
        };
        Children.Add(box);
        hint = new PixelText("Type a name first", 1.5, (Paint)ArcadeColor.Red) { IsVisible = false };
        Children.Add(hint);
        Children.Add(new PixelLabelButton("Done", PixelButtonKind.Primary, 2, 120, Submit)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        AttachedToVisualTree += (_, _) => box.Focus();
    }

    /// <summary>The name box, for typing into from code.</summary>
    public TextBox NameBox => box;

    public void Submit()
    {
        if (PetName.Clean(box.Text ?? "") is null)
        {
            hint.IsVisible = true;
            return;
        }
        PetName.Set(box.Text ?? "");
        done();
    }
}
