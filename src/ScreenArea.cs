using Avalonia;
using Avalonia.Controls;
namespace FenneFen;

/// <summary>The two rectangles every screen has (doc 12.3, 12.8): its frame
/// and the part of it that is usable, minus the taskbar and dock.</summary>
public readonly record struct ScreenArea(Rect Frame,Rect Visible);
