/*
 * Declares the two theme choices, Light and Dark.
 */
namespace AutoSync.Theme;

public enum ThemeMode
{
    Light,
    Dark,
}
