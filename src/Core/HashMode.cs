/*
 * Declares three hashing choices: Always, WhenChanged and Never.
 */
namespace AutoSync.Core;

public enum HashMode
{
    Always,
    WhenChanged,
    Never,
}
