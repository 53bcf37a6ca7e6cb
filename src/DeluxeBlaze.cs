/*
 * Paints one Blaze frame as colours keyed by canvas index row*Width+x, with body cells placed
 * SwayRows rows down. Paint lays body cells, extra marks and gems into a kind grid, sways flame
 * rows and lifts sparks in frames 1 and 2, then shades flame by the depth and heat from
 * ElementHeat. ColorsFrom and LayersFrom read the result back, falling back to palette colours
 * where nothing was painted.
 */
using Avalonia.Media;
namespace FenneFen;
/// <summary>Blaze's deluxe animation: the body stays, the flame sways.</summary>
public static class DeluxeBlaze
{
    /// <summary>
    /// Added to body cell rows to reach canvas rows; also the count of rows above the floor that
    /// may sway.
    /// </summary>
    private const int SwayRows = 6;
    public const int Frames = 3;
    private const double Rise = 0.6;
    public readonly record struct Mark(int X,int Row,char Key);
    private enum Kind:byte{Empty,Flame,Gem,Face,Spark}
    public static readonly string[] Rows=
    {
        "..............##..",
        "..s...........###.",
        "...#.......#...###",
        "..###.....###..###",
        "..####...####..###",
        "..#####.#####..#QC",
        "..############.#CK",
        "..#############.##",
        "..######QC#####.##",
        "..######CK#####.##",
        "..################",
        "..##ew######we####",
        "..##ee######ee####",
        "..##c########c###.",
        "..###############.",
        "..##############..",
        "...############...",
        "...############...",
        "....##########....",
        "....###....###....",
    };
    private static readonly int Width=18;
    private static readonly int Height=20;
    private static readonly int[] Wave={0,1,1,0,-1,-1};
    private static readonly Color[] Ramp=new uint[]{5904914u,12073518u,15221563u,15764004u,16767050u,16774860u}.Select(h=>ColorExtensions.Hex(h)).ToArray();
    private static readonly Color Spark=ColorExtensions.Hex(16767050u);
    private static readonly Dictionary<char,Color> GemColors=new(){['Q']=ColorExtensions.Hex(15916287u),['C']=ColorExtensions.Hex(10705888u),['K']=ColorExtensions.Hex(4857472u)};
    /// <summary>
    /// Body colours in this set become fixed Face pixels, not flame.
    /// </summary>
    private static readonly HashSet<CellColor> Keep=[CellColor.Eye,CellColor.Marking,CellColor.Shine,CellColor.Inner,CellColor.Gill,CellColor.Blush];
    private static readonly Lazy<List<Mark>> Marks=new(()=>MarksIn(Rows));
    private static readonly Lazy<List<Mark>> Extras=new(()=>ExtrasFor(Marks.Value,Species.Blaze));
    private static readonly Lazy<List<Mark>> Gems=new(()=>Marks.Value.Where(m=>GemColors.ContainsKey(m.Key)).ToList());
    private static readonly Lazy<List<Mark>> Sparks=new(()=>Marks.Value.Where(m=>m.Key=='s').ToList());

    /// <summary>The animation frame for a phase.</summary>
    public static int FrameFor(int phase)=>phase<=0?0:phase%Frames;

    /// <summary>The flame's offset above the body: the lowest of the topmost
    /// pixels in columns 7 and 10, plus one.</summary>
    public static int Top(List<PixelCell> cells)
    {
        int? highest=null;
        foreach(var x in new[]{7,10})
        {
            var here=cells.Where(c=>c.X==x).Select(c=>c.Y).ToList();
            // Keeps the lower of the two tops: tops at 2 and 4 give 4, so Top returns 5, or 3 if
            // neither column exists.
            if(here.Count>0){int top=here.Min();highest=highest is int h?Math.Max(h,top):top;}
        }
        if(highest is not int row)return 3;
        return row+1;
    }

    /// <summary>The pose's rows as marks.</summary>
    public static List<Mark> MarksIn(string[] rows)
    {
        var marks=new List<Mark>();
        for(var y=0;y<rows.Length;y++)
        {
            var row=rows[y];
            for(var x=0;x<row.Length;x++)if(row[x]!='.')marks.Add(new(x,y,row[x]));
        }
        return marks;
    }

    /// <summary>The body and eye marks the flame carries that the animated body
    /// does not cover.</summary>
    public static List<Mark> ExtrasFor(List<Mark> marks,Species species)
    {
        // Default-pose body cells, moved into canvas space with the same shift Paint uses.
        var rest=new HashSet<int>(BuddySprite.Cells(new BuddyPose(),species).Select(c=>(c.Y+SwayRows)*Width+c.X));
        // Keeps #, e, w and c marks whose Rows position no body cell covers.
        return marks.Where(m=>"#ewc".Contains(m.Key)&&!rest.Contains(m.Row*Width+m.X)).ToList();
    }

    /// <summary>One Blaze frame's colours keyed by canvas pixel: the flame rows
    /// sway, sparks rise, and kept face pixels and gems keep their own colours.</summary>
    public static Dictionary<int,Color> Paint(List<PixelCell> cells,AxoPalette palette,int phase)
    {
        int? Index(int dy,int row)=>dy<0||dy>=Width||row<0||row>=Height?null:row*Width+dy;
        var dy=SwayRows;
        // Rows marks sit floor rows down: Top 5 gives floor 2.
        var floor=Math.Max(0,Top(cells)-3);
        var d=FrameFor(phase);
        var kind=new Kind[Width*Height];
        var kept=new Dictionary<int,Color>();
        foreach(var c in cells)
        {
            var i=Index(c.X,c.Y+dy);
            if(i is null)continue;
            if(Keep.Contains(c.Color)){kind[i.Value]=Kind.Face;kept[i.Value]=palette.ColorFor(c.Color);}
            else kind[i.Value]=Kind.Flame;
        }
        foreach(var m in Extras.Value)
        {
            var i=Index(m.X,m.Row+floor);
            if(i is not null&&kind[(int)i]==Kind.Empty)kind[(int)i]=Kind.Flame;
        }
        // Gems overwrite flame but never face pixels.
        foreach(var m in Gems.Value)if(Index(m.X,m.Row+floor) is {} i&&kind[i]!=Kind.Face){kind[i]=Kind.Gem;kept[i]=GemColors[m.Key];}
        var crossing=new HashSet<int>();
        if(d>0)
        {
            // Flame rows without a gem shift sideways along the wave.
            var window=d==1?1:-1;
            for(var row=0;row<Height;row++)
            {
                var local=row-floor;
                if(local<0||local>=SwayRows)continue;
                var shifted=kind.AsSpan(row*Width,Width).ToArray();
                if(shifted.Contains(Kind.Gem))continue;
                crossing.Add(local);
                // Local row 0 in frame 1 reads Wave[2]=1, so from is 1 and its flame moves one
                // column right; flame pushed past an edge is lost.
                var from=window*Wave[(local+2*d)%Wave.Length];
                for(var x=0;x<Width;x++)
                {
                    // Face and spark pixels keep their place; only empty and flame pixels are
                    // rewritten from the copied row.
                    if(shifted[x]!=Kind.Empty&&shifted[x]!=Kind.Flame)continue;
                    var src=x-from;
                    kind[row*Width+x]=(src>=0&&src<Width&&shifted[src]==Kind.Flame)?Kind.Flame:Kind.Empty;
                }
            }
        }
        foreach(var m in Sparks.Value)
        {
            // A spark shows in place in frame 0 or when its row did not sway, and only on an empty
            // pixel.
            if(d==0||!crossing.Contains(m.Row))if(Index(m.X,m.Row+floor) is {} a&&kind[a]==Kind.Empty)kind[a]=Kind.Spark;
            // In frames 1 and 2 it also shows d rows higher, so sparks rise; skipped above the top
            // of Rows.
            if(d>0&&m.Row-d>=0)if(Index(m.X,m.Row-d+floor) is {} b&&kind[b]==Kind.Empty)kind[b]=Kind.Spark;
        }
        // Gem and face pixels count as inside, so they shape the heat while keeping their own
        // colours.
        var (depth,heat)=ElementHeat(kind.Select(k=>k==Kind.Flame||k==Kind.Gem||k==Kind.Face).ToArray(),Width,Height,Rise);
        var paint=new Dictionary<int,Color>();
        for(var i=0;i<kind.Length;i++)
        {
            switch(kind[i])
            {
                case Kind.Empty:break;
                case Kind.Spark:paint[i]=Spark;break;
                case Kind.Gem:case Kind.Face:paint[i]=kept[i];break;
                case Kind.Flame:
                {
                    // the outer shell one step darker
                    var level=Math.Max(1,(int)heat[i]-(depth[i]==1?1:0));
                    paint[i]=Ramp[Math.Min(level,Ramp.Length)-1];
                    break;
                }
            }
        }
        return paint;
    }

    /// <summary>Depth from the nearest outside pixel, then heat rising from
    /// below: each cell is at least the weighted mean of the three cells under
    /// it, cooled by the rise.</summary>
    public static (int[] Depth,double[] Heat) ElementHeat(bool[] inside,int width,int height,double rise)
    {
        var depth=new int[width*height];
        var queue=new List<int>();
        var steps=new[]{(1,0),(-1,0),(0,1),(0,-1)};
        int? Index(int x,int row)=>x<0||x>=width||row<0||row>=height?null:row*width+x;
        // Inside pixels touching outside or the grid edge on any of four sides are the shell,
        // depth 1.
        for(var row=0;row<height;row++)for(var x=0;x<width;x++)
            if(inside[row*width+x]&&steps.Any(step=>!(Index(x+step.Item1,row+step.Item2) is {} a&&inside[a])))
            {depth[row*width+x]=1;queue.Add(row*width+x);}
        // Breadth-first from the shell, using the list as its queue; the zero-depth check enqueues
        // each pixel once.
        for(var i=0;i<queue.Count;i++)
        {
            var at=queue[i];
            foreach(var (dx,dy) in steps)
                if(Index(at%width+dx,at/width+dy) is {} next&&inside[next]&&depth[next]==0){depth[next]=depth[at]+1;queue.Add(next);}
        }
        var heat=depth.Select(d=>(double)d).ToArray();
        for(var row=height-2;row>=0;row--)for(var column=0;column<width;column++)
        {
            var below=(row+1)*width+column;
            if(depth[row*width+column]<=0||depth[below]<=0)continue;
            // Rows run bottom up, so heat climbs: below heats 3, 4, 3 give (3+8+3)/4-0.6=2.9,
            // raising only lower cells.
            heat[row*width+column]=Math.Max(heat[row*width+column],(Sample(column-1)+2*Sample(column)+Sample(column+1))/4-rise);
            // Off-grid or outside neighbours count one cooler than the pixel directly below.
            double Sample(int at)=>at<0||at>=width||depth[(row+1)*width+at]<=0?heat[below]-1:heat[(row+1)*width+at];
        }
        return (depth,heat);
    }

    /// <summary>
    /// One colour per body cell, in order: the painted colour at its canvas index, else the palette
    /// colour.
    /// </summary>
    public static List<SoftColor> ColorsFrom(Dictionary<int,Color> paint,List<PixelCell> cells,AxoPalette palette)=>
        cells.Select(c=>paint.TryGetValue((c.Y+SwayRows)*Width+c.X,out var colour)?(SoftColor)colour:(SoftColor)palette.ColorFor(c.Color)).ToList();

    public static DeluxeLayers LayersFrom(Dictionary<int,Color> paint,List<PixelCell> cells,AxoPalette palette)
    {
        var own=new HashSet<int>(cells.Select(c=>(c.Y+SwayRows)*Width+c.X));
        return new()
        {
            Under=paint.Keys.OrderBy(i=>i).Where(i=>!own.Contains(i)).Select(i=>new DeluxeCell(i%Width,i/Width-SwayRows,(SoftColor)paint[i])).ToList(),
            Body=cells.Select(cell=>new DeluxeCell(cell.X,cell.Y,(SoftColor)(paint.TryGetValue((cell.Y+SwayRows)*Width+cell.X,out var colour)?colour:palette.ColorFor(cell.Color)))).ToList(),
        };
    }
}
