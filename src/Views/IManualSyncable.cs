/*
 * Exposes a settable boolean flag for requesting a manual sync.
 */
namespace AutoSync.Views
{
    internal interface IManualSyncable
    {
        bool DoManualSync { get; set; }
    }
}
