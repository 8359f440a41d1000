/*
 * Holds one OCR language's code, name and size text, plus Selected and IsInstalled flags that
 * raise PropertyChanged so bound views refresh; the three text properties send no notice when
 * changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelteRix.ViewModels;

/// <summary>One OCR language that can be downloaded after the install.</summary>
public class OcrLanguageItem : INotifyPropertyChanged
{
    private bool _selected;
    private bool _isInstalled;

    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SizeMB { get; set; } = string.Empty;

    /// <summary>
    /// Each set raises PropertyChanged, even when the value is unchanged.
    /// </summary>
    public bool Selected { get => _selected; set { _selected = value; OnPropertyChanged(); } }
    public bool IsInstalled { get => _isInstalled; set { _isInstalled = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
