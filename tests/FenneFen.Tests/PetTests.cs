/*
 * Checks the pet engine's modes after taps, pats, spins, wall hits and drags, and also checks that
 * settings survive a reload, that the name prompt cleans its input and that the settings window
 * contains the rows the tour points at. Each test that needs settings gets a new store in its own
 * temp file, so changes made by one test are never seen by another.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class PetTests
{
    private static string Temp(string name) => Path.Combine(AppEnvironment.DataDirectory, name + "-" + Guid.NewGuid() + ".json");

    private static AppSettings Settings()
    {
        var settings = new AppSettings(new Defaults(Temp("settings")));
        // One style per reaction, so a boop is always the plain boop.
        settings.SetAnimation(FenneFenAnimation.Variety, false);
        return settings;
    }

    [AvaloniaFact]
    public void BoopPatSpinAndBonkEachShowTheirMode()
    {
        var engine = new BuddyEngine(Settings()) { IsVisible = true, Silent = true };
        engine.Pat(0.5, 800);
        Assert.Equal(BuddyMode.Patted, engine.Frame.Mode);
        Assert.NotEmpty(engine.Frame.Hearts);
        engine.Click();
        Assert.Equal(BuddyMode.Booped, engine.Frame.Mode);
        engine.Spin();
        Assert.Equal(BuddyMode.Spinning, engine.Frame.Mode);
        // A wall hit shows Impact at first; after 300 ms of real time the next Tick shows Hurt on
        // the same side.
        engine.HitWall(WallSide.Left);
        Assert.Equal(BuddyMode.Impact, engine.Frame.Mode);
        // Tick takes no time step, so real time has to pass before Impact gives way to Hurt.
        Thread.Sleep(300);
        engine.Tick();
        Assert.Equal(BuddyMode.Hurt, engine.Frame.Mode);
        Assert.Equal(WallSide.Left, engine.Frame.HurtSide);
    }

    [AvaloniaFact]
    public void HoldingAndDroppingShowHeldThenDropped()
    {
        var engine = new BuddyEngine(Settings()) { IsVisible = true, Silent = true };
        engine.BeginHold(0);
        Assert.Equal(BuddyMode.Held, engine.Frame.Mode);
        // The hold is cancelled before the drag starts; while dragged the legs dangle, and ending
        // the drag shows Dropped.
        engine.CancelHold();
        engine.BeginDrag();
        Assert.Equal(BuddyMode.Dragged, engine.Frame.Mode);
        Assert.Equal(LegStyle.Dangle, engine.Frame.Pose.Legs);
        engine.EndDrag();
        Assert.Equal(BuddyMode.Dropped, engine.Frame.Mode);
    }

    [Fact]
    public void ASettingChangedIsReadBackAtTheNextStart()
    {
        var path = Temp("kept-settings");
        var defaults = new Defaults(path);
        var settings = new AppSettings(defaults);
        settings.Size = BuddySize.Large;
        settings.SetSound(SoundEffect.Snore, false);
        settings.SetAnimation(FenneFenAnimation.Spin, false);
        // Flush writes the values to the file, and a new Defaults over the same path reads them
        // back.
        defaults.Flush();
        var again = new AppSettings(new Defaults(path));
        Assert.Equal(BuddySize.Large, again.Size);
        Assert.False(again.IsSoundOn(SoundEffect.Snore));
        Assert.False(again.IsOn(FenneFenAnimation.Spin));
    }

    [AvaloniaFact]
    public void TheNamePromptRefusesAnEmptyNameAndKeepsAGoodOne()
    {
        int done = 0;
        // done counts the submits that were accepted.
        var view = new PetNamePromptView(false, () => done++);
        view.NameBox.Text = "   ";
        view.Submit();
        Assert.Equal(0, done);
        // Whitespace is trimmed and inner runs shrink to one space, so "  Sir   Pip  " becomes
        // "Sir Pip".
        view.NameBox.Text = "  Sir   Pip  ";
        view.Submit();
        Assert.Equal(1, done);
        Assert.Equal("Sir Pip", PetName.Current);
    }

    [AvaloniaFact]
    public void TheSettingsWindowShowsTheRowsTheTourPointsAt()
    {
        var view = new SettingsView(Settings(), new InputMonitor());
        var window = new Avalonia.Controls.Window { Content = view };
        window.Show();
        // Each row that the guide points at must be found in the shown view.
        foreach (var row in new[] { GuideSettingsRow.Critter, GuideSettingsRow.Effort, GuideSettingsRow.Sounds, GuideSettingsRow.Premium })
            Assert.NotNull(SettingsWindowProbe.Find(view, row));
        window.Close();
    }
}
