/*
 * Static layout helpers for pages (margins, rows, columns, fixed-column grids, ruled section
 * headers, scrollers, captions), plus a tap gate and a detach helper for re-parenting controls.
 * HubPanel is the base for pages. While it is in the visual tree, it subscribes one callback to
 * the shared models' change events and removes it on detach. Each change goes through Schedule,
 * which merges repeated changes into one posted Rebuild that calls the subclass's Build.
 * Subclasses that widen Watch must widen Unwatch the same way.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Small layout helpers shared by pages.</summary>
public static class HubKit
{
	/// <summary>Interval within which two taps on one control count as a double tap.</summary>
	public static double DoubleClickInterval { get; set; } = .5;

	/// <summary>
	/// UTC is used so that a daylight-saving shift in local time cannot open or close the gate
	/// early.
	/// </summary>
	public static DateTime Now => DateTime.UtcNow;

	/// <summary>True once per double-click interval, no matter how many times the tap
	/// event fires meanwhile. Claims the moment on <paramref name="lastChange"/>.</summary>
	public static bool Gate(ref DateTime lastChange)
	{
		var now = Now;
		// A fresh DateTime field holds MinValue, so the first call passes. With the interval at
		// .5, taps at 0, 0.3 and 0.6 seconds return true, false and true, because a rejected tap
		// does not move lastChange.
		if ((now-lastChange).TotalSeconds<DoubleClickInterval) return false;
		lastChange=now;
		return true;
	}

	/// <summary>Remove a control from whatever panel holds it, so it can be re-parented
	/// (for example moving a live game view from the floating screen level into a slot).</summary>
	public static void Detach(Control control)
	{
		// Only panels, decorators and content controls are handled; a control with any other
		// parent, or none, is left where it is.
		switch(control.Parent)
		{
		case Panel panel:panel.Children.Remove(control);break;
		case Decorator decorator:decorator.Child=null;break;
		case ContentControl host:host.Content=null;break;
		}
	}

	/// <summary>
	/// Returns the same instance with its own type, so it can wrap a control inline while another
	/// control is being built.
	/// </summary>
	public static TAny Pad<TAny>(TAny control, double left=0, double top=0, double right=0, double bottom=0) where TAny : Control { control.Margin=new Thickness(left,top,right,bottom); return control; }

	public static StackPanel Row(double spacing, params Control[] children)
	{
		var row=new StackPanel { Orientation=Orientation.Horizontal, Spacing=spacing };
		foreach(var child in children) row.Children.Add(child);
		return row;
	}

	public static StackPanel Column(double spacing, params Control[] children)
	{
		var column=new StackPanel { Orientation=Orientation.Vertical, Spacing=spacing };
		foreach(var child in children) column.Children.Add(child);
		return column;
	}

	public static Control Centered(Control control) { control.HorizontalAlignment=HorizontalAlignment.Center; return control; }
	public static Control VCenter(Control control) { control.VerticalAlignment=VerticalAlignment.Center; return control; }

	/// <summary>
	/// An empty fixed-size panel, used as a spacer.
	/// </summary>
	public static Control Box(double width, double height) => new Panel { Width=width, Height=height };

	/// <summary>
	/// A page section header: a label, optionally led by a small icon and trailed by an
	/// aligned value, with a 2-pixel rule filling the rest of the row.
	/// </summary>
	public static Control RuleRow(Control leading, Paint? ruleColor=null, Control? trailing=null, Control? before=null)
	{
		// The rule is added last, so LastChildFill lets it take whatever width the leading row and
		// trailing control leave.
		var dock=new DockPanel { LastChildFill=true };
		var row=new StackPanel { Orientation=Orientation.Horizontal, Spacing=8, VerticalAlignment=VerticalAlignment.Center };
		if(before!=null) row.Children.Add(VCenter(before));
		row.Children.Add(VCenter(leading));
		DockPanel.SetDock(row,Dock.Left);
		dock.Children.Add(row);
		// Trailing must be added before the rule; otherwise the rule would no longer be the last
		// child and would not fill the row.
		if(trailing!=null) { trailing.VerticalAlignment=VerticalAlignment.Center; trailing.Margin=new Thickness(8,0,0,0); DockPanel.SetDock(trailing,Dock.Right); dock.Children.Add(trailing); }
		dock.Children.Add(new PixelRule(ruleColor, true, 2) { Margin=new Thickness(8,0,0,0), VerticalAlignment=VerticalAlignment.Center });
		return dock;
	}

	/// <summary>Lay <paramref name="items"/> out row-wise in a fixed number of columns.</summary>
	public static Control Grid(IEnumerable<Control> items, int columns, double spacing=8, double lineSpacing=8)
	{
		var column=new StackPanel { Orientation=Orientation.Vertical, Spacing=lineSpacing };
		StackPanel? row=null; var index=0;
		foreach(var item in items)
		{
			// A new row starts at every multiple of columns: 5 items in 2 columns give rows of 2,
			// 2 and 1, and the last row is not padded. The columns value must be at least 1 for
			// the modulo. An empty sequence gives an empty column.
			if(index%columns==0) { row=new StackPanel { Orientation=Orientation.Horizontal, Spacing=spacing }; column.Children.Add(row); }
			row!.Children.Add(item);
			index++;
		}
		return column;
	}

	/// <summary>
	/// Disabling horizontal scrolling limits content to the viewport width so text wraps. Vertical
	/// scrolling still works with the bar hidden.
	/// </summary>
	public static ScrollViewer Scroller(Control content) => new ScrollViewer {
		Content=content,
		HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
		VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
	};

	public static TextBlock Caption(string text, double size=11, Avalonia.Media.Color? color=null, double? maxWidth=null) => new TextBlock {
		Text=text, FontSize=size, Foreground=new SolidColorBrush(color ?? Arcade.InkSoft), TextWrapping=TextWrapping.Wrap,
		MaxWidth=maxWidth ?? double.PositiveInfinity,
	};
}

/// <summary>
/// Owns a page: every panel <see cref="Rebuild"/>s through its own builder and rebuilds
/// again, at most once per dispatcher pass, whenever a watched model reports a change.
/// </summary>
public abstract class HubPanel : Panel
{
	/// <summary>
	/// pending is set from the moment a rebuild is posted until Rebuild runs. watching stops a
	/// second attach from subscribing twice.
	/// </summary>
	private bool pending;
	private bool watching;

	protected abstract void Build();

	protected HubPanel()
	{
		Background=Brushes.Transparent;
	}

	/// <summary>Tear the page down and build it again.</summary>
	public void Rebuild() { pending=false; Build(); }

	/// <summary>
	/// Rebuild at most once per dispatcher pass, so several changes in a row rebuild
	/// the page only once.
	/// </summary>
	protected void Schedule()
	{
		// Three changes in one pass post a single callback. If Rebuild is called directly before
		// that callback runs, it clears pending and the posted callback does nothing.
		if(pending) return; pending=true;
		Avalonia.Threading.Dispatcher.UIThread.Post(() => { if(pending) Rebuild(); });
	}

	/// <summary>Every shared model whose changes should rebuild this page.</summary>
	protected virtual void Watch(Action changed)
	{
		GameProgress.Shared.Changed += changed;
		AppSettings.Shared.Changed += changed;
		Store.Shared.Changed += changed;
		Payments.Shared.Changed += changed;
		CapsuleShop.Shared.Changed += changed;
		PetName.DidChange += changed;
		ArcadeTheme.Changed += changed;
	}

	/// <summary>
	/// The handler list must mirror Watch exactly; any source left out here keeps calling a page
	/// that is no longer in the tree.
	/// </summary>
	protected virtual void Unwatch(Action changed)
	{
		GameProgress.Shared.Changed -= changed;
		AppSettings.Shared.Changed -= changed;
		Store.Shared.Changed -= changed;
		Payments.Shared.Changed -= changed;
		CapsuleShop.Shared.Changed -= changed;
		PetName.DidChange -= changed;
		ArcadeTheme.Changed -= changed;
	}

	/// <summary>
	/// Each use of this method group makes a new delegate, but delegates with the same target and
	/// method compare equal, so the -= in Unwatch finds it.
	/// </summary>
	private void OnModelChanged() => Schedule();

	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Subscribing only while attached keeps the shared static events from holding on to pages
		// that are no longer shown.
		if(!watching) { watching=true; Watch(OnModelChanged); }
	}
	protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		if(watching) { watching=false; Unwatch(OnModelChanged); }
		base.OnDetachedFromVisualTree(e);
	}
}
