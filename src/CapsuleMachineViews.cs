/*
 * Builds a column with the animated stage on top, then draw buttons, an odds and completion
 * footer, a blocked-draw note and two pity bars, rebuilt from scratch on each Refresh. Button
 * states and labels are read from CapsuleShop.Shared at Refresh time, so the column reflects the
 * shop only as of the last call. A draw button runs Shop.Draw and hands the results to onDraw; the
 * odds button calls onOdds.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FenneFen.Shared.Models;

namespace FenneFen;

/// <summary>A draw button whose face sinks while it is pressed.</summary>
public sealed class CapsuleDrawButton : PixelButton
{
	readonly PixelTheme theme;

	public CapsuleDrawButton(Control content, PixelTheme theme, Action? action)
		: base(content, PixelButtonKind.Primary, PixelButtonTone.Normal, 2, action)
	{
		this.theme = theme;
	}

	public override void Render(DrawingContext context)
	{
		Size size = Bounds.Size;
		// Pressed, the face drops two Px while keeping its height; with Px 2 and a 40-unit button
		// it spans 0 to 36 at rest and 4 to 40 pressed.
		double depth = IsPressed ? Px : 0;
		Rect face = new(0, depth + depth, size.Width, size.Height - Px - Px);
		PixelDrawing.DrawPixelBox(context, face, Px, theme.Accent, null, true, theme.AccentLight, theme.AccentDeep, !IsPressed);
	}
}

/// <summary>
/// The machine and its controls together, so any host can show one identical widget.
/// </summary>
public sealed class CapsuleColumn : StackPanel
{
	/// <summary>
	/// The stage stays the first child; Refresh removes everything after it.
	/// </summary>
	readonly CapsuleStage stage = new() { HorizontalAlignment = HorizontalAlignment.Left };

	public CapsuleColumn()
	{
		Orientation = Orientation.Vertical;
		Spacing = 10;
		Margin = new Thickness(16);
		VerticalAlignment = VerticalAlignment.Top;
		Children.Add(stage);
	}

	public CapsuleStage Stage => stage;
	public CapsuleDrawButton? DrawOne { get; private set; }
	public CapsuleDrawButton? DrawBatch { get; private set; }
	public PixelLabelButton? OddsButton { get; private set; }

	/// <summary>Why a draw is blocked, shown under the buttons, or null.</summary>
	public string? Status { get; private set; }

	static CapsuleShop Shop => CapsuleShop.Shared;

	public void Refresh(LimitedMachine machine, bool animate, Action<List<CapsuleResult>> onDraw, Action onOdds)
	{
		stage.Machine = machine;
		stage.Visible = animate;
		while (Children.Count > 1)
			Children.RemoveAt(Children.Count - 1);
		// Cleared so callers never see buttons from an earlier Refresh; they stay null when there
		// is no event.
		DrawOne = null;
		DrawBatch = null;
		OddsButton = null;
		Status = null;

		// Without an event Footer adds no children, so this leaves an empty stage-width strip.
		if (Shop.Event is null)
		{
			Children.Add(Footer(machine, onOdds));
			return;
		}

		Children.Add(DrawButtons(machine, onDraw));
		Children.Add(Footer(machine, onOdds));
		// Built from the blocks on a single and a ten draw; the note shows only when it is
		// non-null, wrapped to at most two lines at stage width.
		Status = CapsuleRules.Reason(Shop.Block(machine, 1), 10, Shop.Block(machine, 10));
		if (Status is { } status)
		{
			Children.Add(new TextBlock
			{
				Text = status,
				FontFamily = ArcadeFonts.ArcadeBody,
				FontSize = 11,
				Foreground = PixelPaint.Brush(Arcade.InkSoft),
				TextWrapping = TextWrapping.Wrap,
				MaxLines = 2,
				Width = CapsuleStage.StageWidth,
				HorizontalAlignment = HorizontalAlignment.Left,
			});
		}
		Children.Add(Pity(machine));
	}

	Control DrawButtons(LimitedMachine machine, Action<List<CapsuleResult>> onDraw)
	{
		DockPanel oneFace = new() { Width = 180 };
		// A free label from the shop replaces the 150-coin price, on the single draw only.
		Control price = Shop.FreeLabel is { } free
			? new PixelText(free, 1.5, CapsuleInk.GoldInk, null, HorizontalAlignment.Left, null)
			: new PixelCoins(150, 1.5, "", CapsuleInk.GoldInk, false, 0, false);
		price.VerticalAlignment = VerticalAlignment.Center;
		DockPanel.SetDock(price, Dock.Right);
		oneFace.Children.Add(price);
		oneFace.Children.Add(new PixelText("Draw 1", 2, CapsuleInk.GoldInk, null, HorizontalAlignment.Left, null)
		{
			VerticalAlignment = VerticalAlignment.Center,
		});
		DrawOne = new CapsuleDrawButton(oneFace, CapsuleInk.GoldTheme, () => onDraw(Shop.Draw(machine, 1)))
		{
			// Enabled only when Shop.Block finds nothing stopping the draw, judged now and held
			// until the next Refresh.
			IsEnabled = Shop.Block(machine, 1) == null,
		};
		AutomationProperties.SetName(DrawOne, "Draw 1");

		int batch = 10;
		DockPanel batchFace = new() { Width = 180 };
		// The batch price is 150 per draw times 10, so 1500 coins.
		PixelCoins cost = new(150 * batch, 1.5, "", Colors.White, false, 0, false)
		{
			VerticalAlignment = VerticalAlignment.Center,
		};
		DockPanel.SetDock(cost, Dock.Right);
		batchFace.Children.Add(cost);
		batchFace.Children.Add(new PixelText($"Draw {batch}", 2, Colors.White, null, HorizontalAlignment.Left, null)
		{
			VerticalAlignment = VerticalAlignment.Center,
		});
		// The lambda captures this machine and batch, so a click draws 10 from the machine shown
		// at Refresh time.
		DrawBatch = new CapsuleDrawButton(batchFace, CapsuleInk.TealTheme, () => onDraw(Shop.Draw(machine, batch)))
		{
			IsEnabled = Shop.Block(machine, batch) == null,
		};
		AutomationProperties.SetName(DrawBatch, $"Draw {batch}");

		StackPanel buttons = new()
		{
			Orientation = Orientation.Vertical,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		buttons.Children.Add(DrawOne);
		buttons.Children.Add(DrawBatch);
		return buttons;
	}

	Control Footer(LimitedMachine machine, Action onOdds)
	{
		// LastChildFill is off so neither child stretches: the odds button docks right and the
		// badge docks left.
		DockPanel footer = new()
		{
			Width = CapsuleStage.StageWidth,
			HorizontalAlignment = HorizontalAlignment.Left,
			LastChildFill = false,
		};
		if (Shop.Event is { } capsuleEvent)
		{
			OddsButton = new PixelLabelButton("Odds", PixelButtonKind.Secondary, 1.5, null, onOdds)
			{
				VerticalAlignment = VerticalAlignment.Center,
			};
			DockPanel.SetDock(OddsButton, Dock.Right);
			footer.Children.Add(OddsButton);
			// The badge appears only when the shop reports the event complete for this machine,
			// and counts the event's items in it.
			if (Shop.IsComplete(capsuleEvent, machine))
			{
				PixelPanelBox done = new(
					new PixelText($"All {capsuleEvent.ItemsIn(machine).Length} collected!", 1, CapsuleInk.GoldInk, null, HorizontalAlignment.Left, null),
					CapsuleInk.CoinLight, CapsuleInk.CoinDeep, false, false, 1)
				{
					Padding = new Thickness(6, 5),
					VerticalAlignment = VerticalAlignment.Center,
				};
				DockPanel.SetDock(done, Dock.Left);
				footer.Children.Add(done);
			}
		}
		return footer;
	}

	static Control Pity(LimitedMachine machine)
	{
		CapsulePity pity = Shop.Pity(machine);
		StackPanel rows = new() { Orientation = Orientation.Vertical, Spacing = 6 };
		// Each bar fills by the draws since that tier over a fixed divisor: 7 since an epic gives
		// 0.7, and 20 since a legendary gives 0.4.
		rows.Children.Add(PityRow($"Epic or better within {pity.EpicWithinNow}", pity.SinceEpic / 10d, CapsuleTier.Epic));
		rows.Children.Add(PityRow($"Legendary within {pity.LegendaryWithinNow}", pity.SinceLegendary / 50d, CapsuleTier.Legendary));
		return rows;
	}

	static Control PityRow(string title, double value, CapsuleTier tier)
	{
		StackPanel row = new() { Orientation = Orientation.Vertical, Spacing = 3 };
		row.Children.Add(new PixelText(title, 1, ArcadeColor.InkSoft, null, HorizontalAlignment.Left, null));
		// The bar takes the tier's base capsule color and the stage's width.
		row.Children.Add(new PixelBar(value, CapsuleInk.Base(tier), 1)
		{
			Width = CapsuleStage.StageWidth,
			Height = 7,
			HorizontalAlignment = HorizontalAlignment.Left,
		});
		return row;
	}
}
