using Avalonia;

namespace FenneFen;

/// <summary>The explanation a header button shows while hovered — its text and the button's on-screen frame.</summary>
public sealed record HeaderTip(string Text, Rect Frame);
