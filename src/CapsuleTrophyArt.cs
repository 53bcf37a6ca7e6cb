/*
 * Eight rows of twelve characters each; the expression-bodied property builds a new array on every
 * read.
 */
namespace FenneFen;

/// <summary>Pixel art for the capsule trophy, one string per row.</summary>
public static partial class TrophyArt
{
    public static string[] Capsule => [
        "...KKKKK..Y.",
        "..KyyuuuK...",
        ".KyuuuuuuK..",
        ".KuuuuuuuK.Y",
        ".KvvvvvvvK..",
        ".KcccccccK..",
        "..KcccccK...",
        "...KKKKK....",
    ];
}
