/*
 * Compares two manifests path by path, case-insensitively via PathRules.Comparer: Mirror turns the
 * differences into sorted add, modify and delete lists, and IsDirty answers only whether the
 * current manifest departs from a stored baseline.
 */
using AutoSync.Models;

namespace AutoSync.Core.Utils;

public static class ManifestDiffer
{
    /// <summary>
    /// What must happen to make <paramref name="target"/> identical to <paramref name="source"/>:
    /// direction Push means source is local, Pull means source is remote.
    /// </summary>
    public static SyncPlan Mirror(Manifest source, Manifest target, SyncDirection direction)
    {
        var plan = new SyncPlan { Direction = direction };
        // The target is looked up by path for each source entry; entries present on both sides
        // with equal content produce no change.
        var targetEntries = target.ToLookup();
        var sourcePaths = new HashSet<string>(PathRules.Comparer);

        foreach (var entry in source.Entries)
        {
            sourcePaths.Add(entry.Path);
            if (!targetEntries.TryGetValue(entry.Path, out var existing))
            {
                plan.Adds.Add(new ChangeEntry
                {
                    Type = ChangeType.Add,
                    Path = entry.Path,
                    Size = entry.Size,
                });
            }
            else if (Manifest.ContentDiffers(entry, existing))
            {
                plan.Modifies.Add(new ChangeEntry
                {
                    Type = ChangeType.Modify,
                    Path = entry.Path,
                    Size = entry.Size,
                    PreviousSize = existing.Size,
                });
            }
        }

        foreach (var entry in target.Entries)
        {
            // Target paths absent from the source become deletes; e.g. source {a, b} and target
            // {b, c} give add a, delete c, and a modify for b only if its content differs.
            if (!sourcePaths.Contains(entry.Path))
            {
                plan.Deletes.Add(new ChangeEntry
                {
                    Type = ChangeType.Delete,
                    Path = entry.Path,
                    PreviousSize = entry.Size,
                });
            }
        }

        SortByPath(plan.Adds);
        SortByPath(plan.Modifies);
        SortByPath(plan.Deletes);
        return plan;
    }

    /// <summary>Local folder count vs the last known remote state.</summary>
    public static bool IsDirty(Manifest current, Manifest? baseline)
    {
        if (baseline == null)
        {
            // Nothing stored locally: only dirty if there is something in the folder at all.
            return current.Entries.Count > 0;
        }

        var baselineEntries = baseline.ToLookup();
        // Differing counts mean some path was added or removed, so the per-entry loop is skipped;
        // equal counts still need the loop, since one add plus one removal keeps the count
        // unchanged.
        if (baselineEntries.Count != current.Entries.Count)
        {
            return true;
        }

        foreach (var entry in current.Entries)
        {
            if (!baselineEntries.TryGetValue(entry.Path, out var original))
            {
                return true;
            }

            if (Manifest.ContentDiffers(entry, original))
            {
                return true;
            }
        }

        return false;
    }

    private static void SortByPath(List<ChangeEntry> list)
    {
        // Ordinal ignore-case ordering gives a culture-independent order that matches
        // PathRules.Comparer.
        list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
    }
}
