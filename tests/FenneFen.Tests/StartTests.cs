/*
 * Tests the single-instance lock and the choice made when a second copy starts.
 */
using Xunit;

namespace FenneFen.Tests;

public class StartTests
{
    [Fact]
    public void ASecondClaimFailsWhileTheFirstHoldsTheLock()
    {
        var name = "claim-" + Guid.NewGuid();
        var path = Path.Combine(AppEnvironment.DataDirectory, name + ".lock");
        // Holding the lock file open with no sharing makes TryClaim fail.
        Directory.CreateDirectory(AppEnvironment.DataDirectory);
        using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.False(SingleInstance.TryClaim(name, 0));
        // Once the file is free, TryClaim succeeds and keeps the file locked until Release.
        Assert.True(SingleInstance.TryClaim(name, 0));
        Assert.Throws<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        SingleInstance.Release();
    }

    [Fact]
    public void HandoverDecidesFromBothVersionsAndTheLink()
    {
        // When the first version is newer (1.10.0 against 1.9.2, compared by number and not as
        // text) the result is TakeOver, unless the third argument is true; the same or an older
        // version gives Focus, and a null second version gives AskToQuit.
        Assert.Equal(HandoverChoice.TakeOver, Handover.Decide("1.10.0", "1.9.2", false));
        Assert.Equal(HandoverChoice.Focus, Handover.Decide("1.10.0", "1.9.2", true));
        Assert.Equal(HandoverChoice.Focus, Handover.Decide("1.2.0", "1.2.0", false));
        Assert.Equal(HandoverChoice.Focus, Handover.Decide("1.1.0-beta", "1.2.0", false));
        Assert.Equal(HandoverChoice.AskToQuit, Handover.Decide("1.2.0", null, false));
    }

    [Fact]
    public void AFailedTakeOverTellsTheUserAndEndsThisCopy()
    {
        int told = 0;
        // A take-over whose second step returns false tells the user once and returns
        // StillRunning; told stays at 1 through the other two runs.
        var result = Handover.Run(HandoverChoice.TakeOver, () => true, _ => false, () => true, () => told++);
        Assert.Equal(HandoverResult.StillRunning, result);
        Assert.Equal(1, told);
        Assert.Equal(HandoverResult.TookOver, Handover.Run(HandoverChoice.TakeOver, () => true, _ => true, () => false, () => told++));
        Assert.Equal(HandoverResult.Focused, Handover.Run(HandoverChoice.Focus, () => false, _ => false, () => true, () => told++));
        Assert.Equal(1, told);
    }
}
