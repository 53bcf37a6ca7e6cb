/*
 * Reports whether a spell checker can be had on the calling thread by testing the pointer from
 * Checker against zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenneFen;

[SupportedOSPlatform("windows")]
internal static partial class SpellChecker
{
    private static readonly Guid FactoryClass = new("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");
    private static readonly Guid FactoryInterface = new("8E018A9D-2415-4677-BF08-794EA61F94BB");

    /// <summary>
    /// ThreadStatic gives each thread its own checker and tried, so a result found on one thread is
    /// not seen by another.
    /// </summary>
    [ThreadStatic] private static IntPtr checker;
    [ThreadStatic] private static bool tried;

    public static bool IsAvailable
    {
        get { return Checker() != IntPtr.Zero; }
    }
}
