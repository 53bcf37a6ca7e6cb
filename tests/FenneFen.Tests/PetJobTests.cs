/*
 * Covers pet-side features outside the mini-games: the How to Play card tour, the launch gift, the
 * welcome offer after the first tour, achievement pop-ups held back while the arcade shows, and
 * the reading of recognized screen text into a page. Several tests replace static hooks
 * (LaunchOffer.Now and Progress, Payments.Shared.Transport) and put them back afterwards, because
 * those statics are shared with every other test in the process. Temp gives each store its own
 * JSON file, so saved state never carries from one test to the next.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class PetJobTests
{
    /// <summary>
    /// A new GUID on each call keeps files from colliding between tests and between runs.
    /// </summary>
    private static string Temp(string name) => Path.Combine(AppEnvironment.DataDirectory, name + "-" + Guid.NewGuid() + ".json");

    [AvaloniaFact]
    public void HowToPlayToursTheCardsFollowsTheHoveredOneAndHidesOnClose()
    {
        HelpWindow.Show();
        var director = HelpWindow.Director!;
        Assert.True(HelpWindow.Current!.IsVisible);
        Assert.True(director.IsTicking);
        Assert.Equal(HelpTopic.Boop, director.Active);
        // Hovering a card makes it active at once, and ending the hover leaves it active instead
        // of jumping back to the first card.
        director.Hover(HelpTopic.Pat, true);
        Assert.Equal(HelpTopic.Pat, director.Active);
        director.Hover(HelpTopic.Pat, false);
        Assert.Equal(HelpTopic.Pat, director.Active);
        // Stepping the clock 0.1 s past Pat's loop length moves the tour on to the next card,
        // Drag.
        director.StepAt(BuddyEngine.Clock() + HelpTopic.Pat.Loop + 0.1);
        Assert.Equal(HelpTopic.Drag, director.Active);
        // Closing hides the window without dropping HelpWindow.Current, and it stops the director
        // and clears its active card.
        HelpWindow.Current.Close();
        Assert.False(HelpWindow.Current.IsVisible);
        Assert.False(director.IsRunning);
        Assert.Null(director.Active);
    }

    [AvaloniaFact]
    public void TheLaunchGiftIsGrantedOnceInLaunchMonthAndNeverAfterIt()
    {
        var progress = new GameProgress(new Defaults(Temp("progress")), new AppSettings(new Defaults(Temp("settings"))));
        // Keeps the static hooks so the finally block can restore them.
        var (now, owner) = (LaunchOffer.Now, LaunchOffer.Progress);
        try
        {
            LaunchOffer.Progress = () => progress;
            // One day after the offer ends, nothing is granted and the skin stays unowned.
            LaunchOffer.Now = () => LaunchOffer.EndsAt.AddDays(1);
            Assert.False(LaunchOffer.GrantLaunchGift());
            Assert.DoesNotContain(LaunchOffer.Shade, progress.OwnedSkins);
            // Three days before the end, the gift is granted and left pending; a second call
            // returns false, so the grant happens only once.
            LaunchOffer.Now = () => LaunchOffer.EndsAt.AddDays(-3);
            Assert.True(LaunchOffer.GrantLaunchGift());
            Assert.Contains(LaunchOffer.Shade, progress.OwnedSkins);
            Assert.Equal(LaunchOffer.Shade, LaunchOffer.PendingGift);
            Assert.False(LaunchOffer.GrantLaunchGift());
            // Marking the notice as shown clears PendingGift, while GiftNotice still names the
            // skin.
            LaunchOffer.GiftNoticeShown();
            Assert.Null(LaunchOffer.PendingGift);
            Assert.Equal(LaunchOffer.Shade, LaunchOffer.GiftNotice.Skin);
        }
        finally
        {
            (LaunchOffer.Now, LaunchOffer.Progress) = (now, owner);
        }
    }

    [AvaloniaFact]
    public void ClosingTheFirstTourShowsTheWelcomeOfferOnceWhenPaymentsAreOn()
    {
        // Before payments are refreshed in this test, closing goes through at once, the guide
        // drops its offer and no welcome offer is shown.
        var idle = new GuideModel(hasOffer: true);
        Assert.True(idle.RequestClose());
        Assert.False(idle.HasOffer);
        Assert.False(WelcomeOffer.IsShown);

        // Fakes an entitlement reply with payments on and the free tier, after which the welcome
        // offer is expected to be ready.
        Payments.Shared.Transport = request => Task.FromResult(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = new System.Net.Http.StringContent("{\"payments_enabled\":true,\"tier\":\"free\",\"has_customer\":false,\"purchases\":[]}"),
        });
        Assert.True(Payments.Shared.Refresh().Result);
        Assert.True(WelcomeOffer.IsReady);
        var guide = new GuideModel(hasOffer: true);
        // With the offer ready, the first close is refused and moves the guide to the Offer step;
        // the second close goes through and the offer is no longer available.
        Assert.False(guide.RequestClose());
        Assert.Equal(GuideStep.Offer, guide.Step);
        Assert.True(WelcomeOffer.IsShown);
        Assert.True(guide.RequestClose());
        Assert.False(WelcomeOffer.IsAvailable);
        // Puts the live transport back on the shared client for later tests.
        Payments.Shared.Transport = PaymentsClient.Live;
    }

    [AvaloniaFact]
    public void WonAchievementsWaitForTheArcadeToCloseThenPopUpOverThePet()
    {
        var buddy = new BuddyController(new AppSettings(new Defaults(Temp("settings"))), new Defaults(Temp("defaults")));
        bool arcade = true;
        // The arcade check is a closure over a local, so changing arcade changes what the
        // controller sees.
        buddy.IsArcadeShowing = () => arcade;
        buddy.Show();
        GameProgress.Shared.Toast = [Achievement.Serpent];
        // Runs the dispatcher for 0.2 s while the arcade shows, and the toast must stay queued.
        TestApp.Pump(() => false, 0.2);
        Assert.Single(GameProgress.Shared.Toast);
        arcade = false;
        // Telling the controller that the arcade is hidden is expected to empty the queue.
        buddy.ArcadeVisibilityChanged();
        Assert.Empty(GameProgress.Shared.Toast);
        buddy.Hide();
    }

    [AvaloniaFact]
    public void AReadPageKeepsTextLinesOfReadableSizeAndFindsThePictureOnIt()
    {
        int width = 360, height = 240;
        // An all-white BGRA image with 4 bytes per pixel.
        var bgra = Enumerable.Repeat((byte)255, width * height * 4).ToArray();
        byte[][] paints = [[0, 0, 255], [0, 200, 0], [255, 0, 0], [0, 220, 255]];
        // Tiles four colours in 6-pixel cells over a 144x96 block starting at (48,96), which gives
        // one busy region; for pixel (48,96) the index is (8 + 16*2) % 4 = 0.
        for (int y = 96; y < 192; y++)
            for (int x = 48; x < 192; x++)
                paints[(x / 6 + y / 6 * 2) % 4].CopyTo(bgra, (y * width + x) * 4);
        var text = new ScreenText(PngWriter.EncodeBgra(bgra, width, height, width * 4), new PixelRect(0, 0, width, height),
        [
            new RecognizedLine("A heading", new PixelRect(48, 24, 200, 24), []),
            new RecognizedLine("tiny", new PixelRect(48, 60, 200, 4), []),
        ]);
        // The screen rect's origin (100,50) shifts every result, so the 24-high heading at (48,24)
        // comes back at (148,74), while the 4-high line is dropped.
        var page = PageScanner.Read(text, new Rect(100, 50, width, height), 1, "Firefox");
        Assert.Equal([new Rect(148, 74, 200, 24)], page.Lines);
        var picture = Assert.Single(page.Objects);
        // Pixel (120,144) lies inside the painted block, so after the shift the point (220,194)
        // must fall inside the one picture found.
        Assert.True(picture.Contains(new Point(100 + 120, 50 + 144)));
        Assert.NotNull(page.ColorAround(picture));
    }
}
