/*
 * Exposes a settable boolean flag for requesting a manual re-sync.
 */
namespace AutoSync.Views
{
    internal interface IManualReSyncable
    {
        bool DoManualReSync { get; set; }

    }
}
