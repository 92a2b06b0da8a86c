/*
 * Exposes a settable checked state that implementing view items share.
 */
namespace AutoSync.Views
{
    public interface ICheckable
    {
        bool IsChecked { get; set; }
    }
}
