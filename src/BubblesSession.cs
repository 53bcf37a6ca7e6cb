/*
 * Runs one round of the bubble game. Update advances the clock, clears expired effects, announces
 * stages, counts down to the next blow and moves bubbles upward, counting each one that leaves the
 * top as a miss. Press finds the nearest bubble within reach of the click, removes it, updates
 * combo and score, and spawns a popup, a ring and flecks. SetUp restores every list, counter and
 * timestamp before a round. The round ends through Finish when time runs out or misses reach
 * MaxMisses.
 */
using Avalonia;using Avalonia.Controls;using Avalonia.Media;using System;using System.Collections.Generic;using System.Linq;

namespace FenneFen;

public sealed class BubblesSession: GameSession
{
    public const double Duration=60,RampTime=60;
    public const int MaxMisses=20;
    public const double ComboWindow=1.2;
    public const int TopCombo=5;
    public const double GrowTime=0.15;
    /// <summary>
    /// Radius is the full-grown size, Born is the Elapsed value at spawn, Rise is the upward speed
    /// in pixels per second, and Wobble is the phase offset of the sideways sway.
    /// </summary>
    public record struct Bubble(Point Center,double Vx,double Rise,double Radius,bool Golden,double Hue,double Wobble,double Born);
    public record struct Drop(Point Point,Vector Velocity,double Time,Color Color);
    public readonly record struct Ring(Point Center,double Radius,double Time,bool Golden);
    public readonly record struct Popup(string Text,Point Point,double Time,bool Hot);

    public List<Bubble> Bubbles {get;private set;}=[];
    public List<Drop> Drops {get;private set;}=[];
    public List<Ring> Rings {get;private set;}=[];
    public List<Popup> Popups {get;private set;}=[];
    public double TimeLeft {get;private set;}=Duration;
    public int Misses {get;private set;}
    public int Combo {get;private set;}
    public int BestCombo {get;private set;}
    public int Popped {get;private set;}
    /// <summary>
    /// These timestamps start at -10 so that checks like "Elapsed minus time under 0.6" are false
    /// at the start of a round.
    /// </summary>
    public double LastPop {get;private set;}=-10;
    public double MissFlash {get;private set;}=-10;
    public double WhiffTime {get;private set;}=-10;
    public double BlowStart {get;private set;}
    public Point WhiffPoint {get;private set;}
    public string ShoutText {get;private set;}="";
    public double ShoutTime {get;private set;}=-10;
    /// <summary>
    /// lastTick is the last whole second already counted down. stageShown is the highest stage
    /// already announced.
    /// </summary>
    private int lastTick,stageShown;
    /// <summary>
    /// Seconds until the next blow. The first blow comes 0.6 s into the round.
    /// </summary>
    private double nextBlow=0.6;
    public Random Rng {get;set;}=new();

    public BubblesSession(MiniGame game):base(game){}

    public override string Status=>$"{Clock(TimeLeft)}  ·  Missed {Misses}/{MaxMisses}";
    /// <summary>
    /// Misses are checked first, so a round lost to escapes gets that title however many bubbles
    /// were popped.
    /// </summary>
    public override string OverTitle=>Misses>=MaxMisses?"Bubbles got away":Popped<40?"Time's up":"Lots of pops";
    public override string? OverDetail
    {
        get
        {
            if(Popped<=0)return null;
            var s=$"Popped {Popped} bubble{(Popped==1?"":"s")}";
            return BestCombo>=4?s+$" · best combo {BestCombo}":s;
        }
    }
    public override Control Board()=>new BubblesBoard(this);

    // Where the buddy stands and where the bubbles come from (its mouth).
    public Point Feet=>new(Math.Min(Math.Max(FenneFenStart.X,Cell*10),Arena.Width-Cell*10),Math.Max(FenneFenStart.Y,Arena.Height*0.45));
    public Point CritterCenter=>new(Feet.X,Feet.Y-Cell*7);
    public Point Mouth=>new(CritterCenter.X,CritterCenter.Y+Cell*2);
    /// <summary>
    /// Seconds since the current blow windup began. Pose uses it to choose the blowing faces.
    /// </summary>
    public double BlowPhase=>Elapsed-BlowStart;

    public double Progress=>Math.Min(1,Elapsed/RampTime);
    // 0 until the last 15 seconds, 1 at the end.
    public double Hurry=>Math.Min(1,Math.Max(0,(15-TimeLeft)/15));
    /// <summary>
    /// At the start the gap is 0.9 s, and at full progress it is 0.5 s. With Hurry at 1 the gap
    /// shrinks by GrowTime (0.15) to 0.425 s.
    /// </summary>
    public double BlowGap=>(0.9-0.4*Progress)*(1-GrowTime*Hurry);
    /// <summary>
    /// Speed is a fraction of arena height per second, from 0.13 up to 0.28, raised 30% more at the
    /// very end. For a 600 px arena that is 78 px/s at the start.
    /// </summary>
    public double RiseSpeed=>Arena.Height*(0.13+GrowTime*Progress)*(1+0.3*Hurry);
    public double DoubleChance=>0.1+0.35*Progress;
    /// <summary>
    /// Stays zero until Progress passes 0.6 and peaks at 0.16. Blow tests the same roll against
    /// both chances, so a triple replaces part of the double range.
    /// </summary>
    public double TripleChance=>Math.Max(0,Progress-0.6)*0.4;

    public override void SetUp()
    {
        Bubbles=[];Drops=[];Rings=[];Popups=[];
        TimeLeft=Duration;Misses=0;Combo=0;BestCombo=0;Popped=0;
        LastPop=MissFlash=WhiffTime=ShoutTime=-10;
        ShoutText="";stageShown=0;BlowStart=0;nextBlow=0.6;
        // Starting at 60 means the first change of the countdown is seen when the ceiling drops to
        // 59.
        lastTick=(int)Duration;
    }

    public override void Update(double dt)
    {
        double step=dt;
        TimeLeft-=dt;
        Popups.RemoveAll(p=>Elapsed-p.Time>1);
        Rings.RemoveAll(r=>Elapsed-r.Time>0.35);
        UpdateDrops(step);

        int sec=(int)Math.Ceiling(TimeLeft);
        // Only the last five whole seconds tick.
        if(sec<lastTick){lastTick=sec;if(sec<=5&&sec>0)SoundPlayer.Shared.Play(GameSound.Tick);}
        // Returning here skips the combo, blow and movement steps on the final frame.
        if(TimeLeft<=0){TimeLeft=0;SoundPlayer.Shared.Play(GameSound.Win);Finish();return;}
        if(Combo>0&&Elapsed-LastPop>ComboWindow)Combo=0;

        // Stage 0 covers the first 20 s, stage 1 runs to 40 s, then stage 2 follows, and stage 3
        // starts once 10 s or less remain. Because stageShown only rises, each shout plays once
        // and stage 0 is never shown.
        int stage=TimeLeft<=10?3:Math.Min(2,(int)(Elapsed/20));
        if(stage>stageShown)
        {
            stageShown=stage;
            ShoutText=new[]{"","Faster","Bubble storm","Hurry"}[stage];ShoutTime=Elapsed;
            SoundPlayer.Shared.Play(GameSound.Go);
        }

        nextBlow-=dt;
        // The windup starts 0.35 s before the blow. The 0.5 s guard keeps one windup from
        // restarting every frame inside that window.
        if(nextBlow<=0.35&&BlowStart<Elapsed-0.5)BlowStart=Elapsed;
        if(nextBlow<=0)
        {
            Blow();
            // Jitter of plus or minus 25% around BlowGap.
            nextBlow=BlowGap*DeskRandom.Range(Rng,0.75,1.25);
        }
        MoveBubbles(step);
    }

    private void Blow()
    {
        double r=DeskRandom.Unit(Rng);
        int count=r<TripleChance?3:r<DoubleChance?2:1;
        for(int i=0;i<count;i++)
        {
            double fall=DeskRandom.Unit(Rng);
            // Rolls under 0.3 give small bubbles (2.8 to 3.6 cells), rolls under 0.7 give medium
            // ones, and the rest give large ones (6.2 to 8 cells).
            double scale=fall<0.3?DeskRandom.Range(Rng,2.8,3.6):fall<0.7?DeskRandom.Range(Rng,4.2,5.4):DeskRandom.Range(Rng,6.2,8.0);
            double radius=Cell*scale;
            bool golden=DeskRandom.Unit(Rng)<0.07;
            double side=Rng.Next(2)==0?1:-1;
            double vx=side*DeskRandom.Range(Rng,40,160)*Math.Max(0.8,Cell/6);
            // ComboWindow (1.2) serves here as a plain factor, so bigger bubbles rise slower. A
            // 3-cell bubble gets 1.2 - 3/16 = 1.01, and an 8-cell bubble gets 0.7.
            double rise=RiseSpeed*DeskRandom.Range(Rng,0.8,1.25)*(ComboWindow-radius/(Cell*16));
            // A bubble spawns 3 cells to the side it drifts toward, lifted by 0.4 of its radius.
            Bubbles.Add(new(new(Mouth.X+side*Cell*3,Mouth.Y-radius*0.4),vx,rise,radius,golden,DeskRandom.Range(Rng,0.45,0.9),DeskRandom.Range(Rng,0,2*Math.PI),Elapsed));
        }
        SoundPlayer.Shared.Play(GameSound.Bubble);
    }

    private void MoveBubbles(double step)
    {
        var kept=new List<Bubble>(Bubbles.Count);
        foreach(var b in Bubbles)
        {
            double age=Elapsed-b.Born;
            double grow=Math.Min(1,age/GrowTime);
            // Rise starts at 30% of full speed and reaches full speed once growth hits 0.7, which
            // is about 0.1 s after birth.
            double rise=b.Rise*Math.Min(1,0.3+grow);
            double y=b.Center.Y-rise*step;
            // Exponential damping scaled by step is independent of frame rate. After one second
            // about 25% of the sideways speed remains.
            double vx=b.Vx*Math.Exp(-1.4*step);
            // The sway is added to this frame's motion only and is never stored in Vx.
            double sway=Math.Sin(age*2.4+b.Wobble)*Cell*5;
            double x=b.Center.X+(vx+sway)*step;
            // Walls use the full radius, not the grown radius.
            double wall=b.Radius;
            if(x<wall){x=wall;vx=Math.Abs(vx);}
            if(x>Arena.Width-wall){x=Arena.Width-wall;vx=-Math.Abs(vx);}
            var moved=b with{Center=new(x,y),Vx=vx};
            // A bubble escapes once its bottom edge is above the arena top.
            if(moved.Center.Y+moved.Radius<0)
            {
                Misses++;MissFlash=Elapsed;SoundPlayer.Shared.Play(GameSound.Wrong);
                // Bubbles keeps only those handled before this one, and the round ends at once.
                if(Misses>=MaxMisses){Bubbles=kept;SoundPlayer.Shared.Play(GameSound.Lose);Finish();return;}
                continue;
            }
            kept.Add(moved);
        }
        Bubbles=kept;
    }

    public double RadiusOf(Bubble bubble)
    {
        double age=Elapsed-bubble.Born;
        double grow=Math.Min(1,age/GrowTime);
        // A bubble grows from 30% to full size over GrowTime. Press uses this radius for its hit
        // test.
        return bubble.Radius*(0.3+0.7*grow);
    }

    public double HeightOf(Bubble bubble)
    {
        // Height is 0 at the mouth and reaches 1 at 4 cells below the arena top. The divisor is
        // floored at 1 to avoid division by zero.
        double top=Math.Max(1,Mouth.Y-Cell*4);
        return Math.Min(1,Math.Max(0,(Mouth.Y-bubble.Center.Y)/top));
    }

    public int PointsFor(Bubble bubble)
    {
        double basePoints=bubble.Radius<Cell*4?30:bubble.Radius<Cell*6?20:10;
        double points=basePoints*(1+HeightOf(bubble));
        // Example: base 10 at height 0.25 gives 12.5, then 2.5 fives, which rounds away from zero
        // to 3, giving 15. A 3-cell bubble at height 0.5 gives 45, which is 135 if golden.
        int pts=(int)Math.Round(points/5,MidpointRounding.AwayFromZero)*5;
        return bubble.Golden?pts*3:pts;
    }

    /// <summary>
    /// Appends directly, without the spawn logic or blow sound of Blow.
    /// </summary>
    public void AddBubble(Bubble bubble)=>Bubbles.Add(bubble);

    public override void Press(Point point)
    {
        int? hit=null;
        double best=double.MaxValue;
        for(int i=0;i<Bubbles.Count;i++)
        {
            var b=Bubbles[i];
            double dist=DeskPx.Hypot(point.X-b.Center.X,point.Y-b.Center.Y);
            // The reach is 1.5 cells beyond the grown radius. Among overlapping bubbles, the click
            // takes the one whose center is closest.
            double tolerance=RadiusOf(b)+Cell*1.5;
            if(dist<tolerance&&dist<best)
            {
                best=dist;
                hit=i;
            }
        }
        if(hit==null)
        {
            WhiffTime=Elapsed;WhiffPoint=point;
            // A click on empty space breaks any running combo, and the tick plays only when a
            // combo was actually lost.
            if(Combo>0){Combo=0;SoundPlayer.Shared.Play(GameSound.Tick);}
            return;
        }

        var bubble=Bubbles[hit.Value];
        Bubbles.RemoveAt(hit.Value);
        // A pop within 1.2 s of the previous pop extends the combo. Update also resets it once
        // that window lapses.
        Combo=Elapsed-LastPop<=ComboWindow?Combo+1:1;
        LastPop=Elapsed;
        BestCombo=Math.Max(BestCombo,Combo);
        Popped++;
        // Combos 1 to 3 score x1, combos 4 to 7 score x2, and so on up to the cap of x5 from combo
        // 16.
        int mult=Math.Min(TopCombo,1+Combo/4);
        int gained=PointsFor(bubble)*mult;
        Score+=gained;
        string call=mult>1?$"+{gained} x{mult}":$"+{gained}";
        int half=PixelFont.Width(call)*2+10;
        // half estimates half the text width so the tag stays inside the arena. The tag sits above
        // the bubble but no higher than Cell*10+18.
        var tag=new Point(Math.Min(Math.Max(bubble.Center.X,half),Arena.Width-half),Math.Max(Cell*10+18,bubble.Center.Y-bubble.Radius-Cell*2));
        Popups.Add(new(call,tag,Elapsed,bubble.Golden||mult>=4));
        Rings.Add(new(bubble.Center,bubble.Radius,Elapsed,bubble.Golden));
        // The combo, capped at 7, is passed along with the pop sound.
        SoundPlayer.Shared.Play(GameSound.Bubble,Math.Min(7,Combo));
        if(bubble.Golden)SoundPlayer.Shared.Play(GameSound.Coin);

        var color=bubble.Golden?ColorExtensions.Rgb(1,0.84,0.3):DeskPx.Tint(bubble.Hue);
        // There is one fleck plus 8 for each cell of radius, spaced evenly around 0.8 of the rim,
        // and every third one is white.
        int flecks=8+(int)(bubble.Radius/Cell);
        for(int f=0;f<flecks;f++)
        {
            double angle=(double)f/flecks*2*Math.PI;
            double speed=DeskRandom.Range(Rng,90,220)*Math.Max(0.8,Cell/6);
            Drops.Add(new(
                new(bubble.Center.X+Math.Cos(angle)*bubble.Radius*0.8,bubble.Center.Y+Math.Sin(angle)*bubble.Radius*0.8),
                new(Math.Cos(angle)*speed,Math.Sin(angle)*speed),Elapsed,
                f%3==0?Colors.White:color));
        }
    }

    private void UpdateDrops(double step)
    {
        Drops.RemoveAll(d=>Elapsed-d.Time>0.5);
        for(int i=0;i<Drops.Count;i++)
        {
            var d=Drops[i];
            // Gravity of 420 px/s² is applied to velocity before the position update. Drops are
            // removed after 0.5 s.
            var velocity=new Vector(d.Velocity.X,d.Velocity.Y+420*step);
            Drops[i]=d with{Velocity=velocity,
                Point=new(d.Point.X+velocity.X*step,d.Point.Y+velocity.Y*step)};
        }
    }

    public BuddyPose Pose()
    {
        var pose=new BuddyPose();
        // Outside play the buddy smiles, with eyes closed when the round is over and happy eyes
        // otherwise.
        if(Phase!=GamePhase.Playing)
        {
            pose.Mouth=MouthStyle.Smile;
            pose.Eyes=Phase==GamePhase.Over?EyeStyle.Closed:EyeStyle.Happy;
            return pose;
        }
        var phase=BlowPhase;
        // The checks run in priority order: windup, blow, recent pop, recent miss, then idle.
        // Blowing faces therefore override reactions.
        if(phase<0.35)
        {
            pose.Blush=true;
            pose.Eyes=EyeStyle.Squint;
            pose.Mouth=MouthStyle.None;
            pose.Stretch=true;
        }
        else if(phase<0.6)
        {
            pose.Mouth=MouthStyle.Big;
            pose.Eyes=EyeStyle.Closed;
        }
        else if(Elapsed-LastPop<0.4)
        {
            pose.Eyes=EyeStyle.Happy;
            pose.Mouth=MouthStyle.Smile;
            pose.RaiseLeft=Combo>2;
            pose.RaiseRight=Combo>2;
        }
        else if(Elapsed-MissFlash<0.6)
        {
            pose.Eyes=EyeStyle.Surprised;
            pose.Mouth=MouthStyle.Frown;
            pose.LookY=-1;
        }
        else
        {
            pose.Mouth=MouthStyle.Small;
            pose.LookY=-1;
            if(Bubbles.Count>0)
            {
                // The bubble with the smallest Y is the highest one. The buddy turns its eyes only
                // when that bubble is more than 8 cells to either side.
                var nearest=Bubbles.MinBy(b=>b.Center.Y);
                pose.LookX=nearest.Center.X>CritterCenter.X+Cell*8?1:nearest.Center.X<CritterCenter.X-Cell*8?-1:0;
            }
        }
        return pose;
    }
}
