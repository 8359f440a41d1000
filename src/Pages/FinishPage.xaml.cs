/*
 * Builds the installer's last page from the outcome the view model reports, choosing one of three
 * layouts. Failure is tested first, so a failed run never shows the reboot panel even if a restart
 * is also flagged. A success that needs a restart shows only the reboot buttons. A plain success
 * shows a message fitted to install, repair or uninstall. Every title and message is looked up by
 * key through Strings.Get, with the key picked from CurrentAction.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class FinishPage : Page
{
    public FinishPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        FinishBtn.Content      = Strings.Get("nav.finish");
        RebootNowBtn.Content   = Strings.Get("finish.reboot_now");
        RebootLaterBtn.Content = Strings.Get("finish.reboot_later");

        if (!vm.InstallSuccess)
        {
            // The error box title names the failed action, for example "finish.error_title_repair"
            // for a repair. Any action other than uninstall or repair falls to the generic key,
            // while the page title stays the fixed error title.
            string titleKey = vm.CurrentAction == InstallerAction.Uninstall
                ? "finish.error_title_uninstall"
                : vm.CurrentAction == InstallerAction.Repair
                    ? "finish.error_title_repair"
                    : "finish.error_title";
            Title.Text              = Strings.Get("finish.title_error");
            ErrorPanel.Visibility   = Visibility.Visible;
            Subtitle.Text           = Strings.Get("finish.error_subtitle");
            ErrorTitle.Text         = Strings.Get(titleKey);
            ErrorMsg.Text           = vm.ErrorMessage;
        }
        else if (vm.NeedsRestart)
        {
            string titleKey = vm.CurrentAction == InstallerAction.Uninstall
                ? "finish.title_uninstalled"
                : vm.CurrentAction == InstallerAction.Repair
                    ? "finish.title_repaired"
                    : "finish.title";
            Title.Text              = Strings.Get(titleKey);
            Subtitle.Text           = Strings.Get("finish.reboot_required");
            RebootPanel.Visibility  = Visibility.Visible;
            // The subtitle and the reboot panel message use the same key.
            RebootMsg.Text          = Strings.Get("finish.reboot_required");
            RebootNowBtn.Visibility = Visibility.Visible;
            RebootLaterBtn.Visibility = Visibility.Visible;
            // Hides the finish button so the user must choose between rebooting now and rebooting
            // later.
            FinishBtn.Visibility    = Visibility.Collapsed;
        }
        else
        {
            SuccessPanel.Visibility = Visibility.Visible;
            switch (vm.CurrentAction)
            {
                case InstallerAction.Repair:
                    Title.Text           = Strings.Get("finish.title_repaired");
                    Subtitle.Text        = Strings.Get("finish.repaired_subtitle");
                    SuccessMsg.Text      = Strings.Get("finish.repaired_msg");
                    // Repair and uninstall hide the launch checkbox and the tutorial button, since
                    // these only make sense after a fresh install. Those two controls get their
                    // text only in the default branch below.
                    ChkLaunchNow.Visibility = Visibility.Collapsed;
                    TutorialBtn.Visibility  = Visibility.Collapsed;
                    break;
                case InstallerAction.Uninstall:
                    Title.Text           = Strings.Get("finish.title_uninstalled");
                    Subtitle.Text        = Strings.Get("finish.uninstalled_subtitle");
                    SuccessMsg.Text      = Strings.Get("finish.uninstalled_msg");
                    ChkLaunchNow.Visibility = Visibility.Collapsed;
                    TutorialBtn.Visibility  = Visibility.Collapsed;
                    break;
                // Covers install and any other action value.
                default:
                    Title.Text           = Strings.Get("finish.title");
                    Subtitle.Text        = Strings.Get("finish.success_subtitle");
                    SuccessMsg.Text      = Strings.Get("finish.success_msg");
                    ChkLaunchNow.Content = Strings.Get("finish.launch_now");
                    TutorialBtn.Content  = Strings.Get("finish.tutorial");
                    break;
            }
        }
    }

    private void Tutorial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ";
            // Starts the fixed address with UseShellExecute so the system's default handler opens
            // it. Any exception is caught and the click does nothing.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { }
    }
}
