using System;
using System.Windows;

namespace TelteRix;

/// <summary>
/// Helper to load and switch XAML string resource dictionaries at runtime.
/// </summary>
public static class Strings
{
    private static ResourceDictionary? _dict;

    public static void Load(string languageCode)
    {
        // Remove old dictionary
        if (_dict != null)
        {
            // Removing the old dictionary keeps repeated calls from stacking languages in
            // MergedDictionaries.
            Application.Current.Resources.MergedDictionaries.Remove(_dict);
            _dict = null;
        }

        // Try to load embedded .xaml for the language (falls back to en-US)
        var uri = TryUri($"Localization/Strings.{languageCode}.xaml")
               ?? TryUri($"Localization/Strings.en-US.xaml");

        // If neither file loads, no dictionary is merged and Get returns keys as-is.
        if (uri != null)
        {
            _dict = new ResourceDictionary { Source = uri };
            Application.Current.Resources.MergedDictionaries.Add(_dict);
        }
    }

    /// <summary>
    /// A key that is not found is returned unchanged, so missing translations show the key text.
    /// </summary>
    public static string Get(string key)
    {
        // First check the merged dictionary
        if (_dict != null && _dict.Contains(key))
            return _dict[key]?.ToString() ?? key;

        // Fallback: search application resources for the key
        return Application.Current.TryFindResource(key)?.ToString() ?? key;
    }

    private static Uri? TryUri(string path)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/TelteRix;component/{path}");
            // The dictionary is loaded here only to probe that it exists; Load then loads it
            // again.
            _ = new ResourceDictionary { Source = uri }; // throws if not found
            return uri;
        }
        catch { return null; }
    }
}
