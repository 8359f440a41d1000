/*
 * Shows the license agreement step of the installer and loads its text from RTF resources packed
 * into the application. The constructor fills the labels with localized strings and defers the RTF
 * load until the page's Loaded event. The load tries a language-specific file before the generic
 * one. The back and next handlers move between wizard steps by setting the shared view model's
 * Page property.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class EulaPage : Page
{
    private readonly MainViewModel _vm;

    public EulaPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;
        Title.Text      = Strings.Get("eula.title");
        Subtitle.Text   = Strings.Get("eula.subtitle");
        ChkAccept.Content = Strings.Get("eula.accept");
        BackBtn.Content = Strings.Get("nav.back");
        NextBtn.Content = Strings.Get("nav.next");

        Loaded += (s, e) => LoadEula();
    }

    private void LoadEula()
    {
        // Try BA container embedded resource matching UI language first
        string langCode = _vm.AppLanguage;

        // Check if language-specific EULA exists
        var candidates = new System.Collections.Generic.List<string>();
        // Builds the search order: for an AppLanguage of "de-DE" the list is
        // Assets/eula.de-DE.rtf, then Assets/eula.rtf. For an empty language, "auto" or "en-US",
        // only the generic file is tried.
        if (!string.IsNullOrEmpty(langCode) && langCode != "auto" && langCode != "en-US")
            candidates.Add($"Assets/eula.{langCode}.rtf");
        candidates.Add("Assets/eula.rtf"); // always fallback

        foreach (var candidate in candidates)
        {
            try
            {
                // If the lookup yields null or throws, the next candidate is tried. If no
                // candidate loads, the box keeps whatever content it already had.
                var info = Application.GetResourceStream(
                    new Uri($"pack://application:,,,/TelteRix;component/{candidate}"));
                if (info == null) continue;
                using var stream = info.Stream;
                var range = new TextRange(EulaTextBox.Document.ContentStart, EulaTextBox.Document.ContentEnd);
                range.Load(stream, System.Windows.DataFormats.Rtf);
                // Re-apply light text color (RTF might not carry it forward reliably)
                var range2 = new TextRange(EulaTextBox.Document.ContentStart, EulaTextBox.Document.ContentEnd);
                // Overrides the text color and size for the whole document after loading, so the
                // page's look holds whatever formatting the RTF carries.
                range2.ApplyPropertyValue(TextElement.ForegroundProperty, (SolidColorBrush)new BrushConverter().ConvertFromString("#FFCCCCDD")!);
                range2.ApplyPropertyValue(TextElement.FontSizeProperty, 11.0);
                // Remove RichTextBox background + padding
                EulaTextBox.Document.Background = System.Windows.Media.Brushes.Transparent;
                EulaTextBox.Document.PagePadding = new System.Windows.Thickness(0);
                // Stops at the first candidate that loads, so the generic file is never read when
                // a language-specific one succeeded.
                return;
            }
            catch { }
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.Welcome;

    private void Next_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.Options;
}
