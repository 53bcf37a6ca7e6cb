/*
 * Builds the hub page: a header strip, a 2-pixel divider, and an area where the toast host floats
 * over the tab content. Each Build redraws the header. It replaces the tab panel only when the
 * tab, the open key or, on Games, the list key differs from what was last shown. It replaces the
 * toast only when the batch of notices changes. Rebuilds come from shared-model changes through
 * HubPanel and from the model's Tab, ListKey and OpenKey property changes. HubTabButton enlarges
 * each tab's tap area vertically without moving its label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The main hub: header, content and trophy toast, shown and rebuilt whenever what it
/// reads (navigation, balance, skin, achievements) changes. Keep this stateless; the
/// "where are we" lives in the model.
/// </summary>
public sealed class ArcadeHub : HubPanel
{
	/// <summary>Hook the shell's buddy picture up to the hub's blinking, expressive buddy.
	/// Installed when the module loads.</summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void Install() => GameShell.BuddyFactory=(look, cell, pose, celebrating) => {
		var buddy=new HubBuddy(look, cell, pose);
		// When celebrating, the Love reaction fires once, 1.1 seconds after the buddy is created.
		if(celebrating) DispatcherTimer.RunOnce(() => buddy.Fire(BuddyReaction.Love), TimeSpan.FromSeconds(1.1));
		return buddy;
	};

	private readonly ArcadeModel model;
	private readonly Panel header=new Panel { Height=46 };
	private readonly Panel content=new();
	private readonly Panel toastHost=new Panel { VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,12,0,0) };
	private HubTab shownTab=HubTab.Games;  // what the current content was built for
	/// <summary>
	/// Keys the current tab panel was built for, compared on each Build to decide whether the panel
	/// must be replaced.
	/// </summary>
	private int shownList=-1, shownOpen=-1;
	private Control? tabPanel;
	/// <summary>
	/// Holds a copy of the notices, so a later Toast list can be compared item by item.
	/// </summary>
	private List<Achievement>? shownToast;  // notices baked into the current toast

	public ArcadeHub(ArcadeModel model)
	{
		this.model=model;
		var columns=new DockPanel();
		DockPanel.SetDock(header,Dock.Top);
		columns.Children.Add(header);
		var divider=new PixelRule(ArcadeColor.Outline, false, 2);
		DockPanel.SetDock(divider,Dock.Top);
		columns.Children.Add(divider);
		var area=new Panel();
		area.Children.Add(content);
		area.Children.Add(toastHost);
		columns.Children.Add(area);
		Children.Add(columns);
		// Content exists before the hub is attached; model watching starts only on attach.
		Build();
	}

	/// <summary>Tab, list and detail changes arrive as property changes on the model;
	/// each of them schedules a rebuild.</summary>
	private void OnModelProperty(object? sender, PropertyChangedEventArgs args)
	{
		// A null property name means every property may have changed, so it also schedules; any
		// other name is ignored.
		switch(args.PropertyName) { case nameof(ArcadeModel.Tab): case nameof(ArcadeModel.ListKey): case nameof(ArcadeModel.OpenKey): case null: Schedule(); break; }
	}

	protected override void Watch(Action changed)
	{
		base.Watch(changed);
		model.PropertyChanged+=OnModelProperty;
	}

	protected override void Unwatch(Action changed)
	{
		// Removes in the reverse order of Watch.
		model.PropertyChanged-=OnModelProperty;
		base.Unwatch(changed);
	}

	/// <summary>Which tab the current content was built for (tests check it lands).</summary>
	public HubTab ShownTab => shownTab;

	/// <summary>The tab's own work panel, exactly as shown.</summary>
	public Control? TabPanel => tabPanel;

	/// <summary>The top strip.</summary>
	public Control Header => header;

	/// <summary>The toast strip.</summary>
	public Panel ToastHost => toastHost;

	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		GameProgress.Shared.CheckStats();
		// Posts a rebuild even if no model fired, so the page reflects whatever CheckStats
		// changed.
		Schedule();
	}

	protected override void Build()
	{
		// The colour is read again on every build, so a new Arcade.Paper value shows after the
		// next rebuild.
		Background=new SolidColorBrush(Arcade.Paper);
		BuildHeader();
		// On the Shop tab, a change of ListKey alone keeps the existing panel; on Games it
		// replaces it. If nothing differs, the same panel instance stays in place.
		if(tabPanel==null || model.Tab!=shownTab || model.OpenKey!=shownOpen || (model.Tab==HubTab.Games && model.ListKey!=shownList))
		{
			shownTab=model.Tab; shownList=model.ListKey; shownOpen=model.OpenKey; content.Children.Clear();
			// Any tab value other than the four named ones gets ShopPanel(true).
			tabPanel=model.Tab switch {
				HubTab.Games => new GamesPanel(model),
				HubTab.Shop => new ShopPanel(false),
				HubTab.Pet => new FeedPanel(),
				HubTab.Trophies => new AchievementsPanel(),
				_ => new ShopPanel(true),
			};
			content.Children.Add(tabPanel);
		}
		BuildToast();
	}

	private void BuildHeader()
	{
		header.Children.Clear();
		var gp=GameProgress.Shared;
		var bar=new DockPanel { Margin=new Thickness(24,0), VerticalAlignment=VerticalAlignment.Stretch };
		var tabs=new StackPanel { Orientation=Orientation.Horizontal, Spacing=24, VerticalAlignment=VerticalAlignment.Bottom };
		int variant=0;
		foreach(var chosen in HubTab.AllCases)
		{
			// v is copied per iteration, so each tab's handler keeps its own position (0, 1, …) as
			// the sound variant.
			int v=variant++;
			// Tapping the already-selected tab does nothing. Otherwise LastPlayed is cleared
			// before Tab is set, and setting Tab schedules the rebuild.
			tabs.Children.Add(new HubTabButton(chosen.Title, selected:model.Tab==chosen, px:2, action:() => { if(model.Tab==chosen) return; model.LastPlayed=null; model.Tab=chosen; SoundPlayer.Shared.Play(GameSound.Select,v); }));
		}
		// The count shows the shown coins while refunds are held, the balance otherwise;
		// the player's critter motif rides in front of it.
		var coins=CapsuleShop.Shared;
		var count=new PixelCoins(coins.HeldRefunds.Count==0 ? gp.Coins : coins.ShownCoins, 2, "") { VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(0,0,0,12) };
		var player=gp.ShownLook;
		var tabMark=new CritterMotifView(player.Skin.Species, player.Skin.Palette, 2) { VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(0,0,24,13) };
		var critter=new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Bottom };
		critter.Children.Add(tabMark);
		critter.Children.Add(count);
		// Docked right and added before the tabs, so the tabs fill the remaining width.
		DockPanel.SetDock(critter,Dock.Right);
		bar.Children.Add(critter);
		bar.Children.Add(tabs);
		header.Children.Add(bar);
	}

	private void BuildToast()
	{
		var notices=GameProgress.Shared.Toast;
		// While a capsule is revealing, the toast is hidden and shownToast is cleared, so the same
		// batch is rebuilt once the reveal ends.
		if(notices.Count==0 || CapsuleShop.Shared.Revealing)
		{
			shownToast=null;
			// Nothing to show: clear any toast still standing.
			toastHost.Children.Clear();
			return;
		}
		// Rebuild the toast only when the shown batch changes.
		if(shownToast!=null && shownToast.SequenceEqual(notices)) return;
		shownToast=notices.ToList();
		toastHost.Children.Clear();
		// Dismissing replaces Toast with an empty list; the next build then clears the host.
		toastHost.Children.Add(new AchievementToast(shownToast, () => { GameProgress.Shared.Toast=new(); }));
	}
}

/// <summary>
/// One hub tab. Tabs sit close together, so this adds extra tap area above and below
/// the label without changing what it looks like: vertical slop only, never sideways,
/// so the strip still reads as a plain row of words.
/// </summary>
public sealed class HubTabButton : Decorator
{
	private readonly TapArea tap;
	public HubTabButton(string title, bool selected, double px, Action action, Paint? tint=null)
	{
		Title=title; Selected=selected;
		// At px 2, 13-14 is clamped to 0; at px 1 the slop is 6. The equal padding and negative
		// margin cancel, so the tap area grows without changing layout.
		Slop=Math.Max(0,13-px*7);
		tap=new TapArea(Make(title,selected,px,tint), action) { Padding=new Thickness(0,Slop), Margin=new Thickness(0,-Slop) };
		Child=tap;
		// Name the tab for accessibility.
		AutomationProperties.SetName(this, title);
	}
	public string Title { get; }
	public bool Selected { get; }
	public double Slop { get; }

	/// <summary>Test/driver tap.</summary>
	public void PerformClick() => tap.PerformClick();

	private static Control Make(string title, bool selected, double px, Paint? tint)
	{
		// A transparent background, unlike none, makes the gap between label and bar respond to
		// taps.
		var column=new StackPanel { Orientation=Orientation.Vertical, Spacing=px*3, Background=Brushes.Transparent };
		column.Children.Add(new PixelText(title,px,(Paint)(selected?ArcadeColor.Outline:ArcadeColor.Ink),null,HorizontalAlignment.Left,null));
		// Unselected tabs keep a transparent bar of the same height, so labels do not shift when
		// the selection changes.
		column.Children.Add(new Border { Height=px*2, Background=selected ? PixelPaint.Brush((tint ?? ArcadeColor.Tint).Resolve()) : Brushes.Transparent });
		return column;
	}
}
