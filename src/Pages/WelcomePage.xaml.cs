using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class WelcomePage : Page
{
    private readonly MainViewModel _vm;

    public WelcomePage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;

        ApplyStrings();

        // The choice is made before the handler is attached, so showing the page loads nothing.
        LanguageBox.ItemsSource = MainViewModel.AppLanguages.Select(l => l.DisplayName).ToList();
        LanguageBox.SelectedIndex = MainViewModel.AppLanguages.ToList().FindIndex(l => l.Code == vm.AppLanguage);
        LanguageBox.SelectionChanged += Language_Changed;
    }

    private void ApplyStrings()
    {
        Title.Text          = Strings.Get("welcome.title");
        Subtitle.Text       = Strings.Get("welcome.subtitle");
        LblLanguage.Text    = Strings.Get("welcome.language");
        NextBtn.Content     = Strings.Get("nav.next");
    }

    /// <summary>
    /// "auto" loads the language that the system's culture gives. The strings are loaded before
    /// AppLanguage is set, since MainWindow re-renders the steps on that change.
    /// </summary>
    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        string code = MainViewModel.AppLanguages[LanguageBox.SelectedIndex].Code;
        Strings.Load(code == "auto" ? BootstrapperApp.DetectLanguage() : code);
        _vm.AppLanguage = code;
        ApplyStrings();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.Eula;
}
