/*
 * Defaults holds the settings as one JSON object in memory. Typed getters return a fallback when a
 * key is missing or holds the wrong type. Each change marks the store dirty and queues a single
 * Flush 250 ms later. Flush copies the store to a string under gate, then writes it under
 * writeGate to a temp file, which replaces the main file and keeps the previous file as .bak.
 * Loading falls back to .bak, and an unreadable main file is moved to .broken on the first write
 * rather than overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;

#nullable enable

namespace FenneFen;

// Persists the player's choices between sessions. Changed values land on disk
// within a moment of the player changing them, and the file is rewritten safely.
public sealed class Defaults {
	readonly string path;
	/// <summary>
	/// gate guards the store and its flags. writeGate stops the delayed and quitting flushes from
	/// writing the temp file at once; gate is only ever taken inside writeGate.
	/// </summary>
	readonly object gate = new();
	readonly object writeGate = new();
	JsonObject store;
	/// <summary>
	/// saveQueued means a delayed Flush is pending, dirty means memory differs from disk, and
	/// unsafeToWrite means the main file exists but could not be parsed.
	/// </summary>
	bool saveQueued, dirty, unsafeToWrite;

	public Defaults(string path) {
		this.path = path;
		store = Load(path, out unsafeToWrite);
	}

	public string BackupPath => path + ".bak";
	public string BrokenPath => path + ".broken";

	public bool Has(string key) {
		lock (gate) return store.ContainsKey(key);
	}

	public bool Bool(string key, bool fallback = false) =>
		Get(key, n => n.GetValue<bool>(), fallback);

	public int Int(string key, int fallback = 0) =>
		Get(key, n => n.GetValue<int>(), fallback);

	public double Double(string key, double fallback = 0) =>
		Get(key, n => n.GetValue<double>(), fallback);

	public string? String(string key) =>
		Get(key, n => n.GetValue<string>(), (string?)null);

	public List<string> Strings(string key) =>
		Get(key, n => n.AsArray().Select(x => x.GetValue<string>()).ToList(), new List<string>());

	public T? Object<T>(string key) =>
		Get(key, n => JsonSerializer.Deserialize<T>(n), default(T));

	public void Set(string key, bool value) => Put(key, JsonValue.Create(value));
	public void Set(string key, int value) => Put(key, JsonValue.Create(value));
	public void Set(string key, double value) => Put(key, JsonValue.Create(value));
	/// <summary>
	/// A null string removes the key instead of storing JSON null.
	/// </summary>
	public void Set(string key, string? value) => Put(key, value == null ? null : JsonValue.Create(value));

	public void Set(string key, IEnumerable<string> value) =>
		Put(key, new JsonArray(value.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));

	public void SetObject<T>(string key, T value) =>
		Put(key, JsonSerializer.SerializeToNode(value));

	public void Remove(string key) {
		lock (gate) {
			store.Remove(key);
			dirty = true;
		}
		QueueSave();
	}

	public void Flush() {
		lock (writeGate) {
			string? json;
			lock (gate) {
				// Cleared before the dirty check, so a change made after this point queues a fresh
				// save.
				saveQueued = false;
				if (!dirty) return;
				dirty = false;
				// The snapshot is taken under gate, so other threads can keep editing while the
				// slow write runs.
				json = store.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
			}
			try { Write(json); }
			catch (Exception) { lock (gate) dirty = true; } // disk full or locked
		}
	}

	// Called once on the way out. A failure here is deliberately swallowed so
	// that quitting never faults; the worst case is losing the last unsaved changes.
	public void FlushBeforeQuit() {
		try { Flush(); }
		catch (Exception) { }
	}

	// Writes to a temp file and swaps it in, so a crash or power cut can never
	// leave settings.json half-written. The data that was already there is kept
	// one level back so a bad write can be recovered from.
	void Write(string text) {
		// The stored copy could not be read, so it is kept beside the new file
		// instead of being overwritten.
		if (unsafeToWrite) {
			File.Move(path, BrokenPath, overwrite: true);
			unsafeToWrite = false;
		}
		string tmp = path + ".tmp";
		using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
		using (var writer = new StreamWriter(stream)) {
			writer.Write(text);
			writer.Flush();
			// Asks the OS to push the bytes to storage before the file swap, so the swap never
			// exposes unwritten data.
			stream.Flush(flushToDisk: true);
		}
		// The first save has no existing file to replace, so the temp file is simply moved into
		// place.
		if (File.Exists(path))
			File.Replace(tmp, path, BackupPath, ignoreMetadataErrors: true);
		else
			File.Move(tmp, path);
	}

	T Get<T>(string key, Func<JsonNode, T> read, T fallback) {
		lock (gate) {
			// A missing key or a JSON null both give the fallback.
			if (!store.TryGetPropertyValue(key, out var node) || node == null) return fallback;
			try { return read(node); }
			catch { return fallback; } // the file was edited by hand or written by a newer build
		}
	}

	void Put(string key, JsonNode? node) {
		lock (gate) {
			if (node == null) store.Remove(key);
			else store[key] = node;
			dirty = true;
		}
		QueueSave();
	}

	// A burst of changes shares one write instead of starting one apiece.
	void QueueSave() {
		lock (gate) {
			if (saveQueued) return;
			saveQueued = true;
		}
		// Only the first change in a burst starts a timer; later ones just set dirty, so three
		// Sets within 100 ms produce one write.
		Task.Delay(250).ContinueWith(_ => Flush());
	}

	static JsonObject Load(string path, out bool unsafeToWrite) {
		unsafeToWrite = false;
		// A missing main file falls back to the backup or an empty store. A main file that exists
		// but cannot be read also uses the backup, and is marked so it is moved aside rather than
		// overwritten.
		if (Read(path) is { } stored) return stored;
		if (!File.Exists(path))
			return Read(path + ".bak") ?? new JsonObject();
		unsafeToWrite = true;
		return Read(path + ".bak") ?? new JsonObject();
	}

	// A read racing a write may catch the file mid-swap; retrying briefly
	// recovers the settings instead of silently starting them from nothing.
	static JsonObject? Read(string file) {
		// Up to three tries 100 ms apart on an IOException. A parse error or a root that is not an
		// object returns null at once.
		for (int attempt = 0; attempt < 3; attempt++) {
			try {
				if (!File.Exists(file)) return null;
				return JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
			} catch (IOException) {
				Thread.Sleep(100);
			} catch {
				return null; // the file was edited by hand or is damaged
			}
		}
		return null;
	}

	// The settings file in the app's data directory.
	public static Defaults Standard { get; } =
		new(Path.Combine(AppEnvironment.DataDirectory, "settings.json"));
}
