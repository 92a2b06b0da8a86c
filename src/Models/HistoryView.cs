/*
 * Groups history items with a commit total; WithDetails recounts flagged items on each read.
 */
using System.Linq;
using System.Collections.Generic;
namespace AutoSync.Models;

public sealed class HistoryView
{
    public List<HistoryItem> Items { get; } = new();
    public long TotalCommits { get; set; }
    public int WithDetails => Items.Count(i => i.HasDetails);
}
