/*
 * Lists the snacks with a display title, a price, how much one fills the pet and a small pixel
 * picture. Conversion to and from text goes through PortKit, as with the game enums. Cake is the
 * default arm of every switch, so any value outside the first three reads as Cake. The pictures
 * vary in size: the cookie and apple are 6 by 6, the fish 8 wide by 5 tall, and the cake 7 by 7.
 */
namespace FenneFen;

// What the snack hunt hands out.
public enum Treat
{
    Cookie,
    Apple,
    Fish,
    Cake
}

public static class TreatExtensions
{
    extension(Treat treat)
    {
        public string RawValue => PortKit.RawName(treat);
        public string Id => treat.RawValue;
    }

    /// <summary>
    /// Values come in declaration order, which runs from cheapest to dearest.
    /// </summary>
    public static Treat[] AllCases => (Treat[])System.Enum.GetValues(typeof(Treat));
    public static Treat? FromRaw(string raw) => PortKit.FromRawName<Treat>(raw);

    extension(Treat treat)
    {
        public string Title => treat switch
        {
            Treat.Cookie => "Cookie",
            Treat.Apple => "Apple",
            Treat.Fish => "Fish Snack",
            _ => "Cake Slice"
        };

        // Price per unit of fill falls as snacks get bigger. The cookie costs about 33 per full
        // bar (5 / 0.15), the apple 32, the fish 30 and the cake about 28.6 (20 / 0.70).
        public int Price => treat switch
        {
            Treat.Cookie => 5,
            Treat.Apple => 8,
            Treat.Fish => 12,
            _ => 20
        };

        // How full one eats you, 0 to 1.
        public double Fill => treat switch
        {
            Treat.Cookie => 0.15,
            Treat.Apple => 0.25,
            Treat.Fish => 0.40,
            _ => 0.70
        };

        // Pixel faces, one string per row.
        public string[] Rows => treat switch
        {
            Treat.Cookie => new[]
            {
                ".oOOo.",
                "oOkOOo",
                "OOOOkO",
                "OkOOOO",
                "oOOkOo",
                ".oOOo."
            },
            Treat.Apple => new[]
            {
                "...g..",
                "..g...",
                ".RRRR.",
                "RRWRRR",
                "RRRRRr",
                ".RRRr."
            },
            Treat.Fish => new[]
            {
                "..BBB...",
                ".BBBBB.B",
                "BWBBBBBB",
                ".BBBBB.B",
                "..BBB..."
            },
            _ => new[]
            {
                "...R...",
                "..PPP..",
                ".PPPPP.",
                "WWWWWWW",
                "OOOOOOO",
                "WWWWWWW",
                "OOOOOOO"
            }
        };
    }
}
