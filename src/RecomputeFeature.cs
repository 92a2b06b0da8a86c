/*
 * Lists the three states a recompute feature setting can take.
 */
namespace AutoSync
{
    public enum RecomputeFeature
    {
        Enabled,
        WithPermision,
        Disabled,
    }
}
