/*
 * Ticks the buddy from compositor frame callbacks, at most once per gap set by Rate; each callback
 * re-requests the next until Stop clears running.
 */
using Avalonia.Controls;
namespace FenneFen;

/// <summary>The reference link: the compositor's frame request, paced by the
/// link rate so the figure snaps at the rate the design asks for.</summary>
public sealed class AnimationFrameLink:IBuddyFrameLink
{
    private readonly TopLevel top;
    private readonly Action tick;
    private bool running=true;
    private double last=double.NegativeInfinity;

    public AnimationFrameLink(TopLevel top,Action tick,BuddyLinkRate rate)
    {
        this.top=top;
        this.tick=tick;
        Rate=rate;
        top.RequestAnimationFrame(OnFrame);
    }
    public BuddyLinkRate Rate{get;set;}
    private double MinimumGap=>Rate switch{BuddyLinkRate.Gentle=>1.0/20,BuddyLinkRate.Normal=>1.0/60,_=>1.0/120};
    private void OnFrame(TimeSpan time)
    {
        if(!running)return;
        var now=BuddyClock.Now();
        // last starts at negative infinity so the first frame ticks; the 0.004 slack lets a
        // slightly early frame tick rather than wait another.
        if(now-last>=MinimumGap-0.004){last=now;tick();}
        if(running)top.RequestAnimationFrame(OnFrame);
    }
    public void Stop()=>running=false;
}
