/*
 * Loads and saves the conversation as a JSON object holding a version and a messages array. Load
 * reads tolerantly: an unreadable file or a wrong top-level shape gives an empty list, while an
 * entry with a missing or wrong-kind field, a bad date or an unknown role is skipped on its own.
 * Load and Save both keep only the newest StoredLimit messages and run them through Sanitized.
 * Save writes a temporary file and moves it over the target, and Erase deletes the file, ignoring
 * errors.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenneFen;

/// <summary>
/// The conversation is kept in a JSON file across launches.
/// </summary>
public static class ChatStore
{
    /// <summary>
    /// Load and Save each keep at most this many of the newest messages, so 250 messages are cut to
    /// the last 200.
    /// </summary>
    public const int StoredLimit = 200;

    public static string SupportFolderName
    {
        get
        {
            // The retail build keeps its folder from before the split.
            return ChatBackends.IsDemo ? "FenneFen Demo" : "FenneFen";
        }
    }

    public static string FileUrl
    {
        get
        {
            // Test mode has its own anyway; this stops a demo test pointing at
            // another test run's folder.
            var folder = AppEnvironment.DataDirectory;
            // Only a demo outside test mode whose data folder is named "FenneFen" is redirected
            // to a sibling folder named by SupportFolderName, so a path ending
            // FenneFen/chat.json becomes FenneFen Demo/chat.json.
            if (ChatBackends.IsDemo && !AppEnvironment.IsTest && Path.GetFileName(folder) == "FenneFen")
            {
                var parent = Path.GetDirectoryName(folder);
                if (parent != null)
                {
                    folder = Path.Combine(parent, SupportFolderName);
                }
            }
            return Path.Combine(folder, "chat.json");
        }
    }

    public static List<ChatMessage> Load(string? path = null)
    {
        var url = path ?? FileUrl;
        JsonNode? root;
        try
        {
            // A missing file or invalid JSON lands in the catch and gives an empty list.
            root = JsonNode.Parse(File.ReadAllBytes(url));
        }
        catch (Exception)
        {
            return new List<ChatMessage>();
        }
        // A list that cannot be read restarts as empty at the caller's next save;
        // the file is not moved aside.
        if (root is not JsonObject item || item["messages"] is not JsonArray array)
        {
            return new List<ChatMessage>();
        }
        var version = item["version"];
        // A missing version is accepted, but a version of any non-number kind discards the whole
        // file.
        if (version != null && version.GetValueKind() != JsonValueKind.Number)
        {
            return new List<ChatMessage>();
        }
        var stored = new List<ChatMessage>();
        foreach (var node in array)
        {
            // A null from Decode drops only this entry; the rest of the array still loads.
            var entry = Decode(node);
            if (entry == null)
            {
                continue;
            }
            // Roles other than "user" and "assistant" drop the entry instead of guessing one.
            var role = entry.Role switch
            {
                "user" => ChatRole.User,
                "assistant" => ChatRole.Assistant,
                _ => (ChatRole?)null
            };
            if (role == null)
            {
                continue;
            }
            stored.Add(new ChatMessage(role.Value, entry.Text)
            {
                IsMarker = entry.Marker ?? false,
                IsNotice = entry.Notice ?? false,
                Action = entry.Action == null ? null : ActionNamed(entry.Action),
                Unanswered = entry.Unanswered ?? false,
                Stopped = entry.Stopped ?? false,
                // Files from before counts were recorded only knew whether the
                // capture was shared.
                HadScreenshots = entry.Screenshots ?? ((entry.Screenshot ?? false) ? 1 : 0),
                Held = entry.Held ?? false,
                Date = entry.Date
            });
        }
        // Trimming comes before Sanitized here, so Unanswered flags are set for questions left
        // without an answer even when the file lacked the flag.
        return Sanitized(stored.Skip(Math.Max(0, stored.Count - StoredLimit)).ToList());
    }

    private static Stored? Decode(JsonNode? node)
    {
        if (node is not JsonObject item)
        {
            return null;
        }
        try
        {
            var role = RequiredString(item, "role");
            var text = RequiredString(item, "text");
            // A missing or non-string role, text or date throws InvalidDataException and is caught
            // below; a date string in the wrong format makes ParseDate return null.
            var date = ParseDate(RequiredString(item, "date"));
            if (date == null)
            {
                return null;
            }
            return new Stored(
                role,
                text,
                date.Value,
                OptionalBool(item, "marker"),
                OptionalBool(item, "notice"),
                OptionalString(item, "action"),
                OptionalBool(item, "unanswered"),
                OptionalBool(item, "stopped"),
                OptionalBool(item, "screenshot"),
                OptionalInt(item, "screenshots"),
                OptionalBool(item, "held")
            );
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    // A value of the wrong kind throws; absence is legal for the optional ones,
    // the caller decides what a missing value means.
    private static string RequiredString(JsonObject item, string key) =>
        OptionalString(item, key) ?? throw new InvalidDataException(key);

    private static int? OptionalInt(JsonObject item, string key)
    {
        var node = item[key];
        if (node == null)
        {
            return null;
        }
        // A number that does not fit an int, such as 2.5, throws just like a value of the wrong
        // kind.
        return node.GetValueKind() == JsonValueKind.Number && node.AsValue().TryGetValue<int>(out var value)
            ? value
            : throw new InvalidDataException(key);
    }

    private static bool? OptionalBool(JsonObject item, string key)
    {
        var node = item[key];
        if (node == null)
        {
            return null;
        }
        // Only JSON true and false are accepted; a string "true" or the number 1 throws.
        return node.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException(key)
        };
    }

    private static string? OptionalString(JsonObject item, string key)
    {
        var node = item[key];
        if (node == null)
        {
            return null;
        }
        return node.GetValueKind() == JsonValueKind.String
            ? node.GetValue<string>()
            : throw new InvalidDataException(key);
    }

    /// <summary>
    /// Writes UTC to whole seconds with a Z suffix, so sub-second parts are lost on a save and load
    /// round trip.
    /// </summary>
    public static string FormatDate(DateTime date) =>
        date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static DateTime? ParseDate(string text)
    {
        // K accepts a Z or an offset such as +02:00, a time with no zone is taken as UTC, and the
        // result is turned into local time to match the DateTime values FormatDate writes.
        if (DateTimeOffset.TryParseExact(
            text,
            new[] { "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            return parsed.LocalDateTime;
        }
        return null;
    }

    public static void Save(IReadOnlyList<ChatMessage> messages, string? path = null)
    {
        var url = path ?? FileUrl;
        var stored = Sanitized(messages.Select(m => m.Copy()).ToList());
        var items = new JsonArray();
        // Sanitizing happens before the trim, so Unanswered flags reflect the full list passed in.
        foreach (var message in stored.Skip(Math.Max(0, stored.Count - StoredLimit)))
        {
            var item = new JsonObject
            {
                ["role"] = message.Role == ChatRole.User ? "user" : "assistant",
                ["text"] = message.Text,
                ["date"] = FormatDate(message.Date)
            };
            // Flags are written only when true, and Load reads an absent flag as false, so both
            // forms mean the same.
            if (message.IsMarker)
            {
                item["marker"] = true;
            }
            if (message.IsNotice)
            {
                item["notice"] = true;
            }
            if (message.Action is { } action)
            {
                item["action"] = NameOf(action);
            }
            if (message.Unanswered)
            {
                item["unanswered"] = true;
            }
            if (message.Stopped)
            {
                item["stopped"] = true;
            }
            if (message.SharedScreenshot)
            {
                item["screenshot"] = true;
            }
            // The count is stored only above 1; on load a missing count falls back to the
            // screenshot flag as 1 or 0.
            if (message.ScreenshotCount > 1)
            {
                item["screenshots"] = message.ScreenshotCount;
            }
            if (message.Held)
            {
                item["held"] = true;
            }
            items.Add(item);
        }
        // The version is always written as 1, and Load only checks that it is a number.
        var root = new JsonObject { ["version"] = 1, ["messages"] = items };
        try
        {
            var folder = Path.GetDirectoryName(url);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Never leave a half-written file behind.
            var scratch = url + ".tmp";
            File.WriteAllText(scratch, root.ToJsonString(ProxyChatBackend.Json));
            // Moving with overwrite replaces the target in one step; any failure is written to
            // trace output and not thrown to the caller.
            File.Move(scratch, url, true);
        }
        catch (Exception error)
        {
            System.Diagnostics.Trace.WriteLine("FenneFen couldn't save the chat: " + error.Message);
        }
    }

    public static void Erase(string? path = null)
    {
        try
        {
            // A missing file or a failed delete is ignored.
            File.Delete(path ?? FileUrl);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Drops empty answers and marks each question that no answer followed.
    /// </summary>
    public static List<ChatMessage> Sanitized(List<ChatMessage> messages)
    {
        // Only assistant messages with empty text that are neither markers nor notices are
        // dropped; user messages stay even when empty.
        var kept = messages.Where(m => m.Role == ChatRole.User || m.IsMarker || m.IsNotice || m.Text.Length > 0).ToList();
        for (var i = 0; i < kept.Count; i++)
        {
            if (kept[i].Role == ChatRole.User)
            {
                // Markers and notices are passed over when looking for an answer, so user, marker,
                // user flags the first question, and a last question with nothing after it is
                // flagged too; flags are only ever set, never cleared.
                var next = kept.Skip(i + 1).FirstOrDefault(m => !m.IsMarker && !m.IsNotice);
                if (next == null || next.Role == ChatRole.User)
                {
                    kept[i].Unanswered = true;
                }
            }
        }
        return kept;
    }

    /// <summary>
    /// Any action other than Retry and OpenScreenSettings is written as "getPremium".
    /// </summary>
    private static string NameOf(ChatAction action) => action switch
    {
        ChatAction.Retry => "retry",
        ChatAction.OpenScreenSettings => "openScreenSettings",
        _ => "getPremium"
    };

    private static ChatAction? ActionNamed(string name) => name switch
    {
        "retry" => ChatAction.Retry,
        "openScreenSettings" => ChatAction.OpenScreenSettings,
        "getPremium" => ChatAction.GetPremium,
        _ => null
    };

    /// <summary>
    /// Raw fields as decoded from one entry, where a null optional value means the key was absent.
    /// </summary>
    private sealed record Stored(
        string Role,
        string Text,
        DateTime Date,
        bool? Marker,
        bool? Notice,
        string? Action,
        bool? Unanswered,
        bool? Stopped,
        bool? Screenshot,
        int? Screenshots,
        bool? Held);
}
