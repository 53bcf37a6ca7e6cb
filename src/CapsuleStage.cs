/*
 * Hosts the machine art over a painted backdrop and animates it from a clock through a
 * DispatcherTimer. The timer runs only while Running holds: motion allowed, Visible set, attached,
 * and the window active. Setting Machine or attaching starts a one-second intro ticked about 30
 * times a second; when it ends, Tick posts Update, which swaps in a 0.45-second idle timer. Frame
 * and Intro are computed from the clock, not counted ticks, so late ticks do not slow the
 * animation.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenneFen.Shared.Models;

namespace FenneFen;

/// <summary>The capsule machine on its stand. While it is on screen and in focus it turns over and draws sparkles.</summary>
public sealed class CapsuleStage : Panel
{
	public const double StageWidth = 204;
	public const double StageHeight = 186;

	// The clock and the motion setting are settable; Twinkles counts the ticks.
	public static int Twinkles { get; private set; }

	public static Func<double> Clock { get; set; } = () => GameSession.Uptime;
	public static Func<bool> ReduceMotion { get; set; } = () => Desktop.Current.ReduceMotion;

	LimitedMachine? machine;
	bool onScreen;
	Window? window;
	DispatcherTimer? timer;
	double? introStart;
	bool introDone;

	readonly CapsuleMachineArt art = new()
	{
		HorizontalAlignment = HorizontalAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(0, 6, 0, 0),
	};

	sealed class Backdrop : PixelControl
	{
		public override void Render(DrawingContext context)
		{
			Rect outer = new(Bounds.Size);
			PixelDrawing.DrawPixelBox(context, outer, 2, CapsuleInk.Stage, Arcade.Outline, false, null, null, false);
			// Inside the 2-unit border the middle 60 percent of the width is lightened, down to a
			// darker 22-unit floor strip.
			Rect face = outer.Deflate(2);
			// A lighter band down the middle, as if the stage were lit from above.
			context.FillRectangle(PixelPaint.Brush(CapsuleInk.StageHigh.Opacity(0.55)),
				new Rect(face.X + face.Width * 0.2, face.Y, face.Width * 0.6, face.Height - 22));
			context.FillRectangle(PixelPaint.Brush(CapsuleInk.StageLow), new Rect(face.X, face.Bottom - 22, face.Width, 22));
		}
	}

	public CapsuleStage()
	{
		Width = StageWidth;
		Height = StageHeight;
		Children.Add(new Backdrop());
		Children.Add(art);
	}

	public CapsuleMachineArt Art => art;
	public bool IsRunning => timer is not null;
	public bool IntroDone => introDone;

	public LimitedMachine? Machine
	{
		get => machine;
		set
		{
			// Reassigning the same machine returns early, so the intro does not replay.
			if (machine == value) return;
			machine = value;
			art.Machine = value;
			StartIntro();
		}
	}

	bool visible = true;

	/// <summary>Turn it off to spend no motion at all.</summary>
	public bool Visible
	{
		get => visible;
		set { if (visible != value) { visible = value; Update(); } }
	}

	bool Active => window?.IsActive ?? false;
	bool Running => !ReduceMotion() && visible && onScreen && Active;

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		window = TopLevel.GetTopLevel(this) as Window;
		if (window is not null)
		{
			// Focus changes feed Update, stopping the timer when the window is deactivated and
			// resuming it when it is activated.
			window.Activated += OnWindowChanged;
			window.Deactivated += OnWindowChanged;
		}
		onScreen = true;
		StartIntro();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// The handlers come off before the reference is dropped, so the old window stops calling
		// into a detached stage.
		if (window is not null)
		{
			window.Activated -= OnWindowChanged;
			window.Deactivated -= OnWindowChanged;
			window = null;
		}
		onScreen = false;
		StopTimer();
		base.OnDetachedFromVisualTree(e);
	}

	void OnWindowChanged(object? sender, EventArgs e) => Update();

	/// <summary>Restarts the intro from the current clock.</summary>
	void StartIntro()
	{
		if (!onScreen) { Update(); return; } // updates run on attach anyway
		introDone = false;
		// StopTimer here makes Update create a fresh timer at the intro rate.
		introStart = Clock();
		StopTimer();
		Update();
	}

	void Update()
	{
		if (ReduceMotion())
		{
			StopTimer();
			// Reduced motion shows a still picture: frame 0 with the intro finished.
			art.Frame = 0;
			art.Intro = 1;
			return;
		}
		if (!Running)
		{
			// Frame keeps its last value here; only Intro is set to finished.
			StopTimer();
			art.Intro = 1; // no ceremony for a cabinet nobody is watching
			return;
		}
		// Draw now, then tick quickly during the intro and slowly once it is done.
		Tick();
		TimeSpan wanted = TimeSpan.FromSeconds(introDone ? 0.45 : 1.0 / 30);
		// A timer already at the wanted rate is kept, so repeated Updates, such as on each focus
		// change, do not restart it.
		if (timer?.Interval == wanted) return;
		StopTimer();
		timer = new DispatcherTimer { Interval = wanted };
		timer.Tick += (_, _) => Tick();
		timer.Start();
	}

	void Tick()
	{
		Twinkles++;
		double elapsed = Clock();
		// Once the intro has run for a second, switch over to the slower idle timer.
		if (!introDone && introStart is { } start && elapsed - start >= 1)
		{
			introDone = true;
			// Posted rather than called, because Update itself calls Tick and would re-enter.
			Dispatcher.UIThread.Post(Update);
		}
		// Frame advances once per 0.45 seconds of clock time; at 10 seconds it is 22.
		art.Frame = (int)Math.Floor(elapsed / 0.45);
		// Intro is seconds since the intro began, so half a second in gives 0.5, and the
		// one-second intro fills Intro's 0 to 1 range.
		art.Intro = introDone ? 1 : introStart is { } at ? elapsed - at : 0;
	}

	void StopTimer()
	{
		timer?.Stop();
		timer = null;
	}
}
