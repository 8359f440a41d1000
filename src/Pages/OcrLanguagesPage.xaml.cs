/*
 * Shows the OCR language choice step and marks which language data files are already present on
 * this machine. The check runs when the page loads and updates the items in the view model's
 * OcrLanguages collection.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TelteRix.ViewModels;

namespace TelteRix.Pages;

public partial class OcrLanguagesPage : Page
{
    private readonly MainViewModel _vm;

    public OcrLanguagesPage(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;

        Title.Text       = Strings.Get("ocr.title");
        Subtitle.Text    = Strings.Get("ocr.subtitle");
        NoteText.Text    = Strings.Get("ocr.note");
        BackBtn.Content  = Strings.Get("nav.back");
        InstallBtn.Content = Strings.Get("nav.install");

        Loaded += (_, _) => CheckInstalledLanguages();
    }

    private void CheckInstalledLanguages()
    {
        // The files are expected under LocalApplicationData\ralsaro-notes-tray\tessdata.
        string tessDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ralsaro-notes-tray", "tessdata");

        foreach (var item in _vm.OcrLanguages)
        {
            // A language counts as installed when a file named after its code exists, for example
            // "eng" maps to eng.traineddata, in a per-user local application data folder.
            item.IsInstalled = File.Exists(Path.Combine(tessDir, $"{item.Code}.traineddata"));
            // Installed languages are forced to selected. A language that is not installed keeps
            // whatever Selected value it already had.
            if (item.IsInstalled) item.Selected = true;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => _vm.Page = InstallerPage.Options;
}
