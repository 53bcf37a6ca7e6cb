/*
 * Reads how this copy of the app was started from environment flags: FENNEFEN_TEST marks a test
 * run (also taken as set when the xunit runner is loaded), FENNEFEN_DEMO the offline demo mode and
 * FENNEFEN_QUIET a run that plays no sound and skips debug overrides. DataDirectory is where
 * settings, chats and links are kept: FENNEFEN_DATA when set, a per-process temporary folder in
 * tests, else a FenneFen folder under the user's application data.
 */
using System;
using System.IO;
using System.Linq;

namespace FenneFen;

public static class AppEnvironment
{
    static bool Flag(string name) => Environment.GetEnvironmentVariable(name) is "1" or "true";

    public static bool IsTest { get; } = Flag("FENNEFEN_TEST")
        || AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name?.StartsWith("xunit") == true);

    public static bool IsDemo => Flag("FENNEFEN_DEMO");

    public static bool IsQuiet => Flag("FENNEFEN_QUIET");

    public static bool CanPlaySound => !IsTest && !IsQuiet;

    static readonly Lazy<string> dataDirectory = new(() =>
    {
        var folder = Environment.GetEnvironmentVariable("FENNEFEN_DATA") is { Length: > 0 } set ? set
            : IsTest ? Path.Combine(Path.GetTempPath(), "FenneFen-test-" + Environment.ProcessId)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneFen");
        Directory.CreateDirectory(folder);
        return folder;
    });

    public static string DataDirectory => dataDirectory.Value;
}
