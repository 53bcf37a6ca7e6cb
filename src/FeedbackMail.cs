/*
 * Builds feedback emails as mailto links and opens them, refusing a second open within two seconds
 * of the last. Compose checks that timer through ShouldOpen and asks MailtoPlan whether the full
 * message fits within MailtoLimit. If it does not, the note, tags and chat go to the clipboard and
 * a short paste prompt is sent in their place. MailtoUrl then shortens the body if the link is
 * still too long. The clock, URL opener and clipboard writer are swappable properties, and
 * lastOpened is the one piece of state that Open and Compose share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace FenneFen;

public static class Feedback {
	public const string Address = "support@companion.example";
	/// <summary>
	/// Measured in seconds, because Clock turns TickCount64 milliseconds into seconds.
	/// </summary>
	public const double ReopenDelay = 2;
	public const int NoteLimit = 1000;
	public const int MailtoLimit = 1800;
	public const string AttachmentName = "FenneFen chat.txt";
	public const string ClipboardLine = "The chat is on your clipboard. Paste it below this line.";
	public const string LongClipboardLine = "Your message was too long for an email link, so it is on your clipboard. Paste it below this line.";

	internal static Func<double> Clock { get; set; } = () => Environment.TickCount64 / 1000.0;
	internal static Action<string> Opener { get; set; } = url => Desktop.Current.OpenUrl(url);
	internal static Func<string, Task> SetClipboard { get; set; } = CopyToClipboard;
	/// <summary>
	/// Negative infinity lets the first call pass, since any time minus it is infinite.
	/// </summary>
	static double lastOpened = double.NegativeInfinity;

	public static string Subject => $"FenneFen {AppInfo.Version} {(AppInfo.IsBeta ? "beta feedback" : "feedback")}";

	public static string Body =>
		"What happened:\n\n\nWhat you expected:\n\n\n---\n" +
		$"FenneFen {AppInfo.Version} (build {AppInfo.Build})\n" +
		AppInfo.SystemLine;

	public static string Url => RawMailtoUrl(Subject, Body);

	/// <summary>
	/// The time is recorded only when the call is allowed: after an open at 10.0, a call at 11.5 is
	/// refused (a gap of 1.5) and a call at 12.0 opens.
	/// </summary>
	public static bool ShouldOpen(double time) {
		if (time - lastOpened < ReopenDelay) return false;
		lastOpened = time;
		return true;
	}

	internal static void ResetOpened() => lastOpened = double.NegativeInfinity;

	public static void Open() {
		if (!ShouldOpen(Clock())) return;
		Opener(Url);
	}

	public static string MailBody(Mail mail, bool chatOnClipboard = false) {
		// An empty note becomes a prompt. The parts are joined with blank lines, and the chat line
		// appears only when there is a transcript.
		var parts = new List<string> { mail.Note.Length == 0 ? "What happened:\n" : mail.Note };
		if (mail.Tags.Count > 0) parts.Add("Tags: " + string.Join(", ", mail.Tags));
		if (mail.Transcript != null)
			parts.Add(chatOnClipboard ? ClipboardLine : "The chat is attached as FenneFen chat.txt.");
		parts.Add($"---\nFenneFen {AppInfo.Version} (build {AppInfo.Build})\n{AppInfo.SystemLine}");
		return string.Join("\n\n", parts);
	}

	public static string MailtoUrl(string subject, string body) {
		while (true) {
			string url = RawMailtoUrl(subject, body);
			// Counts text elements rather than chars, so trimming never splits a surrogate pair or
			// a combining sequence.
			int length = new StringInfo(body).LengthInTextElements;
			// Each pass keeps three quarters of the elements and adds an ellipsis, so 1000
			// elements become 750 plus "…". The loop stops once the URL fits or the body is under
			// 40 elements, and in the second case it returns the URL at whatever length it has.
			if (url.Length <= MailtoLimit || length < 40) return url;
			body = new StringInfo(body).SubstringByTextElements(0, length * 3 / 4) + "…";
		}
	}

	public static string RawMailtoUrl(string subject, string body) =>
		"mailto:" + Address +
		"?subject=" + QueryEscape(subject) +
		"&body=" + QueryEscape(body);

	public static (string Body, string? Clipboard) MailtoPlan(string subject, Mail mail) {
		string body = MailBody(mail, mail.Transcript != null);
		// When the full body fits, only the transcript, or null if there is none, goes to the
		// clipboard.
		if (RawMailtoUrl(subject, body).Length <= MailtoLimit) return (body, mail.Transcript);
		string tags = mail.Tags.Count == 0 ? "" : "Tags: " + string.Join(", ", mail.Tags);
		// Parts that are empty are dropped, so a mail with no tags and no chat puts just the note
		// on the clipboard.
		string clipboard = string.Join("\n\n", new[] { mail.Note, tags, mail.Transcript ?? "" }.Where(part => part.Length > 0));
		// This replacement mail has no transcript, so its body has no attachment or clipboard
		// line.
		return (MailBody(new Mail(LongClipboardLine, Array.Empty<string>(), null)), clipboard);
	}

	public static async Task Compose(Mail mail) {
		if (!ShouldOpen(Clock())) return;
		var plan = MailtoPlan(Subject, mail);
		// The clipboard is filled before the mail window opens, so the text is there when the
		// player pastes.
		if (plan.Clipboard != null) await SetClipboard(plan.Clipboard);
		Opener(MailtoUrl(Subject, plan.Body));
	}

	/// <summary>
	/// Percent-encodes every UTF-8 byte outside the allowed set in uppercase hex, so a space
	/// becomes %20 and é becomes %C3%A9. Because &amp;, = and # are escaped, the body cannot end
	/// the query parameter early.
	/// </summary>
	internal static string QueryEscape(string text) {
		var sb = new StringBuilder(text.Length);
		foreach (byte b in Encoding.UTF8.GetBytes(text)) {
			if (IsQueryAllowed(b)) sb.Append((char)b);
			else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
		}
		return sb.ToString();
	}

	static bool IsQueryAllowed(byte b) =>
		(b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') ||
		"!$'()*+,-./:;?@_~".IndexOf((char)b) >= 0;

	static async Task CopyToClipboard(string text) {
		// Uses the first desktop window that has a clipboard; with no desktop lifetime or no such
		// window, nothing is copied.
		var window = (Avalonia.Application.Current?.ApplicationLifetime
			as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Windows
			.Select(window => window.Clipboard).FirstOrDefault(found => found != null);
		if (window == null) return;
		try { await window.SetTextAsync(text); }
		catch (Exception) { } // best effort
	}

	/// <summary>
	/// Tags are compared element by element. The hash uses only their count, so mails that are
	/// equal still hash alike.
	/// </summary>
	public sealed record Mail(
		string Note,
		IReadOnlyList<string> Tags,
		string? Transcript) {
		public bool Equals(Mail? other) =>
			other is not null && Note == other.Note && Transcript == other.Transcript &&
			Tags.SequenceEqual(other.Tags);

		public override int GetHashCode() => HashCode.Combine(Note, Transcript, Tags.Count);
	}
}
