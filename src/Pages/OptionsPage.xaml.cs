/*
 * Shows the install options step: target folder, shortcut, autostart and launch choices. The
 * constructor sets only the localized label texts, and the controls read their values through the
 * view model set as DataContext. Back returns to the license step and next goes on to OCR language
 * selection, both by setting the shared view model's Page.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class OptionsPage : Page
{
    private readonly MainViewModel _vm;

    public OptionsPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;

        Title.Text     = Strings.Get("options.title");
        Subtitle.Text  = Strings.Get("options.subtitle");
        LblFolder.Text = Strings.Get("options.folder");
        BrowseBtn.Content = Strings.Get("options.browse");
        LblShortcuts.Text = Strings.Get("options.shortcuts");
        ChkDesktop.Content  = Strings.Get("options.desktop");
        ChkAutoStart.Content= Strings.Get("options.autostart");
        LblAfter.Text  = Strings.Get("options.after");
        ChkLaunch.Content = Strings.Get("options.launch");
        FirewallNote.Text = Strings.Get("options.firewall_note");
        BackBtn.Content= Strings.Get("nav.back");
        NextBtn.Content= Strings.Get("nav.next");
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.Eula;

    private void Next_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.OcrLanguages;
}
