using AutoSync.Core;
using AutoSync.Core.Stores;
using AutoSync.Core.Utils;
using AutoSync.Models;
using AutoSync.Utils;
using System.Globalization;

namespace AutoSync.Core;

/// <summary>
/// Trims `_changes/`, which otherwise grows without bound.
///
/// This is the one place that removes history entries, so every rule is here and
/// nowhere else. The safety floor (<see cref="AutoSync.Models.RetentionSettings.MinimumKeep"/>,
/// never less than one) is applied after the rules, so no combination of limits —
/// including a byte limit below one changeset — can empty the history.
/// </summary>
public static class ChangeSetRetention
{
	/// <summary>Changeset folders are named <c>yyyy-MM-dd-HH-mm-ss[__Machine]</c>.</summary>
	private const string IdTimeFormat = "yyyy-MM-dd-HH-mm-ss";

	/// <summary>
	/// Applies whichever retention rules are active. No rule active means nothing
	/// is removed and the complete history is kept.
	/// </summary>
	public static RetentionReport Apply(IRemoteStore store, RetentionSettings settings,
		IProgress<SyncProgressData>? progress, CancellationToken ct)
	{
		var report = new RetentionReport();
		// A null settings object is treated the same as no active rule.
		if (settings == null || !settings.AnyRuleActive) return report; // nothing asked for — delete nothing
		if (!store.DirectoryExists("_changes")) return report;

		progress?.Report(new SyncProgressData { Phase = SyncPhase.Retention });

		// Oldest first. The id carries the time, so ordinal order of the ids is
		// chronological order and the manifest never needs reading to rank things.
		var ids = store.EnumerateDirectories("_changes")
			.Select(d => d[(d.LastIndexOf('/') + 1)..])
			.Where(s => s.Length > 0)
			.OrderBy(s => s, StringComparer.Ordinal)
			.ToList();
		// From here on ids is ordered oldest first; ApplyFloor and the size pass both rely on that
		// ordering.
		if (ids.Count == 0) return report;

		// A negative MinimumKeep becomes 0, but ApplyFloor still keeps at least one.
		var floor = Math.Max(0, settings.MinimumKeep);
		var doomed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// --- mark (count) ---------------------------------------------------
		if (settings.UseByAmount && settings.KeepChangeSets > 0 && ids.Count > settings.KeepChangeSets)
		{
			// Marks all but the newest KeepChangeSets, for example 10 ids with a keep of 3 marks
			// the oldest 7.
			foreach (var id in ids.Take(ids.Count - settings.KeepChangeSets))
				doomed.Add(id);
		}

		// --- mark (age) -----------------------------------------------------
		if (settings.UseByDate && settings.KeepLastValue > 0)
		{
			// The age check compares UTC values on both sides, so this cutoff must also be UTC.
			var cutoff = settings.CutoffUtc(DateTime.UtcNow);
			foreach (var id in ids)
			{
				var created = ResolveCreatedUtc(store, id);
				// Undatable ids are never removed by age.
				if (created.HasValue && created.Value < cutoff) doomed.Add(id);
			}
		}

		// The newest `floor` never go, whatever either limit says.
		ApplyFloor(ids, doomed, floor);

		// --- mark (size) ----------------------------------------------------
		// Evicts oldest-first until the rest fit, still stopping at the floor — a
		// byte limit smaller than one changeset must not delete the history.
		if (settings.MaxTotalBytes > 0)
		{
			// Sizes are measured only for survivors of the count and age rules, so the byte limit
			// applies to what those rules left.
			var survivors = ids.Where(s => !doomed.Contains(s)).ToList();
			// Unmeasurable folders count as 0 bytes and therefore never help bring the total under
			// the limit.
			var sizes = survivors.ToDictionary(s => s, s => SafeSize(store, s), StringComparer.OrdinalIgnoreCase);
			var total = sizes.Values.Sum();
			foreach (var id in survivors)
			{
				if (total <= settings.MaxTotalBytes) break;
				// Stop once only the floor would remain.
				if (survivors.Count - doomed.Count(d => sizes.ContainsKey(d)) <= Math.Max(1, floor)) break;
				doomed.Add(id);
				total -= sizes[id];
			}
			// Floor of at least one; a second pass so the size rule cannot remove the newest
			// changeset even if the loop marked it.
			ApplyFloor(ids, doomed, Math.Max(1, floor));
		}

		// --- sweep ----------------------------------------------------------
		foreach (var id in ids.Where(doomed.Contains))
		{
			ct.ThrowIfCancellationRequested();
			// Size is measured before deleting, because the folder cannot be measured afterwards;
			// an unmeasurable folder adds 0 to BytesFreed.
			var size = SafeSize(store, id);

			try
			{
				store.DeleteDirectory(RepoLayout.ChangeSetRoot(id), recursive: true);
				report.Removed.Add(id);
				report.BytesFreed += size;
				progress?.Report(new SyncProgressData
				{
					Phase = SyncPhase.Retention,
					CurrentFile = "Removed changeset " + id,
					RecentFiles = new List<string> { "RETENTION: " + id },
				});
			}
			catch (Exception ex)
			{
				// Best-effort: failing to delete one folder must never undo or block
				// the push itself.
				report.Failed.Add(id + ": " + ex.Message);
			}
		}

		return report;
	}

	/// <summary>Never evicts anything from the newest <paramref name="min"/> ids (at least one).</summary>
	private static void ApplyFloor(List<string> oldestFirst, HashSet<string> doomed, int min)
	{
		if (oldestFirst.Count == 0) return;
		// Reverse makes this the newest ids; Take with at least 1 keeps the newest even when min
		// is 0.
		foreach (var keep in oldestFirst.AsEnumerable().Reverse().Take(Math.Max(1, min)))
			doomed.Remove(keep);
	}

	/// <summary>Size of a changeset folder, or 0 when it cannot be measured.</summary>
	private static long SafeSize(IRemoteStore store, string id)
	{
		try { return store.GetDirectorySize(RepoLayout.ChangeSetRoot(id)); }
		catch { return 0; }
	}

	/// <summary>
	/// When a changeset was pushed, or null when it cannot be determined.
	///
	/// <para>The time is taken from the id itself; the manifest is read only when
	/// the id does not follow the naming convention.</para>
	/// </summary>
	public static DateTime? ResolveCreatedUtc(IRemoteStore store, string changeSetId)
	{
		var sep = changeSetId.IndexOf("__", StringComparison.Ordinal);
		var stamp = sep > 0 ? changeSetId[..sep] : changeSetId;
		// The format is exact, so an id with extra characters or a different layout falls through
		// to the manifest.
		if (DateTime.TryParseExact(stamp, IdTimeFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.None, out var local))
		{
			// Ids carry this machine's local time, so interpret them as local rather
			// than pretending the wall-clock string is already UTC.
			return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
		}

		// Unrecognisable name: fall back to the manifest's own stamp, and give up
		// quietly if even that is unreadable rather than guessing.
		try
		{
			var path = RepoLayout.ChangeSetManifest(changeSetId);
			var cs = JsonUtil.Deserialize<ChangeSet>(store.ReadAllText(path));
			// The manifest time is returned as deserialized; its Kind is not forced to UTC here.
			return cs.CreatedUtc;
		}
		catch { return null; }
	}

	/// <summary>What a retention run removed, and how much space came back.</summary>
	public sealed class RetentionReport
	{
		public List<string> Removed { get; } = new();
		public List<string> Failed { get; } = new();
		public long BytesFreed { get; set; }
	}
}
