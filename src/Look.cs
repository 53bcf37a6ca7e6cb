/*
 * Holds a pet's look as a mutable value: skin, optional hat and face outfits, and gear. WornGear
 * keeps the gear that matches the skin's species. Outfits drops any outfit whose slot that worn
 * gear fills, and PutOn strips gear from an outfit's slot before setting it.
 */
using Avalonia.Media;


namespace FenneFen;




public record struct Look {
    CritterGear[] gear;
    Skin skin;
    Outfit? hat;
    Outfit? face;

    public Look() {
        gear = [];
        skin = Skin.Classic;
        hat = null;
        face = null;
    }

    public Skin Skin { readonly get => skin; set => skin = value; }
    public Outfit? Hat { readonly get => hat; set => hat = value; }
    public Outfit? Face { readonly get => face; set => face = value; }
    public CritterGear[] Gear {
        // A default Look skips the constructor and leaves gear null, so reads fall back to an
        // empty array.
        readonly get => gear ?? [];
        set => gear = value;
    }

    public static Look Plain => new();

    public readonly List<CritterGear> WornGear {
        get {
            Skin current = Skin;
            return Gear.Where(g => g.Species == current.Species).ToList();
        }
    }

    public void PutOn(Outfit outfit) {
        Gear = Gear.Where(g => g.Slot != outfit.Slot).ToArray();

        // Every slot other than Hat lands in Face.
        _ = outfit.Slot == OutfitSlot.Head ? Hat = outfit : Face = outfit;
    }

    public readonly List<Outfit> Outfits {
        get {
            HashSet<OutfitSlot> worn = WornGear.Select(g => g.Slot).ToHashSet();
            List<Outfit> shown = [];

            // Face is checked first, so a face outfit comes before the hat in the list.
            foreach (Outfit? o in new Outfit?[] { Face, Hat }) {
                if (o is { } outfit && !worn.Contains(outfit.Slot)) {
                    shown.Add(outfit);
                }
            }

            return shown;
        }
    }

    public readonly Color ColorFor(CellColor cell) => Skin.Palette.ColorFor(cell);

    public readonly bool Equals(Look other) =>
        Skin == other.Skin
        && Hat == other.Hat
        && Face == other.Face
        && Gear.AsSpan().SequenceEqual(other.Gear);

    /// <summary>
    /// Only the gear count is hashed, which stays consistent with the element-wise Equals.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(Skin, Hat, Face, Gear.Length);
}


public readonly record struct AccessoryCell(int X, int Y, Color Color) { }
