using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoSync.Core.Stores;
using AutoSync.Core.Utils;
using AutoSync.Models;
using AutoSync.Utils;

namespace AutoSync.Core;

/// <summary>
/// Maintains and reads <c>_history.jsonl</c> — the cheap history log.
///
/// The design goal (and the reason this exists) is that the History view must not
/// cost one round trip per commit. The log is append-only: one small JSON
/// object per line, so growing from N commits to N+1 adds exactly one line.
///
/// Gaps in the log are tolerated deliberately: changeset folders without a log
/// line are still shown when the view is loaded.
/// </summary>
public static class ChangeHistory
{
	/// <summary>
	/// One compact object per line is what keeps the log line-oriented; indenting would split an
	/// entry across lines and ReadLog would drop every fragment.
	/// </summary>
	private static readonly JsonSerializerOptions LineOptions = new()
	{
		WriteIndented = false,
		PropertyNameCaseInsensitive = true,
		Converters = { new JsonStringEnumConverter() },
	};

	/// <summary>
	/// Appends one finished operation. Failures are logged and never thrown.
	/// </summary>
	public static void Append(IRemoteStore store, HistoryEntry entry)
	{
		try
		{
			// The whole log is read and rewritten, so each append costs time proportional to the
			// log's size, and two writers appending at once can lose one line.
			var existing = store.FileExists("_history.jsonl") ? store.ReadAllText("_history.jsonl") : "";
			var sb = new StringBuilder(existing.Length + 256);
			sb.Append(existing);
			// A previous write that ended without a newline would otherwise glue this entry onto
			// the last line, and both would then fail to parse.
			if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
			sb.Append(System.Text.Json.JsonSerializer.Serialize(entry, LineOptions));
			sb.Append('\n');
			// The atomic write means readers see either the old log or the new one, never a
			// half-written file.
			store.WriteAllTextAtomic("_history.jsonl", sb.ToString());
		}
		catch (Exception ex)
		{
			// Never fail a sync over its audit trail. _changes/ remains the complete,
			// authoritative record; this is an index over it.
			Logger.Warn("History", $"Could not write history line for seq {entry.Seq}: {ex.Message}");
		}
	}

	/// <summary>Builds a log entry from a changeset we just wrote or just pulled.</summary>
	public static HistoryEntry FromChangeSet(ChangeSet cs, HistoryKind kind, long bytesTransferred) => new()
	{
		Seq = cs.SeqAfter,
		Kind = kind,
		ChangeSetId = cs.Id,
		Machine = cs.Machine,
		Utc = DateTime.UtcNow,
		Added = cs.Entries.Count(e => e.Type == ChangeType.Add),
		Modified = cs.Entries.Count(e => e.Type == ChangeType.Modify),
		Deleted = cs.Entries.Count(e => e.Type == ChangeType.Delete),
		BytesTransferred = bytesTransferred,
	};

	/// <summary>
	/// <para>Loads the history view.</para>
	/// <para>Combines the log with the changeset folders in <c>_changes/</c>, so a
	/// changeset whose log line is missing is still listed.</para>
	/// </summary>
	public static HistoryView Load(IRemoteStore store, CancellationToken ct)
	{
		var view = new HistoryView();

		try
		{
			// Any failure here leaves TotalCommits at its default, so the view still loads from
			// the log and folders alone.
			var state = JsonUtil.Deserialize<RepoState>(store.ReadAllText("state.json"));
			view.TotalCommits = state.Seq;
		}
		catch { /* unknown / not yet readable */ }

		// Ids are matched case-insensitively, so a folder whose name differs from its log line
		// only by case counts as the same changeset.
		var byId = new Dictionary<string, HistoryItem>(StringComparer.OrdinalIgnoreCase);

		foreach (var e in ReadLog(store))
		{
			var item = new HistoryItem { Entry = e, FromLog = true };
			view.Items.Add(item);
			// Entries with no changeset id are still listed but can never be matched to a folder,
			// so they keep HasDetails false.
			if (!string.IsNullOrEmpty(e.ChangeSetId)) byId[e.ChangeSetId] = item;
		}

		// Reconcile against the folders: anything we didn't already account for from
		// the log still gets shown, then refined (or reconstructed) from its own
		// manifest. Bounded work — one read per *missing* entry, not per item.
		if (store.DirectoryExists("_changes"))
		{
			foreach (var dir in store.EnumerateDirectories("_changes"))
			{
				ct.ThrowIfCancellationRequested();
				// Takes the last path segment, for example "_changes/2024-01-02-03-04-05__PC"
				// gives "2024-01-02-03-04-05__PC"; a trailing slash gives an empty id, which is
				// skipped.
				var id = dir[(dir.LastIndexOf('/') + 1)..];
				if (id.Length == 0) continue;

				if (byId.TryGetValue(id, out var existing))
				{
					existing.HasDetails = true;
					continue;
				}

				// Present on disk, absent from the log. Show it, and prefer its own
				// manifest over a reconstruction from the folder name.
				var entry = FromChangeSetFolder(store, id);
				// HasDetails is true because the folder exists, even when its manifest could not
				// be read.
				var item = new HistoryItem { Entry = entry, HasDetails = true, FromLog = false };
				view.Items.Add(item);
				byId[id] = item;
			}
		}

		view.Items.Sort((a, b) =>
		{
			// Newest first by sequence, then by time. Reconstructed entries carry Seq -1, so they
			// always sort below every logged entry.
			var c = b.Entry.Seq.CompareTo(a.Entry.Seq);
			return c != 0 ? c : b.Entry.Utc.CompareTo(a.Entry.Utc);
		});

		return view;
	}

	/// <summary>One changeset's manifest, or null if it is absent.</summary>
	public static ChangeSet? LoadDetails(IRemoteStore store, string changeSetId)
	{
		if (string.IsNullOrEmpty(changeSetId)) return null;
		var manifest = RepoLayout.ChangeSetManifest(changeSetId);
		if (!store.FileExists(manifest)) return null;
		return JsonUtil.Deserialize<ChangeSet>(store.ReadAllText(manifest));
	}

	// ---------- internals ----------

	private static IEnumerable<HistoryEntry> ReadLog(IRemoteStore store)
	{
		if (!store.FileExists("_history.jsonl")) yield break;

		string text;
		try { text = store.ReadAllText("_history.jsonl"); }
		catch (Exception ex)
		{
			Logger.Warn("History", "Could not read history log: " + ex.Message);
			yield break;
		}

		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			if (line.Length == 0) continue;
			HistoryEntry? parsed = null;
			// Lines that fail to parse or deserialize to null are dropped, so one bad line never
			// hides the rest of the log.
			try { parsed = System.Text.Json.JsonSerializer.Deserialize<HistoryEntry>(line, LineOptions); }
			catch { /* a torn trailing line is skipped, never fatal */ }
			if (parsed != null) yield return parsed;
		}
	}

	/// <summary>
	/// Describes a changeset folder that has no log line. Tries its manifest first
	/// (the real author and time); if even that fails, reconstructs a description
	/// from the folder-name convention, marked with a sequence number of -1.
	/// </summary>
	private static HistoryEntry FromChangeSetFolder(IRemoteStore store, string id)
	{
		try
		{
			var cs = LoadDetails(store, id);
			if (cs != null)
			{
				// Entries rebuilt from a manifest are always labelled Push with zero bytes, since
				// the transfer that produced them is unknown.
				var e = FromChangeSet(cs, HistoryKind.Push, 0);
				// The manifest knows its own time.
				e.Utc = cs.CreatedUtc;
				return e;
			}
		}
		catch { /* fall through to the folder-name guess */ }

		var guess = new HistoryEntry { ChangeSetId = id, Seq = -1 };
		// Names are `yyyy-MM-dd-HH-mm-ss` or `yyyy-MM-dd-HH-mm-ss__Machine`.
		var sep = id.IndexOf("__", StringComparison.Ordinal);
		// A separator at index 0 is ignored, so an id starting with "__" is parsed whole and
		// yields no machine name.
		var stamp = sep > 0 ? id[..sep] : id;
		if (sep > 0) guess.Machine = id[(sep + 2)..];
		// On a failed parse Utc stays at its default; the id is still shown with Seq -1.
		if (DateTime.TryParseExact(stamp, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeLocal, out var local))
			guess.Utc = local.ToUniversalTime();
		return guess;
	}
}
