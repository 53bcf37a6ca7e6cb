/*
 * Reports a failed screenshot with a fixed message, and its single constructor takes no text or
 * inner exception.
 */
namespace FenneFen;

/// <summary>
/// The screenshot could not be produced. The message stays generic and says nothing about the
/// bytes themselves.
/// </summary>
public sealed class ScreenCaptureException : Exception
{
    public ScreenCaptureException()
        : base("The screenshot failed.") { }
}
