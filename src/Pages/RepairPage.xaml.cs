/*
 * Shows the maintenance choices offered when the product is already present: repair, uninstall
 * and, when the view model reports a newer version, update. The page listens to the view model's
 * PropertyChanged to show or hide the update card as that information changes, and stops listening
 * when it is unloaded. Uninstall and update ask for confirmation in a message box before running
 * the matching view model command, while repair runs at once.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class RepairPage : Page
{
    private readonly MainViewModel _vm;

    public RepairPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;

        ApplyStrings();
        vm.PropertyChanged += Vm_PropertyChanged;
        // Detaches the handler on unload so a page that has left the screen no longer reacts to
        // view model changes.
        Unloaded += (_, _) => vm.PropertyChanged -= Vm_PropertyChanged;

        RefreshUpdateCard();
    }

    private void ApplyStrings()
    {
        Title.Text          = Strings.Get("repair.title");
        Subtitle.Text       = Strings.Get("repair.subtitle");
        RepairTitle.Text    = Strings.Get("repair.repair_title");
        RepairDesc.Text     = Strings.Get("repair.repair_desc");
        UninstallTitle.Text = Strings.Get("repair.uninstall_title");
        UninstallDesc.Text  = Strings.Get("repair.uninstall_desc");
        ChkRemoveData.Content = Strings.Get("repair.remove_data");
        CancelBtn.Content   = Strings.Get("nav.cancel");
        RefreshUpdateCard();
    }

    private void RefreshUpdateCard()
    {
        if (_vm.HasNewerVersion)
        {
            UpdateTitle.Text  = Strings.Get("repair.update_title");
            // Inserts the available version into the localized template, so the
            // "repair.update_desc" text must hold a {0} placeholder.
            UpdateDesc.Text   = string.Format(Strings.Get("repair.update_desc"), _vm.UpdateAvailableVersion);
            UpdateCard.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateCard.Visibility = Visibility.Collapsed;
        }
    }

    private void Vm_PropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to the two properties the card depends on. The refresh is posted through the
        // Dispatcher so it runs on this page's thread even if the event is raised elsewhere.
        if (e.PropertyName is nameof(_vm.HasNewerVersion) or nameof(_vm.UpdateAvailableVersion))
            Dispatcher.BeginInvoke(RefreshUpdateCard);
    }

    private void UpdateCard_Click(object sender, RoutedEventArgs e)
    {
        var r = System.Windows.MessageBox.Show(
            string.Format(Strings.Get("repair.update_confirm"), _vm.UpdateAvailableVersion),
            Strings.Get("repair.update_title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, leaves the update command
        // unexecuted.
        if (r == MessageBoxResult.Yes) _vm.UpdateCommand.Execute(null);
    }

    private void RepairCard_Click(object sender, RoutedEventArgs e)
        => _vm.RepairCommand.Execute(null);

    private void UninstallCard_Click(object sender, RoutedEventArgs e)
    {
        var r = System.Windows.MessageBox.Show(
            Strings.Get("repair.uninstall_confirm"),
            Strings.Get("repair.uninstall_title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Uses a warning icon and runs uninstall only on an explicit Yes.
        if (r == MessageBoxResult.Yes) _vm.UninstallCommand.Execute(null);
    }
}
