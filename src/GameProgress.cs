/*
 * Holds the critter's progress in memory and writes each change straight back to its key in the
 * defaults store, loading every value in the constructor and filling in defaults for missing or
 * unknown entries. Each mutator changes its field, writes its key and then calls Notify. Recording
 * a game, spending, feeding, noting an event or checking stats then runs StatAchievements, Grant
 * and Announce, except Record, which returns its new wins instead of queueing them. Hunger is
 * stored as a fullness and the time it was set, and the current fullness is worked out from the
 * clock on each read. ShownLook filters the stored look through the premium setting before drawing
 * or wearing decisions.
 */
namespace FenneFen;

/// <summary>
/// games, coins, and the things they buy.
/// </summary>
public sealed class GameProgress : Observable
{
    /// <summary>
    /// built on first use of Shared, from the standard defaults and the shared settings; tests can
    /// use the internal constructor with their own clock and zone.
    /// </summary>
    private static readonly Lazy<GameProgress> SharedInstance = new(() =>
        new GameProgress(Defaults.Standard, AppSettings.Shared));

    public static GameProgress Shared => SharedInstance.Value;

    public int Coins { get; private set; }
    /// <summary>
    /// every coin ever added through AddCoins; refunds and bought coins are not counted here.
    /// </summary>
    public int Earned { get; private set; }
    /// <summary>coins in the balance that were bought, not earned.</summary>
    public int BoughtLeft { get; private set; }

    private readonly Defaults defaults;
    private readonly AppSettings settings;
    private readonly Func<DateTimeOffset> now;
    private readonly TimeZoneInfo zone;
    /// <summary>
    /// games left out of the Jackpot check in StatAchievements.
    /// </summary>
    private static readonly MiniGame[] JackpotSkipped = [MiniGame.Goodnight, MiniGame.Paint, MiniGame.Rps];
    /// <summary>hours a full critter takes to go empty.</summary>
    public const double HungerHours = 36;
    public const double PremiumCoinBoost = 1.5;
    private readonly Dictionary<string, int> bests;
    private readonly Dictionary<string, int> plays;
    private readonly HashSet<Skin> ownedSkins;
    private readonly HashSet<Outfit> ownedOutfits;
    private readonly HashSet<string> ownedGear;
    /// <summary>
    /// keyed "skin.", "outfit." or "gear." plus the raw id, as Stamp builds them; values are epoch
    /// seconds to the millisecond.
    /// </summary>
    private readonly Dictionary<string, double> acquired;
    private readonly HashSet<Achievement> achievements;
    private readonly Dictionary<string, int> fish;
    private readonly HashSet<string> paints;
    private readonly Dictionary<string, int> events;
    private readonly HashSet<Treat> treatKinds;

    public IReadOnlyDictionary<string, int> Bests => bests;
    public IReadOnlyDictionary<string, int> Plays => plays;
    public IReadOnlySet<Skin> OwnedSkins => ownedSkins;
    /// <summary>the skin picked on the title screen, worn in games too.</summary>
    public Skin Starter { get; private set; }
    public IReadOnlySet<Outfit> OwnedOutfits => ownedOutfits;
    public IReadOnlySet<string> OwnedGear => ownedGear;
    private Look look;
    public Look Look => look;
    /// <summary>fullness when it was taken.</summary>
    public double StoredFullness { get; private set; }
    public DateTimeOffset FedAt { get; private set; }
    public bool HungerOn { get; private set; }
    public MoodPick MoodPick { get; private set; }
    public int TreatsFed { get; private set; }
    public IReadOnlySet<Achievement> Achievements => achievements;
    public IReadOnlyDictionary<string, int> Fish => fish;
    public IReadOnlySet<string> Paints => paints;
    public IReadOnlyDictionary<string, int> Events => events;
    public IReadOnlySet<Treat> TreatKinds => treatKinds;
    public int Streak { get; private set; }
    public int BestStreak { get; private set; }
    /// <summary>
    /// the start of the last local day a game was recorded on, or null before the first one.
    /// </summary>
    private DateTimeOffset? lastPlayDay;
    /// <summary>
    /// achievements waiting to pop up; Announce appends to it and never removes.
    /// </summary>
    public List<Achievement> Toast { get => toast; set => SetField(ref toast, value); }
    private List<Achievement> toast = [];

    /// <summary>the look as drawn: without premium, premium-only pieces come off.</summary>
    public Look ShownLook
    {
        get
        {
            // premium users see the stored look unchanged.
            if (settings.IsPremium)
            {
                return look;
            }
            var shown = look;
            if (shown.Skin.IsPremiumOnly)
            {
                // a premium-only skin falls back to the starter pick rather than to nothing.
                shown.Skin = Starter;
            }
            if (shown.Hat is Outfit hat && hat.IsPremiumOnly)
            {
                shown.Hat = null;
            }
            if (shown.Face is Outfit face && face.IsPremiumOnly)
            {
                shown.Face = null;
            }
            return shown;
        }
    }

    /// <summary>folds catches under the fish's old id into its new one; true when there were any.</summary>
    public static bool MergeRenamedFish(Dictionary<string, int> fish)
    {
        // nothing under the old id means nothing to merge and nothing to write back.
        if (!fish.Remove("deskcritterfish", out var count))
        {
            return false;
        }
        // for example, 3 under the old id and 2 under the new one leave 5 under the new id and the
        // old key gone.
        fish["fennefenfish"] = fish.GetValueOrDefault("fennefenfish") + count;
        return true;
    }

    /// <summary>
    /// the names every value is read and written under; renaming one leaves values already saved
    /// under the old name unread.
    /// </summary>
    internal static class Key
    {
        public const string Coins = "game.coins";
        public const string Earned = "game.earned";
        public const string BoughtLeft = "game.boughtLeft";
        public const string Bests = "game.bests";
        public const string Plays = "game.plays";
        public const string Skins = "game.skins";
        public const string Skin = "game.skin";
        public const string Starter = "game.starter";
        public const string Outfits = "game.outfits";
        public const string Hat = "game.hat";
        public const string Face = "game.face";
        public const string Gear = "game.gear";
        public const string GearWorn = "game.gearWorn";
        public const string Acquired = "game.acquired";
        public const string Fullness = "game.fullness";
        public const string FedAt = "game.fedAt";
        public const string HungerOn = "game.hungerOn";
        public const string MoodPick = "game.moodPick";
        public const string TreatsFed = "game.treatsFed";
        public const string Achievements = "game.achievements";
        public const string Fish = "game.fish";
        public const string Paints = "game.paints";
        public const string Events = "game.events";
        public const string TreatKinds = "game.treatKinds";
        public const string LastPlayDay = "game.lastPlayDay";
        public const string Streak = "game.streak";
        public const string BestStreak = "game.bestStreak";
    }

    internal GameProgress(Defaults defaults, AppSettings settings, Func<DateTimeOffset>? clock = null,
        TimeZoneInfo? timeZone = null)
    {
        this.defaults = defaults;
        this.settings = settings;
        // the clock and zone are injectable so hunger, streaks and night hours can be driven from
        // a fixed time.
        now = clock ?? (() => DateTimeOffset.Now);
        zone = timeZone ?? TimeZoneInfo.Local;
        Coins = defaults.Int(Key.Coins);
        Earned = defaults.Int(Key.Earned);
        BoughtLeft = defaults.Int(Key.BoughtLeft);
        // a missing or unreadable object falls back to an empty collection, so later code never
        // sees null here.
        bests = defaults.Object<Dictionary<string, int>>(Key.Bests) ?? [];
        plays = defaults.Object<Dictionary<string, int>>(Key.Plays) ?? [];
        ownedSkins = Parse(defaults.Strings(Key.Skins), SkinExtensions.FromRaw);
        // starters are always owned, whatever was saved, so Choose and the ShownLook fallback can
        // always paint them.
        ownedSkins.UnionWith(SkinExtensions.Starters);
        var starter = SkinExtensions.FromRaw(defaults.String(Key.Starter) ?? "") ?? Skin.Classic;
        // a saved value that isn't a starter skin is replaced by Classic.
        Starter = starter.IsStarter ? starter : Skin.Classic;
        ownedOutfits = Parse(defaults.Strings(Key.Outfits), OutfitExtensions.FromRaw);
        look = new Look
        {
            Skin = SkinExtensions.FromRaw(defaults.String(Key.Skin) ?? "") ?? Starter,
            Hat = OutfitExtensions.FromRaw(defaults.String(Key.Hat) ?? ""),
            Face = OutfitExtensions.FromRaw(defaults.String(Key.Face) ?? ""),
            Gear = defaults.Strings(Key.GearWorn).Select(CritterGear.Find).OfType<CritterGear>().ToArray(),
        };
        ownedGear = defaults.Strings(Key.Gear).ToHashSet();
        acquired = defaults.Object<Dictionary<string, double>>(Key.Acquired) ?? [];
        if (defaults.Has(Key.FedAt))
        {
            // a saved feed time without a saved fullness starts from 0.6.
            StoredFullness = defaults.Has(Key.Fullness) ? defaults.Double(Key.Fullness, 0.6) : 0.6;
            // stored as seconds with a fraction; times 1000 and rounded back to whole
            // milliseconds.
            FedAt = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(defaults.Double(Key.FedAt) * 1000));
        }
        else // first launch, or the first since hunger came along: the critter arrives fed.
        {
            var at = now();
            StoredFullness = 0.6;
            FedAt = at;
            // both keys are written now so the next launch takes the first branch and hunger
            // counts from this moment.
            defaults.Set(Key.Fullness, 0.6);
            defaults.Set(Key.FedAt, Seconds(at));
        }
        // hunger is on unless it was saved as off.
        HungerOn = defaults.Bool(Key.HungerOn, true);
        MoodPick = MoodPickExtensions.FromRaw(defaults.String(Key.MoodPick) ?? "") ?? MoodPick.Neutral;
        TreatsFed = defaults.Int(Key.TreatsFed);
        achievements = Parse(defaults.Strings(Key.Achievements), AchievementExtensions.FromRaw);
        var caught = defaults.Object<Dictionary<string, int>>(Key.Fish) ?? [];
        // the store is only rewritten when the old fish id was found.
        if (MergeRenamedFish(caught))
        {
            defaults.SetObject(Key.Fish, caught);
        }
        fish = caught;
        paints = defaults.Strings(Key.Paints).ToHashSet();
        events = defaults.Object<Dictionary<string, int>>(Key.Events) ?? [];
        treatKinds = Parse(defaults.Strings(Key.TreatKinds), TreatExtensions.FromRaw);
        Streak = defaults.Int(Key.Streak);
        BestStreak = defaults.Int(Key.BestStreak);
        lastPlayDay = defaults.Has(Key.LastPlayDay)
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(defaults.Double(Key.LastPlayDay) * 1000))
            : null;
        // the handler is attached for the life of the settings object.
        settings.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(AppSettings.IsPremium))
            {
                // the privilege is read here, so changing it has to reach the screen.
                Notify(null);
            }
        };
    }

    // a date in the defaults file, in seconds of the epoch, to the millisecond.
    private static double Seconds(DateTimeOffset date) => date.ToUnixTimeMilliseconds() / 1000.0;

    // words this build doesn't know are dropped.
    private static HashSet<T> Parse<T>(IEnumerable<string> raws, Func<string, T?> parse)
        where T : struct
    {
        HashSet<T> values = [];
        foreach (var raw in raws)
        {
            if (parse(raw) is T value)
            {
                values.Add(value);
            }
        }
        return values;
    }

    // stored as spelling, so the same shelf reads the same whatever order it arrives in.
    private static List<string> Sorted(IEnumerable<string> values) =>
        [.. values.OrderBy(v => v, StringComparer.Ordinal)];

    public int Best(MiniGame game) => bests.GetValueOrDefault(game.RawValue);
    public int TotalPlays => plays.Values.Sum();
    /// <summary>
    /// while hunger is on, fullness drops by one over HungerHours: 0.6 stored and 18 hours since
    /// FedAt gives 0.6 − 18/36 = 0.1; after 36 hours from full it reaches 0 and stays there.
    /// </summary>
    public double Fullness => HungerOn
        ? Math.Clamp(StoredFullness - (now() - FedAt).TotalSeconds / 3600 / HungerHours, 0, 1)
        : Math.Clamp(StoredFullness, 0, 1);
    /// <summary>
    /// always false while hunger is off, so Feed never refuses on fullness then.
    /// </summary>
    public bool IsFull => HungerOn && Fullness >= 0.999;
    /// <summary>how the critter shows it feels: free users get 0.5; premium users
    /// get the fullness while hunger is on, or the picked mood otherwise.</summary>
    public double Mood => settings.IsPremium
        ? (HungerOn ? Fullness : MoodPick.Mood)
        : 0.5;

    public void SetMoodPick(MoodPick pick)
    {
        // the same pick changes nothing and writes nothing.
        if (pick == MoodPick)
        {
            return;
        }
        MoodPick = pick;
        defaults.Set(Key.MoodPick, pick.RawValue);
        Notify(nameof(MoodPick));
    }

    /// <summary>turning it on takes the fullness that's showing and leaves it
    /// there; turning it off banks what the clock has done and stops.</summary>
    public void SetHunger(bool on)
    {
        if (on == HungerOn)
        {
            return;
        }
        // Fullness is read before HungerOn flips, so the value banked is the one the old setting
        // was showing.
        StoredFullness = Fullness;
        // resetting the feed time means decay, when turned on, starts from now rather than from
        // the last meal.
        FedAt = now();
        HungerOn = on;
        defaults.Set(Key.Fullness, StoredFullness);
        defaults.Set(Key.FedAt, Seconds(FedAt));
        defaults.Set(Key.HungerOn, on);
        Notify(nameof(HungerOn));
    }

    /// <summary>the outcome of a played game: score, best, is it a new high,
    /// the coins it paid, and the premium bonus among them.</summary>
    public GameResult Record(MiniGame game, int score,
        IEnumerable<Achievement>? earn = null)
    {
        // a game never recorded has a best of 0.
        var previous = Best(game);
        var newHigh = score > previous;
        if (newHigh)
        {
            bests[game.RawValue] = score;
            defaults.SetObject(Key.Bests, bests);
        }
        plays[game.RawValue] = plays.GetValueOrDefault(game.RawValue) + 1;
        defaults.SetObject(Key.Plays, plays);
        // the day is counted before the stat check, so streak achievements see today.
        CountDay();
        var coins = game.Coins(score);
        // for example 5 coins with premium become 8, and the bonus in the result is 8 − 5 = 3.
        var kept = WithPremiumBonus(coins, settings.IsPremium);
        AddCoins(kept);
        var claims = new HashSet<Achievement>(earn ?? []);
        // stat goals are checked after plays and coins are updated, so they include this game.
        claims.UnionWith(StatAchievements());
        var fresh = Grant(claims);
        Notify(nameof(Plays));
        // a first score over 0 is not reported as a new high, since previous is 0; the wins go
        // back to the caller rather than into Toast.
        return new GameResult(game, score, Math.Max(previous, score), newHigh && previous > 0,
            kept, kept - coins, fresh);
    }

    /// <summary>game coins only: gifts and pats go through AddCoins alone.</summary>
    public static int WithPremiumBonus(int coins) => WithPremiumBonus(coins, AppSettings.Shared.IsPremium);

    public static int WithPremiumBonus(int coins, bool premium)
    {
        // zero and negative amounts pass through unchanged; 3 becomes 4.5 and rounds away from
        // zero to 5.
        return premium && coins > 0
            ? (int)Math.Round(coins * PremiumCoinBoost, MidpointRounding.AwayFromZero)
            : coins;
    }

    public void AddCoins(int amount)
    {
        // zero or negative amounts are ignored, so the balance only grows here.
        if (amount <= 0)
        {
            return;
        }
        Coins += amount;
        Earned += amount;
        defaults.Set(Key.Coins, Coins);
        defaults.Set(Key.Earned, Earned);
        Notify(nameof(Coins));
    }

    /// <summary>gives back what a purchase took.</summary>
    public void RefundCoins(int amount)
    {
        if (amount <= 0)
        {
            return;
        }
        // neither Earned nor BoughtLeft changes, so a refund only restores the balance.
        Coins += amount;
        defaults.Set(Key.Coins, Coins);
        Notify(nameof(Coins));
    }

    /// <summary>money put in from outside: bought, so never counted as earned.</summary>
    public void AddBoughtCoins(int amount)
    {
        if (amount <= 0)
        {
            return;
        }
        Coins += amount;
        BoughtLeft += amount;
        defaults.Set(Key.Coins, Coins);
        defaults.Set(Key.BoughtLeft, BoughtLeft);
        Notify(nameof(Coins));
    }

    /// <summary>spend coins on a skin or outfit; false when there isn't enough.</summary>
    public bool SpendCoins(int amount)
    {
        // the amount is checked first, so a zero or negative spend fails without touching the
        // balance.
        if (amount <= 0 || !Spend(amount))
        {
            return false;
        }
        Announce(Grant(StatAchievements()));
        return true;
    }

    private bool Spend(int amount)
    {
        // the balance never goes below zero.
        if (Coins < amount)
        {
            return false;
        }
        Coins -= amount;
        // bought coins are used up first: 50 coins with 30 bought, spending 40, leaves 10 coins
        // and 0 bought.
        BoughtLeft = Math.Max(0, BoughtLeft - amount);
        defaults.Set(Key.Coins, Coins);
        defaults.Set(Key.BoughtLeft, BoughtLeft);
        Notify(nameof(Coins));
        return true;
    }

    /// <summary>gives a deluxe or event skin; one already owned is only
    /// put on when asked.</summary>
    public void Grant(Skin skin, bool equip)
    {
        // only deluxe or event skins can be given this way; any other skin is ignored, even with
        // equip.
        if (!(skin.IsDeluxe || skin.IsEvent))
        {
            return;
        }
        // the acquired time is stamped only on the first grant, so granting again keeps the
        // cabinet order.
        if (ownedSkins.Add(skin))
        {
            defaults.Set(Key.Skins, Sorted(ownedSkins.Select(s => s.RawValue)));
            Stamp("skin." + skin.RawValue);
            Notify(nameof(OwnedSkins));
        }
        if (equip)
        {
            Paint(skin);
        }
    }

    public void Grant(Outfit outfit, bool equip)
    {
        if (!(outfit.IsDeluxe || outfit.IsEvent))
        {
            return;
        }
        if (ownedOutfits.Add(outfit))
        {
            defaults.Set(Key.Outfits, Sorted(ownedOutfits.Select(o => o.RawValue)));
            Stamp("outfit." + outfit.RawValue);
            Notify(nameof(OwnedOutfits));
        }
        if (equip)
        {
            Wear(outfit);
        }
    }

    /// <summary>spend the coins on an outfit and put it on; false when it can't
    /// (event outfits, being already owned, not enough).</summary>
    public bool Buy(Outfit outfit)
    {
        // the cheap checks go first, so Spend only takes coins once the outfit is known to be
        // buyable.
        if (outfit.IsEvent || ownedOutfits.Contains(outfit) || !Spend(outfit.Price))
        {
            return false;
        }
        ownedOutfits.Add(outfit);
        defaults.Set(Key.Outfits, Sorted(ownedOutfits.Select(o => o.RawValue)));
        Stamp("outfit." + outfit.RawValue);
        Notify(nameof(OwnedOutfits));
        Wear(outfit);
        // buying can lift the outfit and spending counts, so stat goals are checked again.
        Announce(Grant(StatAchievements()));
        return true;
    }

    public bool Buy(Skin skin)
    {
        if (skin.IsEvent || ownedSkins.Contains(skin) || !Spend(skin.Price))
        {
            return false;
        }
        ownedSkins.Add(skin);
        defaults.Set(Key.Skins, Sorted(ownedSkins.Select(s => s.RawValue)));
        Stamp("skin." + skin.RawValue);
        Notify(nameof(OwnedSkins));
        Paint(skin);
        Announce(Grant(StatAchievements()));
        return true;
    }

    public void Wear(Outfit outfit)
    {
        // only owned outfits can be worn.
        if (!ownedOutfits.Contains(outfit))
        {
            return;
        }
        // gear is per species, so the species of the skin actually shown decides which gear can
        // clash.
        var species = ShownLook.Skin.Species;
        if (IsWearing(outfit))
        {
            return;
        }
        // gear of the shown species in the outfit's slot comes off, so an outfit and a piece of
        // gear never share a slot.
        if (look.Gear.Any(g => g.Species == species && g.Slot == outfit.Slot))
        {
            SetGear(look.Gear.Where(g => g.Species != species || g.Slot != outfit.Slot).ToArray());
        }
        SetSlot(outfit.Slot, outfit);
    }

    public void TakeOff(Outfit outfit)
    {
        if (!IsWearing(outfit))
        {
            return;
        }
        // clearing the slot both empties it and writes null to its key.
        SetSlot(outfit.Slot, null);
    }

    public bool IsWearing(Outfit outfit) => ShownLook.Outfits.Contains(outfit);

    /// <summary>when the skin, outfit or gear was added to the collection, for the
    /// order the cabinet lists them.</summary>
    public DateTimeOffset? AcquiredAt(string key) =>
        acquired.TryGetValue(key, out var at) ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(at * 1000)) : null;

    private void Stamp(string key)
    {
        acquired[key] = Seconds(now());
        defaults.SetObject(Key.Acquired, acquired);
    }

    public bool Owns(CritterGear gear) => ownedGear.Contains(gear.Id);

    /// <summary>spend the coins on a piece of gear and put it on; false when it
    /// can't (already owned, not enough).</summary>
    public bool Buy(CritterGear gear)
    {
        if (Owns(gear) || !Spend(gear.Price))
        {
            return false;
        }
        ownedGear.Add(gear.Id);
        defaults.Set(Key.Gear, Sorted(ownedGear));
        Stamp("gear." + gear.Id);
        Notify(nameof(OwnedGear));
        // Wear does nothing when the gear is for another species than the shown skin, so a
        // purchase isn't always put on.
        Wear(gear);
        return true;
    }

    public void Wear(CritterGear gear)
    {
        if (!Owns(gear) || gear.Species != ShownLook.Skin.Species || IsWearing(gear))
        {
            return;
        }
        // any gear of the same species and slot is replaced, and the new piece goes at the end.
        SetGear([.. look.Gear.Where(g => g.Species != gear.Species || g.Slot != gear.Slot), gear]);
    }

    public void TakeOff(CritterGear gear)
    {
        // checks the stored gear, not the shown list, so hidden pieces can still be taken off.
        if (!look.Gear.Contains(gear))
        {
            return;
        }
        SetGear(look.Gear.Where(g => g != gear).ToArray());
    }

    public bool IsWearing(CritterGear gear) => ShownLook.WornGear.Contains(gear);

    private void SetGear(CritterGear[] gear)
    {
        look.Gear = gear;
        // saved as ids, which the constructor turns back into gear with CritterGear.Find.
        defaults.Set(Key.GearWorn, gear.Select(g => g.Id));
        Notify(nameof(Look));
    }

    public void Paint(Skin skin)
    {
        // only owned skins can be worn; the same skin again changes nothing.
        if (!ownedSkins.Contains(skin) || look.Skin == skin)
        {
            return;
        }
        look.Skin = skin;
        defaults.Set(Key.Skin, skin.RawValue);
        Notify(nameof(Look));
    }

    /// <summary>the title screen's pick: kept, and worn in games until changed.</summary>
    public void Choose(Skin starter)
    {
        // a skin that isn't a starter is ignored.
        if (!starter.IsStarter)
        {
            return;
        }
        Starter = starter;
        defaults.Set(Key.Starter, starter.RawValue);
        Notify(nameof(Starter));
        // starters are always owned, so this only does nothing when the starter is already worn.
        Paint(starter);
    }

    private void SetSlot(OutfitSlot slot, Outfit? outfit)
    {
        // Head maps to the hat and Face to the face; passing null clears the slot and writes null
        // to its key.
        switch (slot)
        {
            case OutfitSlot.Head:
                look.Hat = outfit;
                defaults.Set(Key.Hat, outfit is Outfit worn ? worn.RawValue : null);
                break;
            case OutfitSlot.Face:
                look.Face = outfit;
                defaults.Set(Key.Face, outfit is Outfit wornFace ? wornFace.RawValue : null);
                break;
        }
        Notify(nameof(Look));
    }

    public bool Feed(Treat treat)
    {
        // with hunger on, a full critter can't be fed and keeps its coins; Spend runs only after
        // that check.
        if (IsFull || !Spend(treat.Price))
        {
            return false;
        }
        // fed while hunger is off, the treat is a gift: it counts and fills
        // nothing, because nothing is clicking down to be refilled.
        if (HungerOn)
        {
            // fullness is brought up to date first, then the fill is added and capped: 0.7 plus a
            // 0.5 fill stores 1.
            StoredFullness = Math.Min(1, Fullness + treat.Fill);
            FedAt = now();
            defaults.Set(Key.Fullness, StoredFullness);
            defaults.Set(Key.FedAt, Seconds(FedAt));
        }
        TreatsFed += 1;
        // a set, so feeding the same treat again leaves the kinds count unchanged.
        treatKinds.Add(treat);
        defaults.Set(Key.TreatsFed, TreatsFed);
        defaults.Set(Key.TreatKinds, Sorted(treatKinds.Select(t => t.RawValue)));
        Notify(nameof(TreatsFed));
        var feeds = new HashSet<Achievement>();
        // WellFed is only reachable with hunger on, since StoredFullness isn't changed by feeding
        // otherwise.
        if (HungerOn && StoredFullness >= 0.999)
        {
            feeds.Add(Achievement.WellFed);
        }
        feeds.UnionWith(StatAchievements());
        Announce(Grant(feeds));
        return true;
    }

    /// <summary>records a catch, and says whether the species is new.</summary>
    public bool CatchFish(string id)
    {
        // checked before the count goes up, so the first catch of an id returns true and later
        // ones false.
        var first = !fish.ContainsKey(id);
        fish[id] = fish.GetValueOrDefault(id) + 1;
        defaults.SetObject(Key.Fish, fish);
        Notify(nameof(Fish));
        return first;
    }

    public void FinishPainting(string id)
    {
        // finishing the same painting twice leaves the count unchanged.
        paints.Add(id);
        defaults.Set(Key.Paints, Sorted(paints));
        Notify(nameof(Paints));
    }

    /// <summary>
    /// goals whose counts live in settings, such as pats, clicks and explosions, are only granted
    /// when something runs this check.
    /// </summary>
    public void CheckStats() => Announce(Grant(StatAchievements()));

    public void Note(ProgressEvent progressEvent)
    {
        // every event is counted, whether or not it leads to an achievement.
        events[progressEvent.RawValue] = events.GetValueOrDefault(progressEvent.RawValue) + 1;
        defaults.SetObject(Key.Events, events);
        Notify(nameof(Events));
        var claims = new HashSet<Achievement>();
        // chatting at night: before 04:00 in the zone the critter lives by.
        if (progressEvent == ProgressEvent.Chatted && Local(now()).Hour < 4)
        {
            claims.Add(Achievement.NightOwl);
        }
        claims.UnionWith(StatAchievements());
        Announce(Grant(claims));
    }

    public int Count(ProgressEvent progressEvent) => events.GetValueOrDefault(progressEvent.RawValue);

    /// <summary>
    /// earned coins that are gone: 20 earned with 10 earned left makes 10 spent.
    /// </summary>
    public int Spent => Math.Max(0, Earned - EarnedLeft);
    /// <summary>
    /// the balance not made of bought coins; with 10 coins and none bought left, all 10 are earned.
    /// </summary>
    public int EarnedLeft => Math.Max(0, Coins - BoughtLeft);
    /// <summary>how far along an achievement is toward its goal.</summary>
    public int Current(Achievement achievement)
    {
        switch (achievement)
        {
            case Achievement.HundredPats:
            case Achievement.ThousandPats:
                return settings.PatCount;
            case Achievement.ThousandClicks:
            case Achievement.TenThousandClicks:
                return settings.ClickCount;
            case Achievement.Boom:
            case Achievement.BoomTen:
            case Achievement.BoomFifty:
                return settings.ExplosionCount;
            case Achievement.FirstThrow:
                return Count(ProgressEvent.Thrown);
            case Achievement.Liftoff:
                return Count(ProgressEvent.Launched);
            case Achievement.Hugged:
                return Count(ProgressEvent.Hugged);
            case Achievement.FrequentFlyer:
                return Count(ProgressEvent.Thrown) + Count(ProgressEvent.Launched);
            case Achievement.FirstChat:
            case Achievement.Chatterbox:
                return Count(ProgressEvent.Chatted);
            case Achievement.ShowAndTell:
                // starter skins and launch exclusives don't count toward this one.
                return ownedSkins.Except(SkinExtensions.Starters).Count(s => !s.IsLaunchExclusive);
            case Achievement.FirstGame:
            case Achievement.TenGames:
            case Achievement.FiftyGames:
            case Achievement.ArcadeLegend:
                return TotalPlays;
            case Achievement.Sampler:
                return MiniGameExtensions.AllCases.Count(g => g.IsFree && plays.GetValueOrDefault(g.RawValue) > 0);
            case Achievement.AllGames:
                return MiniGameExtensions.AllCases.Count(g => plays.GetValueOrDefault(g.RawValue) > 0);
            case Achievement.StreakThree:
            case Achievement.StreakWeek:
                return BestStreak;
            case Achievement.HundredCoins:
            case Achievement.ThousandCoins:
            case Achievement.TenThousandCoins:
            case Achievement.Tycoon:
                return Earned;
            case Achievement.NestEgg:
                return EarnedLeft;
            case Achievement.BigSpender:
                return Spent;
            case Achievement.FirstOutfit:
            case Achievement.Fashionista:
            case Achievement.Wardrobe:
            case Achievement.ClosetComplete:
                // only shop outfits count; deluxe and event outfits are left out.
                return ownedOutfits.Count(o => !o.IsDeluxe && !o.IsEvent);
            case Achievement.AllSkins:
                return ownedSkins.Count(s => s.Species.IsDrawn && !s.IsDeluxe);
            case Achievement.TenTreats:
            case Achievement.FiftyTreats:
                return TreatsFed;
            case Achievement.TasteTester:
                return TreatKinds.Count;
            case Achievement.Fisher:
            case Achievement.MasterAngler:
                return Fish.Count;
            case Achievement.Artist:
                return paints.Count;
            case Achievement.Overachiever:
                return achievements.Count;
        }
        // an achievement tied to a game measures its best score; any other achievement not listed
        // measures 1 if held and 0 if not.
        return achievement.ScoreGame is { } game ? Best(game)
            : achievements.Contains(achievement) ? 1 : 0;
    }

    /// <summary>local time of a moment, which calendar days hang on and what the
    /// night-owl hours are measured in.</summary>
    private DateTime Local(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, zone).DateTime;
    private DateOnly Day(DateTimeOffset instant) => DateOnly.FromDateTime(Local(instant));
    private DateTimeOffset StartOfDay(DateOnly day)
    {
        var start = day.ToDateTime(TimeOnly.MinValue);
        // the clock jumps across midnight on a few days of the year; such a
        // day starts once the skipped time is past.
        while (zone.IsInvalidTime(start))
        {
            // for example, if 00:00 to 01:00 is skipped, two steps of 30 minutes bring the start
            // to 01:00.
            start = start.AddMinutes(30);
        }
        // the offset is the zone's offset at that wall time, so the instant maps back to the same
        // local day.
        return new DateTimeOffset(start, zone.GetUtcOffset(start));
    }

    /// <summary>a day played on lifts the streak; a missed one resets it.</summary>
    private void CountDay()
    {
        var day = Day(now());
        var start = StartOfDay(day);
        // a second game on the same local day changes nothing.
        if (lastPlayDay is { } last && Day(last) == day)
        {
            return;
        }
        // playing on the day after the last one adds 1; any gap, or no earlier day, starts again
        // at 1, so Monday then Tuesday gives 2 and Monday then Wednesday gives 1.
        Streak = lastPlayDay is { } previous && Day(previous).AddDays(1) == day ? Streak + 1 : 1;
        BestStreak = Math.Max(BestStreak, Streak);
        // the start of the day is stored rather than the moment played, and Day maps it back to
        // the same date.
        lastPlayDay = start;
        defaults.Set(Key.LastPlayDay, Seconds(start));
        defaults.Set(Key.Streak, Streak);
        defaults.Set(Key.BestStreak, BestStreak);
        Notify(nameof(Streak));
    }

    private HashSet<Achievement> StatAchievements()
    {
        HashSet<Achievement> reached = [];
        foreach (var achievement in Achievement.AllCases)
        {
            // only achievements with a numeric goal are checked here; Overachiever is left to
            // Grant, so it can count the wins granted in the same pass.
            if (achievement.Goal is int goal && achievement != Achievement.Overachiever
                && Current(achievement) >= goal)
            {
                reached.Add(achievement);
            }
        }
        // wearing a hat and a face piece at once in the stored look counts.
        if (look.Hat is not null && look.Face is not null)
        {
            reached.Add(Achievement.FullLook);
        }
        // any game played for its full payout.
        if (MiniGameExtensions.AllCases.Any(g => !JackpotSkipped.Contains(g) && Best(g) > 0
                && g.Coins(Best(g)) >= g.MaxCoins))
        {
            reached.Add(Achievement.Jackpot);
        }
        // the highest rarity owned across outfits and non-exclusive skins; with nothing owned it
        // counts as Common. The comparisons rely on the rarities' declared order.
        var taste = ownedOutfits.Count == 0 ? Rarity.Common : ownedOutfits.Max(o => o.Rarity);
        var skins = ownedSkins.Where(s => !s.IsLaunchExclusive).ToList();
        var coat = skins.Count == 0 ? Rarity.Common : skins.Max(s => s.Rarity);
        var peak = taste > coat ? taste : coat;
        if (peak >= Rarity.Rare)
        {
            reached.Add(Achievement.RareFind);
        }
        if (peak >= Rarity.Legendary)
        {
            reached.Add(Achievement.LegendFind);
        }
        if (peak >= Rarity.Mythic)
        {
            reached.Add(Achievement.MythicFind);
        }
        // these score thresholds are checked directly against each game's best.
        if (Best(MiniGame.Rps) >= 11)
        {
            reached.Add(Achievement.Champion);
        }
        if (Best(MiniGame.Jump) >= 1000)
        {
            reached.Add(Achievement.Marathon);
        }
        if (Best(MiniGame.Snake) >= 17)
        {
            reached.Add(Achievement.Serpent);
        }
        if (Best(MiniGame.Stack) >= 20)
        {
            reached.Add(Achievement.TowerTop);
        }
        return reached;
    }

    /// <summary>grants every claim not already held, then the Overachiever once
    /// its goal is met; returns what was won, in the order of AllCases.</summary>
    private List<Achievement> Grant(HashSet<Achievement> candidates)
    {
        // new wins keep the order of AllCases, and anything already held is dropped, so repeated
        // claims are harmless.
        var fresh = Achievement.AllCases.Where(a => candidates.Contains(a) && !achievements.Contains(a)).ToList();
        if (fresh.Count == 0)
        {
            // nothing new means nothing is written or notified.
            return [];
        }
        achievements.UnionWith(fresh);
        // checked after the new wins are added, so they count toward Overachiever's goal, which
        // goes last in the returned list when earned.
        if (Achievement.Overachiever.Goal is int goal && achievements.Count >= goal
            && !achievements.Contains(Achievement.Overachiever))
        {
            achievements.Add(Achievement.Overachiever);
            fresh.Add(Achievement.Overachiever);
        }
        // the whole set is rewritten sorted, so the saved list doesn't depend on when each was
        // won.
        defaults.Set(Key.Achievements, Sorted(achievements.Select(a => a.RawValue)));
        Notify(nameof(Achievements));
        return fresh;
    }

    /// <summary>what was just won, for the shop to pop up in its order.</summary>
    private void Announce(List<Achievement> fresh)
    {
        if (fresh.Count == 0)
        {
            return;
        }
        // appended, not replaced: a win still on screen keeps its popup.
        Toast = [.. toast, .. fresh.Where(a => !toast.Contains(a))];
    }
}
