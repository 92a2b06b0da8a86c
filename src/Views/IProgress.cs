/*
 * Exposes a read-only Task string; the interface declares no setter.
 */
namespace AutoSync.Views
{
    public interface IProgress
    {
        string Task { get; }
    }
}
