/*
 * Runs the shop screen as a two-column layout with a sheet layer on top: the left column previews
 * the pet and shows status and action buttons, and the right column holds the tabs and a scrolling
 * grid of tiles. Every state change, whether a section, a selection, a filter, a sort, a machine
 * or a pull, ends in Build. Build checks the shown species, bumps a generation counter and notes
 * focus, then rebuilds the tabs, the grid, the detail pane and the sheet in that order. Hover
 * handlers only rebuild the detail pane and ignore tiles from an older build. Saved choices go
 * through Defaults.Standard, coin buys go to GameProgress, paid buys go to Store and Payments, and
 * a timer tells CapsuleShop each time the day turns over.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace FenneFen;

/// <summary>
/// With premiums set, the tabs and the section grid give way to plan cards and paid product tiles.
/// Otherwise section picks the grid: 0 Outfits, 1 Critters, 2 Inventory, 3 Limited.
/// </summary>
public sealed class ShopPanel : HubPanel
{
	/// <summary>
	/// Fixed at construction. BuildGrid and BuildDetail test it before section, so in premium mode
	/// section never changes what is built.
	/// </summary>
	private readonly bool premiums;
	/// <summary>
	/// The left column, 236 wide through the content grid. On the Limited section its margin drops
	/// to zero, and it is set back to 16 otherwise.
	/// </summary>
	private readonly Panel detailHost = new() { Margin = new Thickness(16, 0) };
	private readonly Panel tabsHost = new();
	private readonly Panel gridHost = new();
	/// <summary>
	/// Wraps gridHost. SwitchSection scrolls it back to the top after each section change.
	/// </summary>
	private readonly ScrollViewer scroller;
	/// <summary>
	/// One buddy is kept across rebuilds. Each detail rebuild detaches it before adding it to the
	/// fresh column, because an Avalonia control can have only one parent.
	/// </summary>
	private readonly HubBuddy buddy;
	/// <summary>
	/// Index of the open tab, matching the order of the tab buttons and the values passed to
	/// SwitchSection.
	/// </summary>
	private int section;
	/// <summary>
	/// The tapped tile. Tapping it again while it is owned, unlocked and fits the critter acts on
	/// it. In the detail pane, hovered wins over selected.
	/// </summary>
	private ShopItem? selected;
	private ShopItem? hovered;
	/// <summary>
	/// The picked paid product in premium mode. hoveredSpecial previews over it in the same way
	/// that hovered does over selected.
	/// </summary>
	private StoreProduct? special;
	private StoreProduct? hoveredSpecial;
	/// <summary>
	/// Passed by ref to HubKit.Gate before every action that changes progress, and stamped by Tap
	/// whenever the selection moves to another item.
	/// </summary>
	private DateTime lastChange = DateTime.MinValue;
	/// <summary>
	/// The species seen at the last Build. When the shown species changes, selected or hovered gear
	/// is dropped, because gear tiles belong to one species' set.
	/// </summary>
	private Species shownSpecies;
	/// <summary>
	/// Bumped by every Build. Hover handlers capture it when their tile is made and do nothing once
	/// a newer build has replaced that tile.
	/// </summary>
	private int generation;
	/// <summary>
	/// Added after content, so it is drawn over it. ShowOverlay clears it before adding, so it
	/// holds at most one sheet.
	/// </summary>
	private readonly Panel overlayHost = new();
	private readonly Grid content = new() { ColumnDefinitions = new("236,Auto,*") };
	/// <summary>
	/// The focus from when a sheet first covered the shop, with the pull-button index as a
	/// fallback. HideOverlay restores and then clears both.
	/// </summary>
	private IInputElement? focusBefore;
	private int? focusSlot;
	/// <summary>
	/// Made the first time Limited reaches the detail pane and kept from then on, so its own state
	/// outlives rebuilds.
	/// </summary>
	private CapsuleColumn? capsuleColumn;
	/// <summary>
	/// The last pull's results. While this list is non-empty and an event is available,
	/// BuildOverlay shows the reveal sheet.
	/// </summary>
	private List<CapsuleResult> capsuleResults = new();
	/// <summary>
	/// Asks for the odds sheet. The reveal sheet takes precedence when both could show.
	/// </summary>
	private bool showOdds;
	/// <summary>
	/// Handle of the pending one-shot day timer, disposed when the panel leaves the visual tree.
	/// </summary>
	private IDisposable? midnight;

	public ShopPanel(bool premiums)
	{
		this.premiums = premiums;
		buddy = new HubBuddy(GameProgress.Shared.ShownLook, 7);
		// Seeded with the current species so that the first Build does not treat it as a change
		// and drop nothing.
		shownSpecies = GameProgress.Shared.ShownLook.Skin.Species;
		scroller = HubKit.Scroller(gridHost);

		content.Children.Add(detailHost);
		var divider = new PixelVRule { Margin = new Thickness(0, 16) };
		Grid.SetColumn(divider, 1);
		content.Children.Add(divider);
		var right = new DockPanel();
		DockPanel.SetDock(tabsHost, Dock.Top);
		right.Children.Add(tabsHost);
		// The scroller is added last, so with DockPanel's default last-child fill it takes all the
		// height below the tabs.
		right.Children.Add(scroller);
		Grid.SetColumn(right, 2);
		content.Children.Add(right);
		Children.Add(content);
		// Added second so the sheet layer sits above the whole shop, not just one column.
		Children.Add(overlayHost);
		Build();
	}

	/// <summary>The capsule machine chosen on the Limited tab.</summary>
	public LimitedMachine LimitedMachine =>
		LimitedMachineExtensions.FromRaw(Defaults.Standard.String(LimitedKey.Machine))
			.GetValueOrDefault();

	/// <summary>
	/// Exposes the persistent capsule column, which is null until Limited has been shown once.
	/// </summary>
	public CapsuleColumn? CapsuleColumn => capsuleColumn;

	/// <summary>The pool of the machine now shown.</summary>
	public CapsulePool? Pool { get; private set; }
	public IReadOnlyList<CapsuleResult> CapsuleResults => capsuleResults;
	public bool ShowsOdds => showOdds;

	/// <summary>
	/// Holds the sheet drawn over the shop.
	/// </summary>
	public Panel OverlayHost => overlayHost;
	/// <summary>
	/// Refilled by Limited on every grid build with one tab per machine, in LimitedMachine.AllCases
	/// order.
	/// </summary>
	public List<HubTabButton> MachineTabs { get; } = new();

	/// <summary>
	/// Stores the raw value, then rebuilds. LimitedMachine reads the stored value back, so the
	/// tabs, the pool and the capsule column all pick up the new machine. It rebuilds even when the
	/// machine is unchanged.
	/// </summary>
	public void ChooseMachine(LimitedMachine machine)
	{
		Defaults.Standard.Set(LimitedKey.Machine, machine.RawValue);
		Build();
	}

	/// <summary>
	/// Shows the result sheet for a pull that gave something.
	/// </summary>
	public void Drew(List<CapsuleResult> results)
	{
		// A pull that gave nothing leaves the screen as it was. Otherwise the non-empty results
		// make BuildOverlay open the reveal.
		if (results.Count == 0)
		{
			return;
		}
		capsuleResults = results;
		Build();
	}

	/// <summary>
	/// Passed to the capsule column as its Prize List callback. The next Build opens the odds sheet
	/// if an event is running.
	/// </summary>
	public void ShowOdds()
	{
		showOdds = true;
		Build();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The day timer only runs while the panel is on screen.
		WatchMidnight();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Disposing the handle cancels the pending RunOnce timer, and clearing it lets a later
		// attach start fresh.
		midnight?.Dispose();
		midnight = null;
		base.OnDetachedFromVisualTree(e);
	}

	/// <summary>
	/// Tells the capsule shop when the day turns over, then waits for the next one.
	/// </summary>
	private void WatchMidnight()
	{
		// Disposes any pending timer first, so that attaching twice never leaves two timers
		// chained.
		midnight?.Dispose();
		var shop = CapsuleShop.Shared;
		// RunOnce fires a single time. The callback re-arms itself, so the timer chains one day at
		// a time using CapsuleShop's own clock and zone.
		midnight = DispatcherTimer.RunOnce(() =>
		{
			CapsuleShop.Shared.TimeChanged();
			WatchMidnight();
		}, UntilMidnight(shop.Now(), shop.Zone()));
	}

	/// <summary>
	/// One second past midnight, not on it, so the new day has already begun by the
	/// time this fires.
	/// </summary>
	public static TimeSpan UntilMidnight(DateTimeOffset now, TimeZoneInfo zone)
	{
		// Computes the start of the next day in the shop's zone, as CapsuleEvent works it out from
		// the day containing now.
		var midnightTime = CapsuleEvent.StartOfDay(
			CapsuleEvent.Day(now, zone).AddDays(1), zone);
		// For example, at 23:59:30 the next start of day is 30 seconds away, so 31 seconds are
		// returned.
		var remaining = midnightTime - now + TimeSpan.FromSeconds(1);
		// If the computed start is already past or under a second away, one second is used, so the
		// timer is never given zero or a negative delay.
		return remaining < TimeSpan.FromSeconds(1)
			? TimeSpan.FromSeconds(1)
			: remaining;
	}

	public bool Premiums => premiums;
	public int Section => section;
	public ShopItem? SelectedItem => selected;
	public StoreProduct? SelectedProduct => special;
	public HubBuddy Buddy => buddy;
	public List<ShopSlot> Slots { get; } = new();
	public List<SpecialSlot> SpecialSlots { get; } = new();
	/// <summary>
	/// Every button made through Button lands here. Its Tag, "grid" or "detail", tells which
	/// builder owns it, so each builder removes only its own buttons.
	/// </summary>
	public List<PixelLabelButton> Buttons { get; } = new();

	private static GameProgress Progress => GameProgress.Shared;
	private static AppSettings Settings => AppSettings.Shared;
	private static Store StoreShared => Store.Shared;

	/// <summary>
	/// Only meaningful for sections 0 and 1: 0 gives shop outfits, and anything else gives shop
	/// skins. Fresh wrappers are made on each read.
	/// </summary>
	private ShopItem[] Items => section == 0
		? OutfitExtensions.ShopCases.Select(o => (ShopItem)new ShopItem.OutfitItem(o)).ToArray()
		: SkinExtensions.ShopCases.Select(s => (ShopItem)new ShopItem.SkinItem(s)).ToArray();

	/// <summary>
	/// The species of the critter now shown.
	/// </summary>
	private Species ExclusiveSpecies => Progress.ShownLook.Skin.Species;

	/// <summary>
	/// Gear of the shown species, cheapest first. In the Outfits section it is shown in a group
	/// above the rarity groups.
	/// </summary>
	private ShopItem[] ExclusiveItems =>
		ExclusiveSpecies.Gear
			.OrderBy(g => g.Price)
			.Select(g => (ShopItem)new ShopItem.GearItem(g)).ToArray();

	protected override void Build()
	{
		// Gear selection is dropped only when the shown species changes, while outfit and skin
		// selections survive.
		if (ExclusiveSpecies != shownSpecies)
		{
			shownSpecies = ExclusiveSpecies;
			if (selected is ShopItem.GearItem)
			{
				selected = null;
			}
			if (hovered is ShopItem.GearItem)
			{
				hovered = null;
			}
		}
		// Bumped before any tile is rebuilt, so handlers from tiles that are about to be replaced
		// already see a stale number.
		generation++;
		// Focus is read before the rebuild replaces buttons. The capsule slot index lets
		// BuildOverlay find the same pull button again afterwards.
		var focused = FocusedElement;
		var slot = ColumnSlot(focused);
		BuildTabs();
		BuildGrid();
		BuildDetail();
		BuildOverlay(focused, slot);
	}

	public CapsuleReveal? Reveal { get; private set; }
	public CapsuleOddsSheet? OddsSheet { get; private set; }

	/// <summary>
	/// Only one of the two sheets ever opens at a time, a machine is either being
	/// read about or was just played.
	/// </summary>
	private void BuildOverlay(IInputElement? focused, int? slot)
	{
		var shop = CapsuleShop.Shared;
		// The reveal uses the running event or, failing that, the first known event, so results
		// can still show after an event has closed.
		if (capsuleResults.Count > 0
			&& (shop.Event ?? CapsuleEvent.All.FirstOrDefault()) is { } draw)
		{
			OddsSheet = null;
			// An open reveal is updated in place rather than recreated, which keeps ShowOverlay's
			// stillShowing case and the remembered focus intact.
			if (Reveal is null)
			{
				Reveal = new CapsuleReveal(
					capsuleResults, draw, LimitedMachine, DrawAgain, DoneRevealing);
			}
			else
			{
				Reveal.SetResults(capsuleResults, draw, LimitedMachine);
			}
			ShowOverlay(Reveal, focused, slot);
			return;
		}
		// Unlike the reveal, the odds sheet needs an event running now and has no fallback.
		if (showOdds && shop.Event is { } period)
		{
			Reveal = null;
			if (OddsSheet is null)
			{
				OddsSheet = new CapsuleOddsSheet(period, LimitedMachine, CloseOdds);
			}
			else
			{
				OddsSheet.Refresh();
			}
			ShowOverlay(OddsSheet, focused, slot);
			return;
		}
		Reveal = null;
		OddsSheet = null;
		// With no sheet wanted, a covered shop is uncovered and focus goes back to what it was
		// before the first sheet.
		if (Covered)
		{
			HideOverlay();
		}
		else if (slot is not null && FocusedElement is null)
		{
			//A rebuild with nothing covering may have cleared focus to the window;
			//retake the button that had it.
			Restore(null, slot);
		}
	}

	public bool Covered => overlayHost.Children.Count > 0;

	private IInputElement? FocusedElement =>
		TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

	/// <summary>
	/// Which pull button has focus, 0 for One, 1 for Ten, 2 for the Prize List.
	/// </summary>
	private int? ColumnSlot(IInputElement? focused)
	{
		// Returns null unless focus is on one of the capsule column's three buttons, compared by
		// reference.
		if (capsuleColumn is null || focused is null)
		{
			return null;
		}
		if (ReferenceEquals(focused, capsuleColumn.DrawOne))
		{
			return 0;
		}
		if (ReferenceEquals(focused, capsuleColumn.DrawBatch))
		{
			return 1;
		}
		if (ReferenceEquals(focused, capsuleColumn.OddsButton))
		{
			return 2;
		}
		return null;
	}

	/// <summary>
	/// Maps a slot index back to the capsule column's button as it is now. Any other index gives
	/// null.
	/// </summary>
	private Control? ColumnButton(int? slot) => slot switch
	{
		0 => capsuleColumn?.DrawOne,
		1 => capsuleColumn?.DrawBatch,
		2 => capsuleColumn?.OddsButton,
		_ => null
	};

	/// <summary>
	/// Holds what had focus the first time an overlay covered, rather than
	/// whatever happened to be focused right before this particular swap, so
	/// drawing and then opening the Prize List still brings focus back to the
	/// pull button.
	/// </summary>
	private void ShowOverlay(Control overlay, IInputElement? focused, int? slot)
	{
		// Lets the sheet itself take focus even if it has no focusable child.
		overlay.Focusable = true;
		// The same sheet is already the only child, so only focus is checked. focusBefore is left
		// alone, so the first covering focus is kept.
		bool stillShowing = overlayHost.Children.Count == 1
			&& overlayHost.Children[0] == overlay;
		bool alreadyInside = FocusedElement is Visual inside && (ReferenceEquals(inside, overlay)
			|| overlay.IsVisualAncestorOf(inside));
		if (stillShowing)
		{
			if (!alreadyInside)
			{
				overlay.Focus(NavigationMethod.Unspecified);
			}
			return;
		}
		// Focus is recorded only when nothing was covering yet. A swap from reveal to odds keeps
		// what the player had before either sheet.
		if (!Covered)
		{
			focusBefore = focused;
			focusSlot = slot;
		}
		overlayHost.Children.Clear();
		overlayHost.Children.Add(overlay);
		// Covering disables input to the shop underneath before focus moves into the sheet.
		Cover(true);
		overlay.Focus(NavigationMethod.Unspecified);
	}

	private void HideOverlay()
	{
		overlayHost.Children.Clear();
		Cover(false);
		// Restore runs after uncovering, because focus cannot land on content while hit testing
		// and tab navigation are held back.
		Restore(focusBefore, focusSlot);
		focusBefore = null;
		focusSlot = null;
	}

	/// <summary>
	/// Tries the remembered element first; if it is gone, the remembered slot
	/// still reaches the pull button the player was on.
	/// </summary>
	private void Restore(IInputElement? before, int? slot)
	{
		// The remembered element is used only if it is still attached to a top level and accepts
		// focus.
		if (before is Visual visual && TopLevel.GetTopLevel(visual) is not null
			&& before.Focus(NavigationMethod.Unspecified))
		{
			return;
		}
		// Falls back to the button now in the same slot, for example the DrawBatch button when the
		// old one is gone, and only if it is enabled.
		var current = ColumnButton(slot);
		if (current is not null && current.IsEffectivelyEnabled)
		{
			current.Focus(NavigationMethod.Unspecified);
		}
	}

	private void Cover(bool covered)
	{
		// Tab navigation on the shop content switches between Contained while covered and Continue
		// otherwise.
		KeyboardNavigation.SetTabNavigation(
			content,
			covered ? KeyboardNavigationMode.Contained : KeyboardNavigationMode.Continue);
		// Pointer input stops reaching the shop under the sheet while it is covered.
		content.IsHitTestVisible = !covered;
	}

	/// <summary>
	/// Pulls again on the same machine, as many as last time.
	/// </summary>
	private void DrawAgain()
	{
		// One result means the last pull was single and gets one again. Any other count means ten,
		// so a ten-pull that returned ten repeats as ten.
		int count = capsuleResults.Count == 1 ? 1 : 10;
		var drawn = CapsuleShop.Shared.Draw(LimitedMachine, count);
		// If the new pull gave nothing, the old results stay on screen, and the rebuild still
		// runs.
		if (drawn.Count > 0)
		{
			capsuleResults = drawn;
		}
		Build();
	}

	private void DoneRevealing()
	{
		// An empty list makes BuildOverlay move on to the odds sheet or close the sheet layer.
		capsuleResults = new List<CapsuleResult>();
		Build();
	}

	private void CloseOdds()
	{
		showOdds = false;
		Build();
	}

	private void BuildTabs()
	{
		tabsHost.Children.Clear();
		if (premiums)
		{
			// In premium mode a HubKit.Box spacer takes the place of the tab row.
			tabsHost.Children.Add(HubKit.Box(1, 14));
			return;
		}
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 18,
			Margin = new Thickness(18, 14, 18, 6),
			Children =
			{
				new HubTabButton("Outfits", section == 0, 1.5, () => SwitchSection(0)),
				new HubTabButton("Critters", section == 1, 1.5, () => SwitchSection(1)),
				new HubTabButton("Inventory", section == 2, 1.5, () => SwitchSection(2)),
				new HubTabButton("Limited", section == 3, 1.5, () => SwitchSection(3)),
			}
		};
		tabsHost.Children.Add(row);
	}

	private void BuildGrid()
	{
		gridHost.Children.Clear();
		Slots.Clear();
		SpecialSlots.Clear();
		// Only grid-tagged buttons are dropped here. The detail pane's buttons are handled by
		// BuildDetail.
		Buttons.RemoveAll(button => button.Tag as string == "grid");

		var column = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 16,
			Margin = new Thickness(18, 8, 18, 18)
		};
		if (premiums)
		{
			column.Children.Add(Plans());
			column.Children.Add(new PixelText("One-time buys, yours for good with or without a plan.",
				1.5, ArcadeColor.InkSoft, 400));
			// Product groups with no products are skipped, so no empty heading is shown.
			foreach (var group in StoreGroup.AllCases)
			{
				var products = group.Products();
				if (products.Length == 0)
				{
					continue;
				}
				var tiles = products.Select(product => SpecialTile(product)).Cast<Control>().ToList();
				column.Children.Add(HubKit.Column(8,
					HubKit.RuleRow(new PixelText(group.Title)),
					HubKit.Grid(tiles, 5, 8)
				));
			}
		}
		else if (section == 2)
		{
			Inventory(column);
		}
		else if (section == 3)
		{
			Limited(column);
		}
		else
		{
			// The species group is shown only on Outfits and only when the shown species has gear.
			// It is counted with the same owned label as the rarity groups.
			if (ExclusiveItems is var exclusive && section == 0 && exclusive.Length > 0)
			{
				var look = Progress.ShownLook;
				var label = HubKit.RuleRow(
					new PixelText("Exclusive to " + ExclusiveSpecies.Name, 1.5, ArcadeColor.Tint),
					new Paint(ArcadeColor.Tint, 0.5),
					OwnedLabel(exclusive.Count(Owns), exclusive.Length),
					new CritterMotifView(ExclusiveSpecies, look.Skin.Palette, 2));
				column.Children.Add(HubKit.Column(8,
					label,
					HubKit.Grid(exclusive.Select(item => (Control)Slot(item)).ToList(), 5, 8)
				));
			}
			var items = Items;
			// The banner shows only on Critters, for players without Premium, and only when at
			// least one shop skin is premium-only.
			if (section == 1 && !Settings.IsPremium && items.Any(item => item.IsPremiumOnly))
			{
				column.Children.Add(CrittersPreview());
			}
			foreach (var rarity in Rarity.AllCases)
			{
				// Within a rarity, free pieces come first, then premium-only ones, each cheapest
				// first. Prices 30 premium, 20 and 50 give the order 20, 50, 30.
				var pieces = items.Where(i => i.Rarity == rarity)
					.OrderBy(i => i.IsPremiumOnly ? 1 : 0)
					.ThenBy(i => i.Price)
					.ToArray();
				if (pieces.Length == 0)
				{
					continue;
				}
				var label = HubKit.RuleRow(
					new PixelText(rarity.Title, 1.5, rarity.Color),
					rarity.Color.Opacity(0.5),
					OwnedLabel(pieces.Count(Owns), pieces.Length));
				column.Children.Add(HubKit.Column(8, label, HubKit.Grid(
					pieces.Select(item => (Control)Slot(item)).ToList(), 5, 8)));
			}
		}
		gridHost.Children.Add(column);
	}

	private void Limited(StackPanel column)
	{
		// Both are reset at the start, so they stay empty or null when no event is running.
		MachineTabs.Clear();
		Pool = null;
		if (CapsuleShop.Shared.Event is not { } period)
		{
			// With no event the closed view is shown, and its button goes to Inventory, section 2.
			column.Children.Add(new CapsuleClosedView(() => SwitchSection(2)));
			return;
		}
		var chosen = LimitedMachine;
		var tabs = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 16
		};
		foreach (var machine in LimitedMachine.AllCases)
		{
			var target = machine;
			var tab = new HubTabButton(
				machine.Title, chosen == machine, 1.5,
				() => ChooseMachine(target), CapsuleInk.Teal);
			MachineTabs.Add(tab);
			tabs.Children.Add(tab);
		}
		// The pool is built from the running event and the stored machine, the same one whose tab
		// is drawn as active.
		Pool = new CapsulePool(period, chosen);
		column.Children.Add(HubKit.Column(10, tabs, Pool));
	}

	private static Control OwnedLabel(int owned, int total) =>
		new PixelText($"{owned} of {total} owned", 1.5, ArcadeColor.InkSoft);

	/// <summary>
	/// An unknown or missing stored value makes FromRaw give null, and GetValueOrDefault then
	/// returns the enum's default value.
	/// </summary>
	public InventoryFilter Filter =>
		InventoryFilterExtensions.FromRaw(Defaults.Standard.String(InventoryKey.Filter))
			.GetValueOrDefault();

	/// <summary>
	/// The sort pickers of the inventory groups now shown.
	/// </summary>
	public List<InventorySortPicker> SortPickers { get; } = new();

	/// <summary>
	/// The base order for every inventory group is highest rarity first, then title, ignoring case
	/// under the current culture. The Rarity sort returns it unchanged.
	/// </summary>
	private static List<ShopItem> InventorySorted(IEnumerable<ShopItem> pieces) =>
		pieces.OrderByDescending(item => item.Rarity)
			.ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

	/// <summary>
	/// Owned skins without art are left out of the inventory.
	/// </summary>
	private static List<ShopItem> OwnedCritters =>
		InventorySorted(Progress.OwnedSkins.Where(s => s.HasArt)
			.Select(s => (ShopItem)new ShopItem.SkinItem(s)));

	/// <summary>
	/// Owned outfits and owned gear of every species are merged before sorting, so both are ordered
	/// as one pile.
	/// </summary>
	private static List<ShopItem> OwnedPieces =>
		InventorySorted(Progress.OwnedOutfits.Select(o => (ShopItem)new ShopItem.OutfitItem(o))
			.Concat(CritterGear.All.Where(Progress.Owns)
				.Select(g => (ShopItem)new ShopItem.GearItem(g))));

	public static Dictionary<string, InventorySort> InventorySorts
	{
		get
		{
			var sorts = new Dictionary<string, InventorySort>();
			var raw = Defaults.Standard.String(InventoryKey.Sorts) ?? "";
			// The stored form is comma-separated group=raw pairs. A missing value becomes an empty
			// string and gives an empty map.
			foreach (var pair in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
			{
				// Splitting into at most two parts keeps any later '=' inside the value. Pairs
				// without '=' or with an unknown raw value are dropped, and a repeated group keeps
				// its last pair.
				var parts = pair.Split('=', 2);
				if (parts.Length == 2 && InventorySortExtensions.FromRaw(parts[1]) is { } sort)
				{
					sorts[parts[0]] = sort;
				}
			}
			return sorts;
		}
	}

	public static InventorySort InventorySortFor(string group) =>
		InventorySorts.TryGetValue(group, out var sort) ? sort : InventorySort.Rarity;

	/// <summary>
	/// Saves the sort chosen for a group and rebuilds; choosing the current one does nothing.
	/// </summary>
	public void ChooseSort(InventorySort sort, string group)
	{
		if (sort == InventorySortFor(group))
		{
			return;
		}
		var sorts = InventorySorts;
		sorts[group] = sort;
		// Pairs are written back sorted by key with ordinal comparison, so the same choices always
		// give the same stored string.
		Defaults.Standard.Set(InventoryKey.Sorts, string.Join(",",
			sorts.OrderBy(pair => pair.Key, StringComparer.Ordinal)
				.Select(pair => $"{pair.Key}={pair.Value.RawValue}")));
		//The new order moves the cards around, so the detail pane goes back to
		//saying nothing is picked instead of staying on an item the player didn't ask for.
		selected = null;
		hovered = null;
		SoundPlayer.Shared.Play(GameSound.Select);
		Build();
	}

	private static List<ShopItem> Arranged(List<ShopItem> pieces, InventorySort sort)
	{
		// Rarity is already the order InventorySorted produced, so the list is returned as it is.
		if (sort == InventorySort.Rarity)
		{
			return pieces;
		}
		// Items with no acquired time are kept in their incoming order, because LINQ ordering is
		// stable.
		var never = pieces.Where(item => Progress.AcquiredAt(item.Id) is null).ToList();
		var owned = pieces
			.Select(item => (Item: item, At: Progress.AcquiredAt(item.Id)))
			.Where(pair => pair.At is not null)
			.ToList();
		// With A at t1, B at t3 and C undated, Newest gives B, A, C. Any other sort gives C, A, B.
		return sort == InventorySort.Newest
			? owned.OrderByDescending(pair => pair.At).Select(pair => pair.Item).Concat(never).ToList()
			: never.Concat(owned.OrderBy(pair => pair.At).Select(pair => pair.Item)).ToList();
	}

	/// <summary>
	/// Which owned critters and pieces each filter shows.
	/// </summary>
	private static (List<ShopItem>? Critters, List<ShopItem>? Pieces) InventoryPieces(InventoryFilter filter) =>
		filter switch
		{
			InventoryFilter.All => (OwnedCritters, OwnedPieces),
			InventoryFilter.Critters => (OwnedCritters, null),
			InventoryFilter.Head => (null, OwnedPieces.Where(item => item.Slot == OutfitSlot.Head).ToList()),
			InventoryFilter.Face => (null, OwnedPieces.Where(item => item.Slot == OutfitSlot.Face).ToList()),
			_ => (OwnedCritters.Concat(OwnedPieces).Where(item => item.EventTitle is not null).ToList(), null),
		};

	private void Inventory(StackPanel column)
	{
		SortPickers.Clear();
		var filter = Filter;
		var (critters, pieces) = InventoryPieces(filter);
		var filters = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6
		};
		foreach (var one in InventoryFilter.AllCases)
		{
			var chosen = one;
			filters.Children.Add(Button(one.Title,
				one == filter ? PixelButtonKind.Primary : PixelButtonKind.Plain,
				1.5, null, () => ChooseFilter(chosen), "grid"));
		}
		column.Children.Add(filters);
		// For Events the combined list sits in critters. It shows as one group or as a message,
		// and no pieces group follows.
		if (filter == InventoryFilter.Events)
		{
			if (critters is { Count: > 0 })
			{
				column.Children.Add(InventoryGroup("From events", critters));
			}
			else
			{
				column.Children.Add(InventoryEmpty(
					"Nothing from events yet. Event items stay here for good, even after the event ends."));
			}
			return;
		}
		if (critters is not null)
		{
			// The Critters group is shown even when it is empty. Only the pieces group has an
			// empty-state line.
			column.Children.Add(InventoryGroup("Critters", critters));
		}
		if (pieces is not null)
		{
			column.Children.Add(pieces.Count == 0
				? InventoryEmpty(EmptyOutfitsLine(filter), "Go to Outfits", () => SwitchSection(0))
				: InventoryGroup(filter switch
				{
					InventoryFilter.Face => "Face",
					InventoryFilter.Head => "Head",
					_ => "Outfits",
				}, pieces));
		}
	}

	private Control InventoryGroup(string title, List<ShopItem> pieces)
	{
		// The group title is also the key under which its sort is saved, so renaming a title drops
		// the sort saved for it.
		var sort = InventorySortFor(title);
		// The picker reports the chosen sort back through ChooseSort with this same title.
		var picker = new InventorySortPicker(title, sort, chosen => ChooseSort(chosen, title));
		SortPickers.Add(picker);
		return HubKit.Column(8,
			HubKit.RuleRow(new PixelText(title + " " + pieces.Count)),
			picker,
			HubKit.Grid(Arranged(pieces, sort).Select(item => (Control)Slot(item)).ToList(), 5, 8)
		);
	}

	/// <summary>
	/// A faint line in place of an empty group, with an optional button to go shopping.
	/// </summary>
	private Control InventoryEmpty(string line, string? goTo = null, Action? action = null)
	{
		var column = HubKit.Column(10,
			new PixelText(line, 1.5, ArcadeColor.InkSoft, 380)
		);
		// The button is added only when both a label and an action are given.
		if (goTo is not null && action is not null)
		{
			var button = Button(goTo, PixelButtonKind.Plain, 1.5, null, action, "grid");
			button.HorizontalAlignment = HorizontalAlignment.Left;
			column.Children.Add(button);
		}
		column.Margin = new Thickness(0, 4, 0, 0);
		return column;
	}

	/// <summary>The line shown when nothing of the filter's kind is owned, naming the lowest shop price.</summary>
	public static string EmptyOutfitsLine(InventoryFilter filter)
	{
		// Face and Head narrow the prices to that slot. Every other filter looks at all shop
		// outfits.
		var slot = filter switch
		{
			InventoryFilter.Face => OutfitSlot.Face as OutfitSlot?,
			InventoryFilter.Head => OutfitSlot.Head,
			_ => null,
		};
		var prices = OutfitExtensions.ShopCases
			.Where(o => slot is not { } one || o.Slot == one)
			.Select(o => o.Price).ToList();
		// With no matching shop outfits, a fixed 40 is used in place of a minimum.
		int start = prices.Count == 0 ? 40 : prices.Min();
		var hatPrices = OutfitExtensions.ShopCases.Where(o => o.Slot == OutfitSlot.Head)
			.Select(o => o.Price).ToList();
		// With hats at 40 and 60 and a face piece at 25, Head says 40, Face says 25, and the other
		// filters still name the cheapest hat, 40.
		return filter switch
		{
			InventoryFilter.Head => $"No hats yet. Hats start at {start} coins in Outfits.",
			InventoryFilter.Face => $"Nothing for the face yet. Face pieces start at {start} coins in Outfits.",
			_ => $"No outfits yet. Hats start at {(hatPrices.Count == 0 ? start : hatPrices.Min())} coins in Outfits.",
		};
	}

	public void ChooseFilter(InventoryFilter filter)
	{
		// Picking the filter already shown does nothing, with no sound and no rebuild.
		if (filter == Filter)
		{
			return;
		}
		Defaults.Standard.Set(InventoryKey.Filter, filter.RawValue);
		//The selection belonged to the last filter's pile.
		selected = null;
		hovered = null;
		SoundPlayer.Shared.Play(GameSound.Select);
		Build();
	}

	/// <summary>
	/// Gear fits only the species it was made for; anything else fits every critter.
	/// </summary>
	public static bool FitsCurrentCritter(ShopItem item) =>
		item is not ShopItem.GearItem gearItem
		|| gearItem.Gear.Species == Progress.ShownLook.Skin.Species;

	/// <summary>
	/// The cheapest owned plain skin of the gear's species, else the first such
	/// skin, else the skin now shown.
	/// </summary>
	public static Skin GearSkin(CritterGear gear) =>
		Progress.OwnedSkins
			.Where(s => s.Species == gear.Species && !s.IsDeluxe)
			.OrderBy(s => s.Price)
			.Cast<Skin?>()
			.FirstOrDefault()
		?? SkinExtensions.AllCases
			.Where(s => s.Species == gear.Species && !s.IsDeluxe)
			.Cast<Skin?>()
			.FirstOrDefault()
		?? Progress.ShownLook.Skin;

	/// <summary>
	/// Tags the button and registers it in Buttons so the builder that owns that tag can remove it
	/// on its next rebuild.
	/// </summary>
	private PixelLabelButton Button(string title, PixelButtonKind kind, double px, double? minWidth, Action action, string tag)
	{
		var button = new PixelLabelButton(title, kind, px, minWidth, action) { Tag = tag };
		Buttons.Add(button);
		return button;
	}

	private Control Plans()
	{
		// Plan cards go in columns 0 and 2, with column 1 as an 8-wide gutter.
		var row = new Grid { ColumnDefinitions = new("*,8,*") };
		int col = 0;
		foreach (var plan in PremiumPlanExtensions.AllCases)
		{
			var card = PlanCard(plan);
			Grid.SetColumn(card, col * 2);
			row.Children.Add(card);
			col++;
		}
		var content = HubKit.Column(8,
			HubKit.RuleRow(new PixelText("Premium")),
			new PixelText("Both plans are monthly. Cancel anytime.", 1.5, ArcadeColor.InkSoft),
			row
		);
		// One disclosure text covers all plan product IDs and is shown only when Payments has one.
		var disclosure = Payments.Shared.Text(PremiumPlanExtensions.AllCases.Select(p => p.ProductId));
		if (disclosure is not null)
		{
			content.Children.Add(new PixelText(disclosure, 1.5, ArcadeColor.Ink, 400));
		}
		content.Children.Add(new PixelText(Payments.NoteLine, 1.5, ArcadeColor.InkSoft, 400));
		return content;
	}

	private Control PlanCard(PremiumPlan plan)
	{
		var isCurrent = Settings.PremiumTier == plan.Tier;
		var page = new DockPanel();
		if (isCurrent)
		{
			var mark = new PixelText("✓", 1.5, ArcadeColor.Tint);
			DockPanel.SetDock(mark, Dock.Right);
			page.Children.Add(mark);
		}
		page.Children.Add(new PixelText(plan.Title, 2));
		var price = HubKit.Row(4,
			new PixelText(plan.PriceText, 3),
			new PixelText("/month", 1.5, ArcadeColor.InkSoft) { VerticalAlignment = VerticalAlignment.Bottom }
		);
		var perks = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
		foreach (var perk in PremiumUpgrade.Perks(plan))
		{
			// On the Premium card, the Chat, HideOnShare and Invisible perks are drawn in the tint
			// color.
			bool featured = plan is PremiumPlan.Premium
				&& perk.Perk is PremiumFeature.PerkKind.Chat or PremiumFeature.PerkKind.HideOnShare or PremiumFeature.PerkKind.Invisible;
			var row = HubKit.Row(4,
				HubKit.VCenter(new PerkTick()),
				HubKit.VCenter(new PixelText(perk.Title, 1.5,
					featured ? ArcadeColor.Tint : ArcadeColor.InkSoft))
			);
			row.Height = 16;
			// Gives the tick-and-text row the perk title as its accessible name.
			AutomationProperties.SetName(row, perk.Title);
			perks.Children.Add(row);
		}
		Control choice;
		if (isCurrent)
		{
			choice = new PixelText("Your plan", 1.5, ArcadeColor.Tint)
			{
				VerticalAlignment = VerticalAlignment.Center
			};
		}
		else
		{
			var payments = Payments.Shared;
			var isBusy = payments.IsBusy(plan.ProductId);
			var tier = Settings.PremiumTier;
			PixelLabelButton button;
			// With no tier every card offers Get, and Premium is the primary one. A Lite player
			// sees Upgrade on Premium. Any other card, such as Lite for a Premium player, offers
			// Switch to Lite.
			if (tier == PremiumTier.Free)
			{
				button = Button(
					isBusy ? "Opening..." : "Get " + plan.Title,
					plan is PremiumPlan.Premium ? PixelButtonKind.Primary : PixelButtonKind.Plain,
					1.5, null, () => Choose(plan), "grid");
			}
			else if (tier == PremiumTier.Lite && plan is PremiumPlan.Premium)
			{
				button = Button(isBusy ? "Opening..." : "Upgrade", PixelButtonKind.Primary,
					1.5, null, () => Choose(plan), "grid");
			}
			else
			{
				button = Button(isBusy ? "Opening..." : "Switch to Lite", PixelButtonKind.Plain,
					1.5, null, () => Choose(plan), "grid");
			}
			// While any payment is busy, every plan button is disabled, not only the busy one.
			button.IsEnabled = payments.Busy is null;
			choice = button;
		}
		choice.HorizontalAlignment = HorizontalAlignment.Left;
		//Both cards' buttons have to line up, so the choice gets its own fixed-height
		//row rather than sizing itself around the mark or the button.
		var choiceRow = new Panel { Height = 22 };
		choiceRow.Children.Add(choice);
		var stack = HubKit.Column(8,
			page,
			price,
			new PixelRule(null, true),
			perks
		);
		stack.Margin = new Thickness(0, 0, 0, 4);
		var innerPage = new DockPanel { Margin = new Thickness(10, 12) };
		DockPanel.SetDock(choiceRow, Dock.Bottom);
		innerPage.Children.Add(choiceRow);
		innerPage.Children.Add(stack);
		return new PixelPanelBox(innerPage,
			isCurrent ? ArcadeColor.PaperDeep : ArcadeColor.Paper,
			isCurrent ? ArcadeColor.Tint : ArcadeColor.Ink
		);
	}

	public void Choose(PremiumPlan plan)
	{
		// A refused gate returns with no sound at all.
		if (!HubKit.Gate(ref lastChange))
		{
			return;
		}
		// A false result plays only the plain select sound, with no buy sound and no love
		// reaction.
		if (!PremiumPlanExtensions.Choose(plan))
		{
			SoundPlayer.Shared.Play(GameSound.Select);
			return;
		}
		SoundPlayer.Shared.Play(GameSound.Buy);
		buddy.Fire(BuddyReaction.Love);
		Schedule();
	}

	private Look SpecialLook(StoreProduct product)
	{
		// The tile shows the product's first skin, or the shown skin, wearing only the product's
		// outfits. A head outfit sets Hat, any other slot sets Face, and a later outfit in the
		// same slot replaces an earlier one.
		var look = new Look { Skin = product.Skins.FirstOrDefault(Progress.ShownLook.Skin) };
		foreach (var worn in product.Outfits)
		{
			if (worn.Slot == OutfitSlot.Head)
			{
				look.Hat = worn;
			}
			else
			{
				look.Face = worn;
			}
		}
		return look;
	}

	/// <summary>
	/// The shown look with a product tried on, so the buddy can preview it
	/// without changing which tile is selected.
	/// </summary>
	private static Look LookWearing(StoreProduct product)
	{
		var look = Progress.ShownLook;
		// Only the first skin is tried on, and each outfit is put on through Look.PutOn.
		if (product.Skins.Length > 0)
		{
			look.Skin = product.Skins[0];
		}
		foreach (var worn in product.Outfits)
		{
			look.PutOn(worn);
		}
		return look;
	}

	private SpecialSlot SpecialTile(StoreProduct product)
	{
		var slot = new SpecialSlot(product, SpecialLook(product), StoreShared.Owns(product),
			special == product);
		int mine = generation;
		// Entering is ignored when this product is already hovered. Leaving is ignored unless this
		// product was the hovered one, so a late leave from one tile cannot clear another tile's
		// hover.
		slot.Hovered += inside =>
		{
			if (mine != generation)
			{
				return;
			}
			if (inside)
			{
				if (hoveredSpecial == product)
				{
					return;
				}
				hoveredSpecial = product;
			}
			else
			{
				if (hoveredSpecial != product)
				{
					return;
				}
				hoveredSpecial = null;
			}
			// Only the detail pane is rebuilt, so the hovered tile itself stays in place.
			BuildDetail();
		};
		slot.Click += () => PickProduct(product);
		SpecialSlots.Add(slot);
		return slot;
	}

	/// <summary>
	/// Only ticks when the choice actually changes, re-picking one already shown in
	/// the preview pane is no new sound.
	/// </summary>
	public void PickProduct(StoreProduct product)
	{
		if (special == product)
		{
			return;
		}
		special = product;
		buddy.Fire(BuddyReaction.Perk);
		SoundPlayer.Shared.Play(GameSound.Select);
		Build();
	}

	private ShopSlot Slot(ShopItem item)
	{
		// In Inventory, section 2, the tile gets the item's event title and the inventory flag.
		// Other sections pass null and false.
		var slot = new ShopSlot(item, TileLook(item), Progress.Coins, Owns(item),
			IsActive(item), selected == item, IsLocked(item),
			section == 2 ? item.EventTitle : null,
			section == 2);
		int mine = generation;
		// Follows the same hover rules as SpecialTile, using hovered for shop items.
		slot.Hovered += inside =>
		{
			if (mine != generation)
			{
				return;
			}
			if (inside)
			{
				if (hovered == item)
				{
					return;
				}
				hovered = item;
			}
			else
			{
				if (hovered != item)
				{
					return;
				}
				hovered = null;
			}
			BuildDetail();
		};
		slot.Click += () => Tap(item);
		Slots.Add(slot);
		return slot;
	}

	public void Tap(ShopItem item)
	{
		// A second tap on the selected item acts with its intent. For example, an owned hat not
		// being worn is put on.
		if (selected == item && Owns(item) && !IsLocked(item) && FitsCurrentCritter(item))
		{
			Act(item, IntentFor(item));
			return;
		}
		if (selected != item)
		{
			// The stamp is set only when the selection really changes, so re-tapping an unowned
			// selected item leaves lastChange as it was.
			lastChange = HubKit.Now;
		}
		selected = item;
		buddy.Fire(BuddyReaction.Perk);
		SoundPlayer.Shared.Play(GameSound.Select);
		Build();
	}

	/// <summary>
	/// Sets the hover with none of the tile handler's checks and rebuilds only the detail pane.
	/// </summary>
	public void Hover(ShopItem item)
	{
		hovered = item;
		BuildDetail();
	}

	public void HoverProduct(StoreProduct? product)
	{
		hoveredSpecial = product;
		BuildDetail();
	}

	private Control CrittersPreview()
	{
		var column = HubKit.Column(6,
			new PixelText("Some critters need Premium", 2),
			new PixelText($"Click a locked one to see {PetName.Current} as it.", 1.5, ArcadeColor.InkSoft, 250)
		);
		// The button opens the Premium upgrade through PremiumUpgrade.Show.
		var button = Button("Get Premium", PixelButtonKind.Primary, 1.5, null, PremiumUpgrade.Show, "grid");
		button.VerticalAlignment = VerticalAlignment.Center;
		var bar = new DockPanel { Margin = new Thickness(12) };
		DockPanel.SetDock(button, Dock.Right);
		bar.Children.Add(button);
		column.VerticalAlignment = VerticalAlignment.Center;
		column.Margin = new Thickness(0, 0, 14, 0);
		bar.Children.Add(column);
		return new PixelPanelBox(bar, ArcadeColor.PaperDeep);
	}

	public void SwitchSection(int next)
	{
		// Re-picking the open tab does nothing and keeps its scroll position.
		if (section == next)
		{
			return;
		}
		section = next;
		// Every selection and hover is cleared, because each one belongs to the old section's
		// tiles.
		selected = null;
		hovered = null;
		special = null;
		hoveredSpecial = null;
		//Opening Limited hands out the gift if it is due.
		if (next == 3)
		{
			CapsuleShop.Shared.OpenGiftIfNeeded();
		}
		Build();
		// The scroll is reset after Build, so the new grid starts at its top.
		scroller.Offset = new Vector(0, 0);
	}

	private List<ShopItem> Worn
	{
		get
		{
			var look = Progress.ShownLook;
			// Worn gear is listed before worn outfits.
			return look.WornGear.Select(g => (ShopItem)new ShopItem.GearItem(g))
				.Concat(look.Outfits.Select(o => (ShopItem)new ShopItem.OutfitItem(o)))
				.ToList();
		}
	}

	/// <summary>
	/// Takes off each piece given, with one sound and one hop.
	/// </summary>
	public void TakeOff(List<ShopItem> pieces)
	{
		// One gate check covers the whole batch. Items other than outfits and gear, such as skins,
		// are skipped silently.
		if (!HubKit.Gate(ref lastChange))
		{
			return;
		}
		foreach (var item in pieces)
		{
			switch (item)
			{
			case ShopItem.OutfitItem outfit:
				Progress.TakeOff(outfit.Outfit);
				break;
			case ShopItem.GearItem gear:
				Progress.TakeOff(gear.Gear);
				break;
			}
		}
		SoundPlayer.Shared.Play(GameSound.Select);
		buddy.Fire(BuddyReaction.Hop);
		Schedule();
	}

	private void BuildDetail()
	{
		if (!premiums && section == 3)
		{
			//The capsule column keeps its own state, so it is refreshed rather
			//than thrown away on every rebuild the way the grid and tabs are.
			if (capsuleColumn is null)
			{
				capsuleColumn = new CapsuleColumn();
			}
			// The column is swapped in only when it is not already the sole child, so focus inside
			// it is not lost on an ordinary rebuild.
			if (detailHost.Children.Count != 1 || detailHost.Children[0] != capsuleColumn)
			{
				detailHost.Children.Clear();
				Buttons.RemoveAll(button => button.Tag as string == "detail");
				HubKit.Detach(buddy);
				detailHost.Children.Add(capsuleColumn);
			}
			detailHost.Margin = new Thickness(0);
			// The second argument is true only when neither the reveal nor the odds sheet is
			// wanted. Drew and ShowOdds are the callbacks the column calls.
			capsuleColumn.Refresh(LimitedMachine,
				capsuleResults.Count == 0 && !showOdds,
				Drew, ShowOdds);
			return;
		}
		detailHost.Margin = new Thickness(16, 0);
		detailHost.Children.Clear();
		Buttons.RemoveAll(button => button.Tag as string == "detail");
		HubKit.Detach(buddy);
		var column = new StackPanel
		{
			Orientation = Orientation.Vertical,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		buddy.HorizontalAlignment = HorizontalAlignment.Center;
		buddy.Margin = new Thickness(0, 0, 0, 12);
		column.Children.Add(buddy);
		if (premiums)
		{
			// A hovered product previews over the picked one.
			var product = hoveredSpecial ?? special;
			buddy.Look = product is { } shown ? LookWearing(shown) : Progress.ShownLook;
			if (product is { } chosen)
			{
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(chosen.Title, 2),
					0, 0, 0, 6)));
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(chosen.Contents,
					1.5, ArcadeColor.InkSoft, 200, HorizontalAlignment.Center), 0, 0, 0, 12)));
				// The status area keeps a fixed 76 height, and the empty case uses a 76-high box,
				// so the pane does not jump between products.
				var statusRow = new Panel { Height = 76 };
				statusRow.Children.Add(SpecialStatus(chosen));
				column.Children.Add(statusRow);
			}
			else
			{
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText("Premiums", 2,
					ArcadeColor.InkSoft), 0, 0, 0, 6)));
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(
						"Pick one to see it on " + PetName.Current, 1.5, ArcadeColor.InkSoft),
					0, 0, 0, 12)));
				column.Children.Add(HubKit.Box(1, 76));
			}
		}
		else
		{
			// A hovered item previews over the selected one, and with neither the buddy shows the
			// look as it is.
			var target = hovered ?? selected;
			buddy.Look = target is { } shown ? LookWearing(shown) : Progress.ShownLook;
			if (target is { } item)
			{
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(item.Title, 2),
					0, 0, 0, 6)));
				var banner = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6,
					HorizontalAlignment = HorizontalAlignment.Center,
					Margin = new Thickness(0, 0, 0, 12)
				};
				banner.Children.Add(HubKit.VCenter(new PixelText(item.Rarity.Title, 1.5, item.Rarity.Color)));
				if (item is ShopItem.GearItem homed)
				{
					banner.Children.Add(HubKit.VCenter(new PixelText(homed.Gear.Species.Name + " only",
						1.5, ArcadeColor.InkSoft)));
				}
				if (item.IsPremiumOnly)
				{
					banner.Children.Add(HubKit.VCenter(new PremiumMark(1.5)));
					banner.Children.Add(HubKit.VCenter(new PixelText("Premium only", 1.5,
						ArcadeColor.InkSoft)));
				}
				column.Children.Add(banner);
				// A fixed 64 height keeps the pane steady, matching the 64-high box and the list's
				// MinHeight used when nothing is picked.
				var statusRow = new Panel { Height = 64 };
				statusRow.Children.Add(Status(item));
				column.Children.Add(statusRow);
			}
			else
			{
				column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText("Wearing now", 2,
					ArcadeColor.InkSoft), 0, 0, 0, 6)));
				var worn = Worn;
				if (worn.Count == 0)
				{
					column.Children.Add(HubKit.Centered(HubKit.Pad(new PixelText(
						"Pick something to try it on", 1.5, ArcadeColor.InkSoft), 0, 0, 0, 12)));
					column.Children.Add(HubKit.Box(1, 64));
				}
				else
				{
					var list = new StackPanel
					{
						Orientation = Orientation.Vertical,
						Spacing = 8,
						MinHeight = 64,
						Margin = new Thickness(0, 0, 0, 12),
						HorizontalAlignment = HorizontalAlignment.Center
					};
					foreach (var one in worn)
					{
						// Each lambda captures its own piece, so a Take off button removes only
						// that one.
						list.Children.Add(HubKit.Column(4,
							HubKit.Centered(new PixelText(one.Title, 1.5, ArcadeColor.Ink)),
							HubKit.Centered(Button("Take off", PixelButtonKind.Plain,
								1.5, null, () => TakeOff([one]), "detail"))
						));
					}
					// Take off all shows only when more than one piece is worn, and it takes off
					// the list as it stood when the pane was built.
					if (worn.Count > 1)
					{
						list.Children.Add(HubKit.Centered(
							Button("Take off all", PixelButtonKind.Plain, 1.5, null,
								() => TakeOff(worn), "detail")));
					}
					column.Children.Add(list);
				}
			}
		}
		detailHost.Children.Add(column);
	}

	/// <summary>
	/// What the detail pane says about a product: that it is owned and what it
	/// does, or its price and how to buy it.
	/// </summary>
	private Control SpecialStatus(StoreProduct product)
	{
		var status = new StackPanel
		{
			Orientation = Orientation.Vertical,
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		if (StoreShared.Owns(product))
		{
			status.Spacing = 10;
			// An owned bundle always says Yours for good. Other owned products describe their
			// first skin or outfit.
			status.Children.Add(HubKit.Centered(new PixelText(
				product.Group == StoreGroup.Bundles ? "Yours for good"
				: SpecialOwnedLine(product), 1.5, ArcadeColor.InkSoft)));
			// The action button shows only for the picked product, not for a hovered preview, and
			// only when SpecialIntent finds something to do.
			if (special == product && SpecialIntent(product) is { } intent)
			{
				status.Children.Add(HubKit.Centered(Button(intent.Title,
					intent == ShopIntent.Current ? PixelButtonKind.Plain : PixelButtonKind.Primary,
					2, 140, () => ActOn(product, intent), "detail")));
			}
		}
		else
		{
			status.Spacing = 6;
			var payments = Payments.Shared;
			// The Buy button shows only for the picked product. A hovered one shows just its
			// price.
			if (special == product)
			{
				var buy = Button(
					payments.IsBusy(product.ProductId) ? "Opening..." : "Buy for " + product.PriceText,
					PixelButtonKind.Primary, 2, 140,
					() => Buy(product), "detail");
				// While any payment is busy, the button is disabled even for other products.
				buy.IsEnabled = payments.Busy is null;
				status.Children.Add(HubKit.Centered(buy));
			}
			else
			{
				status.Children.Add(HubKit.Centered(new PixelText(product.PriceText, 2)));
			}
			// A Payments disclosure text for the product takes the place of the bundle line below.
			if (payments.Text(product.ProductId) is { } disclosure)
			{
				status.Children.Add(HubKit.Centered(new PixelText(disclosure, 1, ArcadeColor.Ink, 200,
					HorizontalAlignment.Center)));
			}
			else if (product.Group == StoreGroup.Bundles)
			{
				//A bundle says what its pieces cost bought apart, or which of them
				//are already owned.
				var already = StoreShared.AlreadyOwned(product);
				// With none of the bundle's pieces owned, the line gives their separate total in
				// dollars. Otherwise it names the owned ones joined with "and".
				status.Children.Add(HubKit.Centered(already.Count == 0
					? new PixelText(StoreProductExtensions.Dollars(product.SeparateCents) + " if bought one by one",
						1, ArcadeColor.InkSoft)
					: new PixelText("You already have " + string.Join(" and ", already),
						1, ArcadeColor.InkSoft, 200, HorizontalAlignment.Center)));
			}
		}
		return status;
	}

	private static string SpecialOwnedLine(StoreProduct product)
	{
		// Checks the first skin against Progress.Look, then the first outfit. A product with
		// neither reads Yours for good.
		if (product.Skins.Length > 0)
		{
			return Progress.Look.Skin == product.Skins[0] ? PetName.Current + " is this now"
				: "In your collection";
		}
		if (product.Outfits.Length > 0)
		{
			return Progress.IsWearing(product.Outfits[0]) ? "You have it on" : "In your closet";
		}
		return "Yours for good";
	}

	private static ShopIntent? SpecialIntent(StoreProduct product)
	{
		// A bundle never offers Become, but one holding outfits still falls through to Wear or
		// TakeOff on its first outfit.
		if (product.Skins.Length > 0 && product.Group != StoreGroup.Bundles)
		{
			return Progress.Look.Skin == product.Skins[0] ? ShopIntent.Current : ShopIntent.Become;
		}
		if (product.Outfits.Length > 0)
		{
			return Progress.IsWearing(product.Outfits[0]) ? ShopIntent.TakeOff : ShopIntent.Wear;
		}
		return null;
	}

	/// <summary>
	/// Becomes, puts on or takes off what an owned product holds.
	/// </summary>
	public void ActOn(StoreProduct product, ShopIntent intent)
	{
		// Current is rejected before the gate, so a click on Your plan style buttons does not
		// touch lastChange.
		if (intent == ShopIntent.Current ||
			!HubKit.Gate(ref lastChange))
		{
			return;
		}
		switch (intent)
		{
		// Each case needs the matching content. Anything else leaves through default with no sound
		// and no hop.
		case ShopIntent.Become when product.Skins.Length > 0:
			Progress.Paint(product.Skins[0]);
			break;
		case ShopIntent.Wear when product.Outfits.Length > 0:
			Progress.Wear(product.Outfits[0]);
			break;
		case ShopIntent.TakeOff when product.Outfits.Length > 0:
			Progress.TakeOff(product.Outfits[0]);
			break;
		default:
			return;
		}
		SoundPlayer.Shared.Play(GameSound.Select);
		buddy.Fire(BuddyReaction.Hop);
		Schedule();
	}

	public bool Buy(StoreProduct product)
	{
		// A refused gate returns before any purchase is started.
		if (!HubKit.Gate(ref lastChange))
		{
			return false;
		}
		StoreShared.Purchase(product);
		SoundPlayer.Shared.Play(GameSound.Select);
		return false;
	}

	private Control Status(ShopItem item)
	{
		var status = new StackPanel
		{
			Orientation = Orientation.Vertical,
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		//An owned gear piece that doesn't fit the critter now shown.
		if (Owns(item) && !IsLocked(item) && !FitsCurrentCritter(item)
			&& item is ShopItem.GearItem homed)
		{
			status.Children.Add(HubKit.Centered(new PixelText(
				"Fits " + homed.Gear.Species.Name + " only", 1.5, ArcadeColor.InkSoft)));
		}
		else if (Owns(item) && !IsLocked(item))
		{
			status.Spacing = 10;
			status.Children.Add(HubKit.Centered(new PixelText(OwnedLine(item), 1.5, ArcadeColor.InkSoft)));
			if (selected == item)
			{
				var intent = IntentFor(item);
				// Inside Inventory, Become reads Use this critter. The button is plain when the
				// item is already in use.
				status.Children.Add(HubKit.Centered(Button(
					section == 2 && intent == ShopIntent.Become ? "Use this critter"
						: intent.Title,
					IsActive(item) ? PixelButtonKind.Plain : PixelButtonKind.Primary,
					2, 140, () => Act(item, intent), "detail")));
			}
		}
		else if (IsLocked(item))
		{
			status.Spacing = 10;
			var box = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			box.Children.Add(HubKit.VCenter(new PixelLock(null)));
			// Locked and owned reads Yours again with Premium. Locked and unowned shows the coin
			// price.
			box.Children.Add(HubKit.VCenter(Owns(item)
				? new PixelText("Yours again with Premium", 1.5, ArcadeColor.InkSoft)
				: (Control)new PixelCoins(item.Price, 1.5)));
			status.Children.Add(box);
			// Get Premium shows only for the selected tile.
			if (selected == item)
			{
				status.Children.Add(HubKit.Centered(Button("Get Premium",
					PixelButtonKind.Primary, 2, 140, PremiumUpgrade.Show, "detail")));
			}
		}
		else
		{
			status.Spacing = 8;
			int coins = Progress.Coins;
			// With a price of 120 and 90 coins, need is 30: the bar fills to 0.75 and 30 is shown
			// as to go.
			int need = item.Price - coins;
			status.Children.Add(HubKit.Centered(new PixelCoins(item.Price, 2)));
			// The bar is built only when the price exceeds the coins, so a free item never reaches
			// the division.
			if (need > 0)
			{
				status.Children.Add(HubKit.Centered(new PixelBar(
					(double)coins / item.Price, item.Rarity.Color, 1)
				{
					Width = 150,
					Height = 8
				}));
				status.Children.Add(HubKit.Centered(new PixelText(
						GameSession.Formatted(need) + " to go", 1.5, ArcadeColor.InkSoft)));
			}
			else if (selected == item)
			{
				status.Children.Add(HubKit.Centered(Button(ShopIntent.Buy.Title,
					PixelButtonKind.Primary, 2, 140,
					() => Act(item, ShopIntent.Buy), "detail")));
			}
		}
		return status;
	}

	/// <summary>
	/// Skins say whether the pet is this skin now. Outfits and gear say whether they are worn.
	/// </summary>
	private string OwnedLine(ShopItem item) => item switch
	{
		ShopItem.SkinItem => IsActive(item) ? PetName.Current + " is this now" : "In your collection",
		_ => IsActive(item) ? "You have it on" : "In your closet",
	};

	/// <summary>
	/// Unowned always maps to Buy. Owned skins map to Current or Become, and everything else to
	/// TakeOff or Wear.
	/// </summary>
	public ShopIntent IntentFor(ShopItem item) => Owns(item) switch
	{
		false => ShopIntent.Buy,
		true => item switch
		{
			ShopItem.SkinItem => IsActive(item) ? ShopIntent.Current : ShopIntent.Become,
			_ => IsActive(item) ? ShopIntent.TakeOff : ShopIntent.Wear,
		}
	};

	/// <summary>
	/// Any item kind not listed counts as unowned.
	/// </summary>
	public static bool Owns(ShopItem item) => item switch
	{
		ShopItem.OutfitItem one => Progress.OwnedOutfits.Contains(one.Outfit),
		ShopItem.SkinItem one => Progress.OwnedSkins.Contains(one.Skin),
		ShopItem.GearItem one => Progress.Owns(one.Gear),
		_ => false
	};

	public static bool IsActive(ShopItem item) => item switch
	{
		ShopItem.OutfitItem one => Progress.IsWearing(one.Outfit),
		ShopItem.SkinItem one => Progress.ShownLook.Skin == one.Skin,
		ShopItem.GearItem one => Progress.IsWearing(one.Gear),
		_ => false
	};

	public static bool IsLocked(ShopItem item) =>
		item.IsPremiumOnly && !Settings.IsPremium;

	private static Look TileLook(ShopItem item)
	{
		var look = Progress.ShownLook;
		switch (item)
		{
		case ShopItem.OutfitItem one:
			// The outfit is shown alone on the current skin, without anything else the pet wears.
			var tried = new Look { Skin = look.Skin };
			if (one.Outfit.Slot == OutfitSlot.Head)
			{
				tried.Hat = one.Outfit;
			}
			else
			{
				tried.Face = one.Outfit;
			}
			return tried;
		case ShopItem.SkinItem one:
			return new Look { Skin = one.Skin };
		case ShopItem.GearItem one:
			//Gear is shown on a skin of its own species.
			return new Look
			{
				Skin = one.Gear.Species == look.Skin.Species ? look.Skin : GearSkin(one.Gear),
				Gear = [one.Gear]
			};
		// Any other item kind shows the look as it is.
		default:
			return look;
		}
	}

	/// <summary>
	/// The shown look with the item tried on, without changing which one is selected.
	/// </summary>
	private static Look LookWearing(ShopItem item)
	{
		var look = Progress.ShownLook;
		switch (item)
		{
		case ShopItem.OutfitItem one:
			look.PutOn(one.Outfit);
			break;
		case ShopItem.SkinItem one:
			look.Skin = one.Skin;
			break;
		case ShopItem.GearItem one:
			// Gear for another species first switches to that species' skin through GearSkin.
			if (one.Gear.Species != look.Skin.Species)
			{
				look.Skin = GearSkin(one.Gear);
			}
			// Worn gear of the same species and slot is replaced. With a hat gear of species X
			// worn, trying another X hat swaps it, while an X neck piece stays.
			look.Gear = look.Gear
				.Where(placed => placed.Species != one.Gear.Species || placed.Slot != one.Gear.Slot)
				.Append(one.Gear)
				.ToArray();
			break;
		}
		return look;
	}

	public void Act(ShopItem item, ShopIntent intent)
	{
		// The lock is checked first, so a locked item never buys, wears or becomes, even with a
		// valid intent.
		if (IsLocked(item) || intent == ShopIntent.Current || !HubKit.Gate(ref lastChange))
		{
			return;
		}
		switch (item)
		{
		case ShopItem.OutfitItem one:
			switch (intent)
			{
			case ShopIntent.Buy:
				// Buy returns at once, because BuyItem plays its own sound and reaction and
				// schedules by itself.
				BuyItem(item);
				return;
			case ShopIntent.Wear:
				Progress.Wear(one.Outfit);
				break;
			case ShopIntent.TakeOff:
				Progress.TakeOff(one.Outfit);
				break;
			// An intent that does not suit the item kind, such as Become on an outfit, returns
			// with no sound.
			default:
				return;
			}
			break;
		case ShopItem.SkinItem one:
			switch (intent)
			{
			case ShopIntent.Buy:
				BuyItem(item);
				return;
			case ShopIntent.Become:
				Progress.Paint(one.Skin);
				break;
			default:
				return;
			}
			break;
		case ShopItem.GearItem one:
			switch (intent)
			{
			case ShopIntent.Buy:
				BuyItem(item);
				return;
			case ShopIntent.Wear:
				Progress.Wear(one.Gear);
				break;
			case ShopIntent.TakeOff:
				Progress.TakeOff(one.Gear);
				break;
			default:
				return;
			}
			break;
		default:
			// An unknown item kind can only be bought. Any other intent on it does nothing.
			if (intent == ShopIntent.Buy)
			{
				BuyItem(item);
			}
			return;
		}
		SoundPlayer.Shared.Play(GameSound.Select);
		buddy.Fire(BuddyReaction.Hop);
		Schedule();
	}

	private void BuyItem(ShopItem item)
	{
		bool bought = item switch
		{
			ShopItem.OutfitItem one => Progress.Buy(one.Outfit),
			ShopItem.SkinItem one => Progress.Buy(one.Skin),
			ShopItem.GearItem one => Progress.Buy(one.Gear),
			_ => false
		};
		// A failed buy plays the wrong sound and the no reaction. Schedule runs either way.
		if (bought)
		{
			SoundPlayer.Shared.Play(GameSound.Buy);
			buddy.Fire(BuddyReaction.Love);
		}
		else
		{
			SoundPlayer.Shared.Play(GameSound.Wrong);
			buddy.Fire(BuddyReaction.No);
		}
		Schedule();
	}

	/// <summary>
	/// Keys under which the inventory filter and the per-group sorts are saved in
	/// Defaults.Standard. Changing them drops the saved values.
	/// </summary>
	private static class InventoryKey
	{
		public const string Filter = "shop.inventoryFilter";
		public const string Sorts = "shop.inventorySorts";
	}

	private static class LimitedKey
	{
		/// <summary>
		/// Key under which the chosen capsule machine is saved. LimitedMachine reads it and
		/// ChooseMachine writes it.
		/// </summary>
		public const string Machine = "shop.limitedMachine";
	}
}
