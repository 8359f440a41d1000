/*
 * Shows install progress with a title and subtitle chosen from the view model's CurrentAction.
 * Repair and uninstall get their own texts, and any other action uses the generic install wording.
 * The progress values themselves come through the view model bound as DataContext.
 */
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class ProgressPage : Page
{
    public ProgressPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        switch (vm.CurrentAction)
        {
            case InstallerAction.Repair:
                Title.Text    = Strings.Get("progress.title_repair");
                Subtitle.Text = Strings.Get("progress.subtitle_repair");
                break;
            case InstallerAction.Uninstall:
                Title.Text    = Strings.Get("progress.title_uninstall");
                Subtitle.Text = Strings.Get("progress.subtitle_uninstall");
                break;
            default:
                Title.Text    = Strings.Get("progress.title");
                Subtitle.Text = Strings.Get("progress.subtitle");
                break;
        }
        LblOverall.Text    = Strings.Get("progress.overall");
        LblCurrentPkg.Text = Strings.Get("progress.package");
        CancelBtn.Content  = Strings.Get("nav.cancel");
    }
}
