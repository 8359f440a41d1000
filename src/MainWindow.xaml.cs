/*
 * Hosts the installer's pages in a frame and keeps a row of step indicators and a version label in
 * step with the view model. It subscribes to the view model's PropertyChanged: a Page change
 * builds and shows a new page, LatestVersion fills the label, and AppLanguage redraws the step
 * labels from Strings. Once loaded it starts the version check. The close button is routed to the
 * view model's cancel command, and dragging the border moves the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TelteRix.Pages;
using TelteRix.ViewModels;

namespace TelteRix;
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        VersionLabel.Text = "v...";

        // Each property name is tested separately. An empty or null LatestVersion leaves the
        // "v..." placeholder in place.
        vm.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Page))
                NavigateToPage(vm.Page);
            if (e.PropertyName == nameof(MainViewModel.LatestVersion) && !string.IsNullOrEmpty(vm.LatestVersion))
                VersionLabel.Text = "v" + vm.LatestVersion;
            if (e.PropertyName == nameof(MainViewModel.AppLanguage))
                UpdateStepIndicators(vm.Page); // Re-render indicators with new culture
        };

        // The starting page raises no PropertyChanged, so it is shown directly here.
        NavigateToPage(vm.Page);

        // Once the window is up, on the UI thread, since the version check's changes touch it.
        Loaded += async (s, e) => await vm.FetchLatestVersionAsync();
    }

    private void NavigateToPage(InstallerPage page)
    {
        // A fresh page object is created on every navigation. Unlisted values fall back to the
        // welcome page.
        Page target = page switch
        {
            InstallerPage.Welcome     => new WelcomePage(_vm),
            InstallerPage.Eula        => new EulaPage(_vm),
            InstallerPage.Options     => new OptionsPage(_vm),
            InstallerPage.OcrLanguages=> new OcrLanguagesPage(_vm),
            InstallerPage.Progress    => new ProgressPage(_vm),
            InstallerPage.Finish      => new FinishPage(_vm),
            InstallerPage.Repair      => new RepairPage(_vm),
            _                        => new WelcomePage(_vm)
        };
        PageFrame.Navigate(target);
        UpdateStepIndicators(page);
    }

    private void UpdateStepIndicators(InstallerPage current)
    {
        // Repair has no step entry, so while it is shown no indicator is active.
        var steps = new[]
        {
            (Strings.Get("step.welcome"), InstallerPage.Welcome),
            (Strings.Get("step.eula"),    InstallerPage.Eula),
            (Strings.Get("step.options"), InstallerPage.Options),
            (Strings.Get("step.ocr"),     InstallerPage.OcrLanguages),
            (Strings.Get("step.install"), InstallerPage.Progress),
            (Strings.Get("step.finish"),  InstallerPage.Finish),
        };

        var items = new System.Collections.ObjectModel.ObservableCollection<object>();
        foreach (var (label, pg) in steps)
        {
            bool isActive  = pg == current;
            // Past is decided by the enum's numeric order. On Repair nothing counts as past, so
            // all six steps get the dim colors.
            bool isPast    = (int)pg < (int)current && current != InstallerPage.Repair;
            items.Add(new
            {
                Label       = label,
                BorderColor = isActive ? System.Windows.Media.Brushes.Magenta
                            : isPast   ? System.Windows.Media.Brushes.Cyan
                                       : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x66)),
                TextColor   = isActive ? System.Windows.Media.Brushes.White
                            : isPast   ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xE5, 0xFF))
                                       : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x88))
            });
        }
        // A new collection replaces the old one on each call rather than being edited in place.
        StepList.ItemsSource = items;
    }

    private static string GetVersion()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly().GetName();
        // ToString(3) keeps major.minor.build. The fixed string is used only when the assembly has
        // no version.
        return asm.Version?.ToString(3) ?? "1.0.85";
    }
    private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();
    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => _vm.CancelCommand.Execute(null);
}
