/*
 * Runs the setup screens of a WiX Burn bootstrapper as a bindable view model that covers install,
 * update, repair and uninstall. The constructor builds the commands and attaches the engine
 * handlers. The first DetectComplete decides State and the starting Page. A Start* method then
 * switches Page to Progress, writes engine variables and calls Plan; PlanComplete calls Apply, and
 * ApplyComplete moves Page to Finish. Uninstall first tries msiexec with a product code found
 * through Windows Installer or the registry, then a registered msiexec command, and last the
 * engine's own uninstall plan. A release endpoint supplies the latest version and installer URL,
 * and OCR language files chosen by the user are fetched after a successful install.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace TelteRix.ViewModels
{
    /// <summary>
    /// Every property setter raises PropertyChanged for bindings. Engine handlers pass their
    /// property changes through BootstrapperApp.Dispatcher.Invoke before they touch this state.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One static client serves both the version query and the OCR downloads, so the 15-second
        /// timeout applies to every language file too. A file that takes longer throws inside
        /// DownloadSelectedOcrLanguagesAsync, where its catch skips that file.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// The bootstrapper object whose Engine exposes the variables, Plan, Apply, Quit and
        /// SetDownloadSource used below. WireEngineEvents subscribes to its events.
        /// </summary>
        private readonly BootstrapperApplication _engine;

        /// <summary>
        /// The response is read as plain text, and JsonExtract pulls fields out of it with a regex
        /// rather than a JSON parser.
        /// </summary>
        private const string VersionApiUrl = "https://vendor.example/api/windows-releases";
        public const string EulaUrl = "https://vendor.example/eula";
        public const string TutorialUrl = "https://www.youtube.com/watch?v=dQw4w9WgXcQ";
        /// <summary>
        /// A language code plus ".traineddata" is appended to this base, so "eng" becomes base +
        /// "eng.traineddata".
        /// </summary>
        private const string OcrBaseUrl = "https://github.com/tesseract-ocr/tessdata_fast/raw/main/";

        private string _latestVersion = "";
        private string _releaseNotes = "";
        private string _msiDownloadUrl = "";
        /// <summary>
        /// Starts true, so InstallCommand stays disabled until FetchLatestVersionAsync reaches its
        /// finally block, whether the request succeeds or fails.
        /// </summary>
        private bool _versionLoading = true;
        /// <summary>
        /// Set by CheckForNewerVersion and part of UpdateCommand's CanExecute.
        /// </summary>
        private bool _hasNewerVersion;
        private string _updateAvailableVersion = "";
        /// <summary>
        /// Read after a successful uninstall on each uninstall route here (engine apply, direct
        /// msiexec, registered command) to decide whether CleanUserData runs.
        /// </summary>
        private bool _removeUserData;
        private bool _eulaAccepted;

        public string LatestVersion { get => _latestVersion; set { _latestVersion = value; OnPropertyChanged(); } }
        public string ReleaseNotes { get => _releaseNotes; set { _releaseNotes = value; OnPropertyChanged(); } }
        public string MsiDownloadUrl { get => _msiDownloadUrl; set { _msiDownloadUrl = value; OnPropertyChanged(); } }
        public bool VersionLoading { get => _versionLoading; set { _versionLoading = value; OnPropertyChanged(); } }
        public bool HasNewerVersion { get => _hasNewerVersion; set { _hasNewerVersion = value; OnPropertyChanged(); } }
        public string UpdateAvailableVersion { get => _updateAvailableVersion; set { _updateAvailableVersion = value; OnPropertyChanged(); } }
        public bool RemoveUserData { get => _removeUserData; set { _removeUserData = value; OnPropertyChanged(); } }

        public bool EulaAccepted
        {
            get => _eulaAccepted;
            // Requerying right away lets InstallCommand turn on as soon as the EULA box is ticked,
            // without waiting for WPF's next input-driven requery.
            set { _eulaAccepted = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
        }

        private InstallerPage _page;
        public InstallerPage Page
        {
            get => _page;
            set { _page = value; OnPropertyChanged(); }
        }

        private InstallState _state;
        /// <summary>
        /// Engine handlers set this through the dispatcher, and the four RelayCommand predicates
        /// read it.
        /// </summary>
        public InstallState State
        {
            get => _state;
            set
            {
                _state = value;
                OnPropertyChanged();
                // IsInstalled is derived from State, so it has to be announced here or bindings to
                // it would go stale.
                OnPropertyChanged(nameof(IsInstalled));
                // The requery is queued with BeginInvoke, so the setter neither waits for it nor
                // runs it inside the caller's own call stack.
                BootstrapperApp.Dispatcher.BeginInvoke((Action)CommandManager.InvalidateRequerySuggested);
            }
        }

        /// <summary>
        /// Newer counts as installed, so Repair and Uninstall stay available when detection reports
        /// a downgrade against an installed newer bundle.
        /// </summary>
        public bool IsInstalled => State == InstallState.Installed || State == InstallState.Newer;

        private string _installFolder = string.Empty;
        /// <summary>
        /// Passed to the engine as INSTALLFOLDER. Finish also looks here for the executable to
        /// launch, and BrowseFolder can replace it.
        /// </summary>
        public string InstallFolder
        {
            get => _installFolder;
            set { _installFolder = value; OnPropertyChanged(); }
        }

        private bool _desktopShortcut = true;
        /// <summary>
        /// Sent to the engine as INSTALL_DESKTOP, "1" when true and "0" when false.
        /// </summary>
        public bool DesktopShortcut
        {
            get => _desktopShortcut;
            set { _desktopShortcut = value; OnPropertyChanged(); }
        }

        private bool _autoStart = true;
        /// <summary>
        /// Sent to the engine as INSTALL_AUTOSTART in the same "1"/"0" form.
        /// </summary>
        public bool AutoStart
        {
            get => _autoStart;
            set { _autoStart = value; OnPropertyChanged(); }
        }

        private bool _launchAfterInstall = true;
        /// <summary>
        /// Read in Finish. The app is launched only after a successful Install or Update that needs
        /// no restart.
        /// </summary>
        public bool LaunchAfterInstall
        {
            get => _launchAfterInstall;
            set { _launchAfterInstall = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Defaults to "auto", the first code in AppLanguages.
        /// </summary>
        private string _appLanguage = "auto";
        public string AppLanguage
        {
            get => _appLanguage;
            set { _appLanguage = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Code forms both the download URL and the local file name. Selected decides what
        /// DownloadSelectedOcrLanguagesAsync fetches, and SizeMB is display text only. English
        /// starts selected, so a default install downloads eng.traineddata.
        /// </summary>
        public ObservableCollection<OcrLanguageItem> OcrLanguages { get; } = new ObservableCollection<OcrLanguageItem>
        {
            new OcrLanguageItem { Code = "eng", DisplayName = "English",           SizeMB = "10 MB", Selected = true },
            new OcrLanguageItem { Code = "por", DisplayName = "Portugues",         SizeMB = "8 MB",  Selected = false },
            new OcrLanguageItem { Code = "spa", DisplayName = "Espanol",           SizeMB = "9 MB",  Selected = false },
            new OcrLanguageItem { Code = "fra", DisplayName = "Francais",          SizeMB = "9 MB",  Selected = false },
            new OcrLanguageItem { Code = "deu", DisplayName = "Deutsch",           SizeMB = "9 MB",  Selected = false },
            new OcrLanguageItem { Code = "rus", DisplayName = "Russkij",           SizeMB = "11 MB", Selected = false },
            new OcrLanguageItem { Code = "chi_sim", DisplayName = "Zhongwen (jianhua)", SizeMB = "16 MB", Selected = false },
            new OcrLanguageItem { Code = "jpn", DisplayName = "Nihongo",           SizeMB = "13 MB", Selected = false },
            new OcrLanguageItem { Code = "kor", DisplayName = "Hangugeo",          SizeMB = "9 MB",  Selected = false },
        };

        private string _ocrStatus = "";
        private double _ocrProgress;
        /// <summary>
        /// Runs from 0 to 100 during the OCR download loop and is set to 100 at its end.
        /// </summary>
        public double OcrProgress { get => _ocrProgress; set { _ocrProgress = value; OnPropertyChanged(); } }
        public string OcrStatus { get => _ocrStatus; set { _ocrStatus = value; OnPropertyChanged(); } }
        private double _progress;
        private double _packageProgress;
        private bool _installSuccess;
        private bool _needsRestart;
        private string _statusText = string.Empty;
        private string _errorMessage = string.Empty;
        private string _languageCode = "en-US";
        public ICommand InstallCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand UpdateCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand FinishCommand { get; }
        public ICommand RebootNowCommand { get; }
        public ICommand BrowseCommand { get; }

        /// <summary>
        /// Overall bar. The engine's ExecuteProgress can raise it only to 30, MSI messages move it
        /// toward 95, and completion paths set it to 100.
        /// </summary>
        public double Progress { get => _progress; set { _progress = value; OnPropertyChanged(); } }
        public double PackageProgress { get => _packageProgress; set { _packageProgress = value; OnPropertyChanged(); } }
        /// <summary>
        /// Replaced by localized stage texts and by the text of each non-empty MSI message.
        /// </summary>
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
        public bool InstallSuccess { get => _installSuccess; set { _installSuccess = value; OnPropertyChanged(); } }
        public bool NeedsRestart { get => _needsRestart; set { _needsRestart = value; OnPropertyChanged(); } }
        /// <summary>
        /// Holds the latest engine error, a busy-installer notice, or the message from a failed
        /// plan, apply or uninstall.
        /// </summary>
        public string ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(); } }
        public string LanguageCode { get => _languageCode; set { _languageCode = value; OnPropertyChanged(); } }
        // Burn's exit code: ERROR_INSTALL_FAILURE (1603) once an action has ended in failure, else 0.
        public int ExitCode => Page == InstallerPage.Finish && !InstallSuccess ? 1603 : 0;

        /// <summary>
        /// Pairs of culture code and display name. "auto" is the entry that means the system
        /// language.
        /// </summary>
        public static readonly IReadOnlyList<(string Code, string DisplayName)> AppLanguages = new[]
        {
            ("auto", "System default"),
            ("en-US", "English"),
            ("pt-BR", "Portugues (Brasil)"),
            ("es-ES", "Espanol"),
            ("fr-FR", "Francais"),
            ("de-DE", "Deutsch"),
            ("ru-RU", "Russkij"),
            ("zh-CN", "Zhongwen (jianhua)"),
        };

        /// <summary>
        /// Set by the Start* methods and read by ApplyComplete and Finish. StartUpdate also sets
        /// Install, so an update gets the OCR download and the launch on Finish just as a fresh
        /// install does.
        /// </summary>
        private InstallerAction _currentAction;
        public InstallerAction CurrentAction
        {
            get => _currentAction;
            set { _currentAction = value; OnPropertyChanged(); }
        }

        public MainViewModel(BootstrapperApplication engine)
        {
            _engine = engine;
            // Default target folder under Program Files. The user can change it before installing.
            InstallFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Ralsaro Notes Tray";

            // The header goes on the shared static client, so the version query and the OCR
            // downloads both send it.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("RalsaroNotesInstaller/1.0");

            // Install needs a clean machine, an accepted EULA and a finished version query. The
            // query must be done because StartInstall passes MsiDownloadUrl to the engine.
            InstallCommand = new RelayCommand(StartInstall,
                () => State == InstallState.NotInstalled && EulaAccepted && !VersionLoading);
            RepairCommand = new RelayCommand(StartRepair,
                () => IsInstalled);
            UninstallCommand = new RelayCommand(StartUninstall,
                () => IsInstalled);
            // Update is offered only when detection found the product and the released version is
            // higher than the bundled one.
            UpdateCommand = new RelayCommand(StartUpdate,
                () => IsInstalled && HasNewerVersion);
            CancelCommand = new RelayCommand(CancelInstall, null);
            FinishCommand = new RelayCommand(Finish, null);
            RebootNowCommand = new RelayCommand(RebootNow, null);
            BrowseCommand = new RelayCommand(BrowseFolder, null);

            // The handlers are attached once, here. The _initialDetectDone flag then keeps later
            // detect passes from resetting State or Page.
            WireEngineEvents();
        }

        /// <summary>
        /// Fills LatestVersion, MsiDownloadUrl and ReleaseNotes from the release endpoint.
        /// Alternate field names are tried in order, for example "version" before "tag_name", so
        /// {"tag_name":"v1.4.0"} gives LatestVersion "1.4.0". Any exception, including a timeout or
        /// an HTTP error status, falls back to the built-in version and its URL template. On that
        /// path CheckForNewerVersion is not called, so HasNewerVersion keeps its previous value,
        /// false on first use.
        /// </summary>
        public async Task FetchLatestVersionAsync()
        {
            VersionLoading = true;
            try
            {
                var json = await Http.GetStringAsync(VersionApiUrl);
                var version = JsonExtract(json, "version") ?? JsonExtract(json, "tag_name") ?? "";
                var url = JsonExtract(json, "url") ?? JsonExtract(json, "msi_url") ?? "";
                var notes = JsonExtract(json, "notes") ?? JsonExtract(json, "body") ?? "";

                // TrimStart removes every leading 'v', so "vv2.0" becomes "2.0".
                version = version.TrimStart('v');
                LatestVersion = string.IsNullOrEmpty(version) ? "1.0.85" : version;
                // With no URL in the response, the installer URL is built from a fixed template
                // with LatestVersion inserted, for example "1.4.0" gives "...-1.4.0-x64.msi".
                MsiDownloadUrl = !string.IsNullOrEmpty(url) ? url : $"https://downloads.vendor.example/windows/RalsaroNotesTray-{LatestVersion}-x64.msi";
                ReleaseNotes = notes;
                CheckForNewerVersion();
            }
            catch
            {
                LatestVersion = "1.0.85";
                MsiDownloadUrl = $"https://downloads.vendor.example/windows/RalsaroNotesTray-{LatestVersion}-x64.msi";
                ReleaseNotes = "";
            }
            finally
            {
                VersionLoading = false;
                // Queued on the dispatcher so the Install and Update CanExecute checks run again
                // on the UI thread, whatever thread the await resumed on.
                BootstrapperApp.Dispatcher.BeginInvoke((Action)CommandManager.InvalidateRequerySuggested);
            }
        }

        private void CheckForNewerVersion()
        {
            try
            {
                if (string.IsNullOrEmpty(LatestVersion)) return;
                var bundledVersion = GetBundledVersionString();
                var latestVer = ParseVersion(LatestVersion);
                var bundledVer = ParseVersion(bundledVersion);

                if (latestVer > bundledVer)
                {
                    HasNewerVersion = true;
                    UpdateAvailableVersion = LatestVersion;
                }
                else
                {
                    HasNewerVersion = false;
                }
            }
            catch { }
        }

        private string GetBundledVersionString()
        {
            try
            {
                var v = _engine.Engine.StringVariables["BundledVersion"];
                if (!string.IsNullOrEmpty(v)) return v.TrimStart('v');
            }
            catch { }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.85";
        }

        /// <summary>
        /// Builds a four-part Version from loose text. For example "v1.4.0-rc1" splits into "1",
        /// "4", "0-rc1", which gives 1.4.0.0. Parts after the fourth are ignored and an empty
        /// string gives 0.0.0.0. A digit run too large for an int makes Version.Parse throw, and
        /// CheckForNewerVersion catches that.
        /// </summary>
        private static Version ParseVersion(string s)
        {
            s = s.TrimStart('v');
            var parts = s.Split('.');
            var ver = new string[] { "0", "0", "0", "0" };
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                // Only a part's leading digits count, so "0-beta" reads as 0.
                var digits = System.Text.RegularExpressions.Regex.Match(parts[i], @"^\d+").Value;
                ver[i] = digits.Length > 0 ? digits : "0";
            }
            return Version.Parse(string.Join(".", ver));
        }

        private static string JsonExtract(string json, string key)
        {
            // Matches "key": "value" for string values only and returns the first match anywhere
            // in the text, nested objects included. Escape sequences stay as raw text, and
            // numbers, booleans or null give no match, so the result is null. The quotes around
            // the key stop "url" from matching inside "msi_url".
            var pattern = "\"" + key + "\"\\s*:\\s*\"([^\"\\\\]*(\\\\.[^\"\\\\]*)*)\"";
            var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Saves each selected language file under LocalApplicationData, in the folder that
        /// CleanUserData later deletes. OcrProgress is set before each file starts, so three
        /// selections show 0, 33.3 and 66.7, then 100 at the end. A file that fails is skipped
        /// silently, and the status still ends at the localized "done" text.
        /// </summary>
        public async Task DownloadSelectedOcrLanguagesAsync()
        {
            var tessDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ralsaro-notes-tray", "tessdata");
            Directory.CreateDirectory(tessDir);

            var selected = new List<OcrLanguageItem>();
            foreach (var item in OcrLanguages)
                if (item.Selected) selected.Add(item);

            // With nothing selected the method returns before OcrStatus or OcrProgress change.
            if (selected.Count == 0) return;

            for (int i = 0; i < selected.Count; i++)
            {
                var lang = selected[i];
                OcrStatus = $"Downloading {lang.DisplayName}...";
                OcrProgress = (double)i / selected.Count * 100;

                var url = OcrBaseUrl + lang.Code + ".traineddata";
                var destFile = Path.Combine(tessDir, lang.Code + ".traineddata");

                try
                {
                    // A file already there is kept as it is and not downloaded again or checked.
                    if (!File.Exists(destFile))
                    {
                        var data = await Http.GetByteArrayAsync(url);
                        // The whole file is downloaded into memory and written in one call, so a
                        // failed request leaves no file and a later run tries it again.
                        File.WriteAllBytes(destFile, data);
                    }
                }
                catch { }
            }

            OcrProgress = 100;
            OcrStatus = Strings.Get("ocr.done");
        }

        private void WireEngineEvents()
        {
            // A Downgrade operation means the related bundle is newer than this one, so State
            // becomes Newer. Other related operations mark the product as Installed. Once the
            // first detection has finished, these events are ignored.
            _engine.DetectRelatedBundle += (s, e) =>
            {
                if (_initialDetectDone) return;
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    State = e.Operation == RelatedOperation.Downgrade ? InstallState.Newer : InstallState.Installed;
                });
            };

            // Only the first DetectComplete counts. The flag is checked and set inside the
            // dispatcher call, so later detect passes cannot change State or Page.
            _engine.DetectComplete += (s, e) =>
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    if (_initialDetectDone) return;
                    _initialDetectDone = true;

                    // A negative status leaves State and Page as they were.
                    if (e.Status >= 0)
                    {
                        // Try to find MSI via UpgradeCode
                        if (!IsInstalled)
                        {
                            // Also finds an MSI that is installed without this bundle's
                            // registration. The product code is cached so StartUninstall can use
                            // it straight away.
                            _msiProductCode = FindMsiProductCodeByUpgradeCode();
                            if (_msiProductCode != null)
                                State = InstallState.Installed;
                        }

                        // Installed products open on the Repair page. Otherwise State becomes
                        // NotInstalled, which InstallCommand needs before it can run.
                        if (IsInstalled)
                            Page = InstallerPage.Repair;
                        else
                            State = InstallState.NotInstalled;
                    }
                });
            };

            // A successful plan is applied straight away from the engine callback, with the main
            // window handle. A failed plan goes to Finish with the status as eight hex digits, so
            // -1 shows as "Error 0xFFFFFFFF".
            _engine.PlanComplete += (s, e) =>
            {
                if (e.Status >= 0)
                    _engine.Engine.Apply(BootstrapperApp.MainWindowHandle);
                else
                    BootstrapperApp.Dispatcher.Invoke(() =>
                    {
                        InstallSuccess = false;
                        ErrorMessage = string.Format("Error 0x{0:X8}", e.Status);
                        Progress = 100;
                        Page = InstallerPage.Finish;
                    });
            };

            _engine.ExecuteProgress += (s, e) =>
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    // Engine percentages are scaled to 30% of the bar, so an overall 50 shows as
                    // 15. MSI messages fill the rest later.
                    double scaled = e.OverallPercentage * 0.3;
                    double packageScaled = e.ProgressPercentage * 0.3;
                    // Never let progress go backwards
                    if (scaled > Progress) Progress = scaled;
                    if (packageScaled > PackageProgress) PackageProgress = packageScaled;
                    StatusText = Strings.Get("progress.installing");
                });
            };

            _engine.ExecuteMsiMessage += (s, e) =>
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(e.Message))
                        StatusText = e.Message;
                    _msiMessageCount++;
                    double p = Progress;
                    // Each MSI message covers 2.5% of the gap left to 95. From 30 the bar goes to
                    // 31.625, then 33.22, and so on; it approaches 95 without reaching it, and
                    // completion sets 100.
                    if (p < 95) Progress = p + (95 - p) * 0.025;
                    double pk = PackageProgress;
                    if (pk < 95) PackageProgress = pk + (95 - pk) * 0.025;
                });
                // Every MSI message is answered Ok without asking the user.
                e.Result = Result.Ok;
            };

            _engine.ApplyComplete += (s, e) =>
            {
                // The handler is async, so Invoke returns at its first await, and the engine
                // callback ends while OCR files may still be downloading. The finally block later
                // runs on the dispatcher and moves the screen to Finish.
                BootstrapperApp.Dispatcher.Invoke(async () =>
                {
                    try
                    {
                        // Post-steps run only on success: OCR downloads after Install or Update,
                        // and user-data removal after an engine-driven uninstall with the box
                        // ticked.
                        if (e.Status >= 0 && CurrentAction == InstallerAction.Install)
                        {
                            await DownloadSelectedOcrLanguagesAsync();
                        }
                        else if (e.Status >= 0 && CurrentAction == InstallerAction.Uninstall && RemoveUserData)
                        {
                            CleanUserData();
                        }
                    }
                    catch { }
                    finally
                    {
                        InstallSuccess = e.Status >= 0;
                        ErrorMessage = e.Status < 0 ? string.Format("Error 0x{0:X8}", e.Status) : string.Empty;
                        // Any restart request from apply sets NeedsRestart, and Finish then does
                        // not launch the app.
                        NeedsRestart = e.Restart != ApplyRestart.None;
                        Progress = 100;
                        Page = InstallerPage.Finish;
                    }
                });
            };

            // Keeps the most recent engine error message for the Finish page and answers Ok
            // without prompting.
            _engine.Error += (s, e) =>
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    ErrorMessage = e.ErrorMessage;
                });
                e.Result = Result.Ok;
            };
        }

        /// <summary>
        /// Set once by the first DetectComplete. The DetectRelatedBundle handler reads it outside
        /// the dispatcher.
        /// </summary>
        private bool _initialDetectDone;

        /// <summary>
        /// Closes the tray app first so its files are not locked. It stops on the current page with
        /// a message if another Windows Installer session is running. Otherwise it resets the
        /// progress state, hands the options to the engine as string variables and starts planning.
        /// PlanComplete carries on from there.
        /// </summary>
        private void StartInstall()
        {
            TryKillApp();

            if (IsMsiExecBusy())
            {
                ErrorMessage = "Another installation is already in progress. Please wait for it to finish, then try again.";
                return;
            }

            CurrentAction = InstallerAction.Install;
            Page = InstallerPage.Progress;
            Progress = 0;
            PackageProgress = 0;
            _msiMessageCount = 0;
            StatusText = Strings.Get("progress.preparing");
            // The options reach the packages only through these engine variables. The check boxes
            // become "1" or "0".
            _engine.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
            _engine.Engine.StringVariables["INSTALL_DESKTOP"] = DesktopShortcut ? "1" : "0";
            _engine.Engine.StringVariables["INSTALL_AUTOSTART"] = AutoStart ? "1" : "0";
            var installMsiUrl = MsiDownloadUrl;
            if (!string.IsNullOrEmpty(installMsiUrl))
            {
                try
                {
                    // Points the package with this id at the URL from the release endpoint. If
                    // that fails, the error is ignored and planning goes ahead without the
                    // override.
                    _engine.Engine.SetDownloadSource("RalsaroNotesTrayMsi", null, installMsiUrl, null, null);
                }
                catch { }
            }
            // Plan returns at once. PlanComplete then calls Apply or reports the failure.
            _engine.Engine.Plan(LaunchAction.Install);
        }

        /// <summary>
        /// Repeats StartInstall step for step, with the same Install launch action. Only
        /// UpdateCommand's CanExecute, which needs a newer release, tells the two apart.
        /// </summary>
        private void StartUpdate()
        {
            TryKillApp();

            if (IsMsiExecBusy())
            {
                ErrorMessage = "Another installation is already in progress. Please wait for it to finish, then try again.";
                return;
            }

            CurrentAction = InstallerAction.Install;
            Page = InstallerPage.Progress;
            Progress = 0;
            PackageProgress = 0;
            _msiMessageCount = 0;
            StatusText = Strings.Get("progress.preparing");
            _engine.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
            _engine.Engine.StringVariables["INSTALL_DESKTOP"] = DesktopShortcut ? "1" : "0";
            _engine.Engine.StringVariables["INSTALL_AUTOSTART"] = AutoStart ? "1" : "0";
            var updateMsiUrl = MsiDownloadUrl;
            if (!string.IsNullOrEmpty(updateMsiUrl))
            {
                try
                {
                    _engine.Engine.SetDownloadSource("RalsaroNotesTrayMsi", null, updateMsiUrl, null, null);
                }
                catch { }
            }
            _engine.Engine.Plan(LaunchAction.Install);
        }

        /// <summary>
        /// The page changes before the tray app is closed, because TryKillApp waits several
        /// seconds. Plan is called back on the dispatcher once the processes are gone.
        /// </summary>
        private void StartRepair()
        {
            CurrentAction = InstallerAction.Repair;
            Page = InstallerPage.Progress;
            Progress = 0;
            PackageProgress = 0;
            _msiMessageCount = 0;
            StatusText = Strings.Get("progress.closing_app");

            // Kill the app in a background thread so the UI stays responsive
            System.Threading.Tasks.Task.Run(() =>
            {
                TryKillApp();

                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    StatusText = Strings.Get("progress.repairing");
                    _engine.Engine.Plan(LaunchAction.Repair);
                });
            });
        }

        /// <summary>
        /// The same GUID appears in the registry paths used by FindRegisteredBundleUninstall and
        /// IsRegisteredBundleInstalled.
        /// </summary>
        private const string BundleUpgradeCode = "B1C3E5A7-2D4F-6E8A-0B2D-4F6A8C0E2D4F";
        /// <summary>
        /// Braced upgrade code passed to MsiEnumRelatedProducts to find the installed MSI whatever
        /// its product code is.
        /// </summary>
        private const string MsiUpgradeCode = "{E8F2C4D6-9A7B-4E3F-8C1D-5A9B2E4F7C3A}";
        /// <summary>
        /// Filled by DetectComplete only when bundle detection did not already mark the product as
        /// installed. StartUninstall searches again when it is null.
        /// </summary>
        private string _msiProductCode;

        /// <summary>
        /// Windows Installer API. It returns 0 and writes a braced product code into the buffer
        /// when a related product exists at the given index.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, [Out] char[] lpProductBuf);

        /// <summary>
        /// Asks only for index 0, the first related product. A nonzero result, such as no product
        /// found, or a failed call returns null.
        /// </summary>
        private static string FindMsiProductCodeByUpgradeCode()
        {
            try
            {
                var buf = new char[39]; // GUID is 38 chars + null
                if (MsiEnumRelatedProducts(MsiUpgradeCode, 0, 0, buf) == 0)
                    return new string(buf).TrimEnd('\0');
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The page switches at once, and the blocking work then runs on the thread pool. The order
        /// is: msiexec /x with a product code from the cache, the upgrade-code lookup or a registry
        /// uninstall string; then a registered command that mentions msiexec; and last the engine's
        /// own uninstall plan.
        /// </summary>
        private void StartUninstall()
        {
            // Uninstall in background thread so UI stays responsive
            CurrentAction = InstallerAction.Uninstall;
            Page = InstallerPage.Progress;
            Progress = 0;
            PackageProgress = 0;
            _msiMessageCount = 0;
            StatusText = Strings.Get("progress.closing_app");

            System.Threading.Tasks.Task.Run(() =>
            {
                // Kill the running tray app so files aren't locked by MSI
                TryKillApp();

                // Checked after the app is closed, on the worker thread. When busy, the flow ends
                // on the Finish page as a failure instead of staying put as install does.
                if (IsMsiExecBusy())
                {
                    BootstrapperApp.Dispatcher.Invoke(() =>
                    {
                        InstallSuccess = false;
                        ErrorMessage = "Another installation is already in progress. Please wait for it to finish, then try again.";
                        Progress = 100;
                        Page = InstallerPage.Finish;
                    });
                    return;
                }

                // Prefer MSI uninstall — it properly removes program files, shortcuts, and registry
                var productCode = _msiProductCode
                    ?? FindMsiProductCodeByUpgradeCode()
                    ?? FindInstalledMsiProductCode();

                if (!string.IsNullOrEmpty(productCode))
                {
                    RunMsiExecUninstall(productCode);
                    return;
                }

                // Check for registered bundle/MSI uninstall command
                var uninstallCmd = FindRegisteredBundleUninstall()
                    ?? FindInstalledProductByName();
                // Only commands that mention msiexec are run directly. Any other command, or none,
                // falls through to the engine's uninstall plan.
                if (!string.IsNullOrEmpty(uninstallCmd) &&
                   uninstallCmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    RunRegisteredBundleUninstall(uninstallCmd);
                    return;
                }

                // Fallback: bundle-managed MSI uninstall (WiX bundle removal)
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    StatusText = Strings.Get("progress.uninstalling");
                    _engine.Engine.Plan(LaunchAction.Uninstall);
                });
            });
        }

        // ---- Registry-based detection/uninstall ----

        private static string FindRegisteredBundleUninstall()
        {
            // Try to find our bundle's own registration under the exact UpgradeCode
            foreach (var basePath in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B1C3E5A7-2D4F-6E8A-0B2D-4F6A8C0E2D4F}",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{B1C3E5A7-2D4F-6E8A-0B2D-4F6A8C0E2D4F}" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(basePath))
                    {
                        if (key == null) continue;
                        var val = key.GetValue("UninstallString") as string;
                        if (!string.IsNullOrEmpty(val)) return val;
                        val = key.GetValue("QuietUninstallString") as string;
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Scans every uninstall entry whose DisplayName starts with the product name, ignoring
        /// case. The first match in registry order with a non-empty command wins. Here
        /// QuietUninstallString comes before UninstallString.
        /// </summary>
        private static string FindInstalledProductByName()
        {
            foreach (var basePath in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(basePath))
                    {
                        if (key == null) continue;
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    var displayName = subKey?.GetValue("DisplayName") as string ?? "";
                                    if (!displayName.StartsWith("Ralsaro Notes Tray",
                                        StringComparison.OrdinalIgnoreCase)) continue;
                                    var uninstallStr = subKey?.GetValue("QuietUninstallString") as string
                                        ?? subKey?.GetValue("UninstallString") as string;
                                    if (!string.IsNullOrEmpty(uninstallStr)) return uninstallStr;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        // Find the registered MSI product code from its uninstall string
        private static string FindInstalledMsiProductCode()
        {
            foreach (var basePath in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(basePath))
                    {
                        if (key == null) continue;
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    var displayName = subKey?.GetValue("DisplayName") as string ?? "";
                                    if (!displayName.StartsWith("Ralsaro Notes Tray",
                                        StringComparison.OrdinalIgnoreCase)) continue;
                                    var uninstallStr = subKey?.GetValue("UninstallString") as string;
                                    if (string.IsNullOrEmpty(uninstallStr)) continue;
                                    var m = System.Text.RegularExpressions.Regex.Match(
                                        uninstallStr,
                                        @"(?i)msiexec\.exe\s+/I(\{[0-9A-Fa-f\-]+\})");
                                    if (m.Success) return m.Groups[1].Value;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Runs on the worker thread and blocks until msiexec exits. The log name is stamped to the
        /// second, and a failed run points the user at it.
        /// </summary>
        private void RunMsiExecUninstall(string productCode)
        {
            try
            {
                BootstrapperApp.Dispatcher.Invoke(() => StatusText = Strings.Get("progress.uninstalling"));

                var logFile = Path.Combine(Path.GetTempPath(),
                    "RalsaroNotesTray-uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

                // Use full path to msiexec.exe so it works even with minimal PATH
                var msiexecPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

                var args = $"/x {productCode} /quiet /norestart /log \"{logFile}\"";
                var psi = new ProcessStartInfo(msiexecPath, args)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };

                BootstrapperApp.Dispatcher.Invoke(() => Progress = 30);

                using (var proc = Process.Start(psi))
                {
                    proc?.WaitForExit();
                    // A missing process handle gives -1, which counts as failure.
                    var exitCode = proc?.ExitCode ?? -1;
                    // 3010: removed, and a reboot finishes it.
                    bool ok = exitCode == 0 || exitCode == 3010;

                    // If MSI leaves files behind, clean them up now
                    if (ok)
                        CleanResidualFiles();

                    if (ok && RemoveUserData)
                        CleanUserData();

                    BootstrapperApp.Dispatcher.Invoke(() =>
                    {
                        InstallSuccess = ok;
                        ErrorMessage = ok ? string.Empty : BuildUninstallErrorMessage(exitCode, logFile);
                        Progress = 100;
                        Page = InstallerPage.Finish;
                    });
                }
            }
            catch (Exception ex)
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    InstallSuccess = false;
                    ErrorMessage = ex.Message;
                    Progress = 100;
                    Page = InstallerPage.Finish;
                });
            }
        }

        /// <summary>
        /// Splits the registered command into program and arguments. "\"C:\\x\\setup.exe\"
        /// /uninstall" gives exe C:\x\setup.exe and args "/uninstall". An unquoted command without
        /// a space gets "/uninstall" as its args. A leading quote with no closing quote makes
        /// Substring throw, which the catch reports on Finish.
        /// </summary>
        private void RunRegisteredBundleUninstall(string uninstallCmd)
        {
            try
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                    StatusText = Strings.Get("progress.uninstalling"));

                // Split exe and args
                string exe, args;
                if (uninstallCmd.StartsWith("\""))
                {
                    var endQuote = uninstallCmd.IndexOf('"', 1);
                    exe = uninstallCmd.Substring(1, endQuote - 1);
                    args = uninstallCmd.Substring(endQuote + 1).Trim();
                }
                else
                {
                    var spaceIdx = uninstallCmd.IndexOf(' ');
                    exe = spaceIdx > 0 ? uninstallCmd.Substring(0, spaceIdx) : uninstallCmd;
                    args = spaceIdx > 0 ? uninstallCmd.Substring(spaceIdx + 1).Trim() : "/uninstall";
                }

                // If QuietUninstallString uses /I (install flag), convert to /X (uninstall flag)
                bool isMsiexec = exe.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith("msiexec", StringComparison.OrdinalIgnoreCase);
                if (isMsiexec)
                {
                    // Replace /I with /X only, preserve existing /quiet and /norestart
                    args = System.Text.RegularExpressions.Regex.Replace(args, @"(?i)^/I", "/X");
                    if (!System.Text.RegularExpressions.Regex.IsMatch(args, @"(?i)(^|\s)/X\b"))
                        args = "/X " + args;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(args, @"(?i)(^|\s)/quiet\b"))
                        args += " /quiet";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(args, @"(?i)(^|\s)/norestart\b"))
                        args += " /norestart";

                    // Use full path to msiexec.exe
                    exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

                    // Add MSI logging
                    var logFile = Path.Combine(Path.GetTempPath(),
                        "RalsaroNotesTray-uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                    args += " /log \"" + logFile + "\"";

                    var psiMsi = new ProcessStartInfo(exe, args) { UseShellExecute = true };
                    BootstrapperApp.Dispatcher.Invoke(() => Progress = 30);
                    using (var procMsi = Process.Start(psiMsi))
                    {
                        procMsi?.WaitForExit();
                        var exitCodeMsi = procMsi?.ExitCode;
                        // Here only exit code 0 counts as success, and a null code from a missing
                        // process does not equal 0.
                        bool okMsi = exitCodeMsi == 0;
                        if (okMsi && RemoveUserData)
                            CleanUserData();

                        BootstrapperApp.Dispatcher.Invoke(() =>
                        {
                            InstallSuccess = okMsi;
                            ErrorMessage = okMsi ? string.Empty : BuildUninstallErrorMessage(exitCodeMsi, logFile);
                            Progress = 100;
                            Page = InstallerPage.Finish;
                        });
                    }
                    return;
                }

                // For non-msiexec commands, make uninstall visible enough for Windows/registry bookkeeping.
                args = MakeVisibleUninstallArgs(args, out var logPath);
                // If the registered program is gone, the engine's uninstall plan takes over and
                // ApplyComplete reports the result.
                if (!File.Exists(exe))
                {
                    BootstrapperApp.Dispatcher.Invoke(() =>
                        _engine.Engine.Plan(LaunchAction.Uninstall));
                    return;
                }

                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };

                BootstrapperApp.Dispatcher.Invoke(() => Progress = 30);

                using (var proc = Process.Start(psi))
                {
                    proc?.WaitForExit();
                    // Exit code 0 is not enough; the bundle must also have left the uninstall
                    // registry.
                    var ok = proc?.ExitCode == 0 && !IsRegisteredBundleInstalled();

                    if (ok && RemoveUserData)
                        CleanUserData();

                    BootstrapperApp.Dispatcher.Invoke(() =>
                    {
                        InstallSuccess = ok;
                        ErrorMessage = ok ? string.Empty : BuildUninstallErrorMessage(proc?.ExitCode, logPath);
                        Progress = 100;
                        Page = InstallerPage.Finish;
                    });
                }
            }
            catch (Exception ex)
            {
                BootstrapperApp.Dispatcher.Invoke(() =>
                {
                    InstallSuccess = false;
                    ErrorMessage = ex.Message;
                    Progress = 100;
                    Page = InstallerPage.Finish;
                });
            }
        }

        /// <summary>
        /// Example: "/quiet /uninstall" loses "/quiet" and becomes "/uninstall". "/norestart" is
        /// added, then " /log" with the new temp path. The out path is always set to that temp
        /// name, even when the args already held their own /log.
        /// </summary>
        private static string MakeVisibleUninstallArgs(string args, out string logPath)
        {
            var visibleArgs = System.Text.RegularExpressions.Regex.Replace(
                args ?? string.Empty,
                @"(?i)(^|\s)/(quiet|q|passive)\b",
                " ").Trim();

            if (!System.Text.RegularExpressions.Regex.IsMatch(visibleArgs, @"(?i)(^|\s)/(uninstall|x)\b"))
                visibleArgs = (visibleArgs + " /uninstall").Trim();

            if (!System.Text.RegularExpressions.Regex.IsMatch(visibleArgs, @"(?i)(^|\s)/(norestart|forcerestart|promptrestart)\b"))
                visibleArgs += " /norestart";

            logPath = Path.Combine(Path.GetTempPath(),
                "RalsaroNotesTray-uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            if (!System.Text.RegularExpressions.Regex.IsMatch(visibleArgs, @"(?i)(^|\s)/log\b"))
                visibleArgs += " /log \"" + logPath + "\"";

            return visibleArgs;
        }

        /// <summary>
        /// True if the bundle's GUID key exists in either registry view, or if a name-matching
        /// uninstall entry still has a command.
        /// </summary>
        private static bool IsRegisteredBundleInstalled()
        {
            foreach (var basePath in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B1C3E5A7-2D4F-6E8A-0B2D-4F6A8C0E2D4F}",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{B1C3E5A7-2D4F-6E8A-0B2D-4F6A8C0E2D4F}" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(basePath))
                    {
                        if (key != null) return true;
                    }
                }
                catch { }
            }

            return FindInstalledProductByName() != null;
        }

        /// <summary>
        /// Builds the failure text: the exit code, or "unknown" when it is null, then the log path
        /// and the last log line containing "error" or "failed" if the log exists. A log that
        /// cannot be read leaves just the code and path.
        /// </summary>
        private static string BuildUninstallErrorMessage(int? exitCode, string logPath)
        {
            var msg = "Uninstaller exited with code " + (exitCode?.ToString() ?? "unknown") + ".";
            if (File.Exists(logPath))
            {
                msg += Environment.NewLine + "Log: " + logPath;
                try
                {
                    var lines = File.ReadAllLines(logPath);
                    for (int i = lines.Length - 1; i >= 0; i--)
                    {
                        if (lines[i].IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            lines[i].IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            msg += Environment.NewLine + lines[i].Trim();
                            break;
                        }
                    }
                }
                catch { }
            }
            return msg;
        }

        /// <summary>
        /// Runs after a successful msiexec uninstall. The folder paths are fixed literals and do
        /// not depend on InstallFolder. Every delete is tried on its own, so one failure does not
        /// stop the rest.
        /// </summary>
        private static void CleanResidualFiles()
        {
            // Remove leftover program files if MSI uninstaller couldn't clean them
            TryDeleteDir(@"C:\Program Files\Ralsaro Notes Tray");
            TryDeleteDir(@"C:\Program Files (x86)\Ralsaro Notes Tray");

            // Clean shortcuts
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Ralsaro Notes Tray.lnk"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ralsaro Notes Tray.lnk"));
            // Startup folder shortcut
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Ralsaro Notes Tray.lnk"));

            // Clean Start Menu folder
            TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Ralsaro Notes Tray"));
            TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ralsaro Notes Tray"));

            // Remove app registry settings under HKCU so the app is gone
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\RalsaroApps", false); } catch { }

            // Remove Add/Remove Programs entries for the product
            foreach (var keyPath in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    // Opened writable so matching subkeys can be deleted. GetSubKeyNames returns a
                    // copied array, so deleting during the loop does not disturb it.
                    using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                    {
                        if (key == null) continue;
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    var name = subKey?.GetValue("DisplayName") as string ?? "";
                                    if (name.StartsWith("Ralsaro Notes Tray", StringComparison.OrdinalIgnoreCase))
                                        key.DeleteSubKeyTree(subKeyName, false);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the local folder, which holds the downloaded OCR data, and the roaming one. Both
        /// sit in one try, so an exception on the first skips the second.
        /// </summary>
        private static void CleanUserData()
        {
            try
            {
                var dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ralsaro-notes-tray");
                if (Directory.Exists(dataDir))
                    Directory.Delete(dataDir, true);

                var configDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ralsaro-notes-tray");
                if (Directory.Exists(configDir))
                    Directory.Delete(configDir, true);
            }
            catch { }
        }

        private static void TryDeleteDir(string path)
        {
            // Recursive delete. Missing folders and errors are ignored.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        private static void TryDeleteFile(string path)
        {
            // Missing files and errors are ignored.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Kill the tray app and its child processes, then wait
        /// so that file locks are released.
        /// </summary>
        private static void TryKillApp()
        {
            // Decides the final wait: 2 s after a confirmed kill, 0.5 s otherwise. With the 3 s
            // per-process wait and the 5 s taskkill wait, this call blocks the calling thread for
            // several seconds.
            bool killedTrayApp = false;

            // Kill tray app by name
            foreach (var p in Process.GetProcessesByName("ralsaro-notes-tray"))
            {
                try { p.Kill(); p.WaitForExit(3000); killedTrayApp = true; } catch { }
            }

            // Kill the process tree by image name
            try
            {
                // The second pass kills processes by image name along with their child trees.
                // Output is redirected, so no console window appears.
                var psi = new ProcessStartInfo("taskkill.exe", "/F /IM ralsaro-notes-tray.exe /T")
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var proc = Process.Start(psi))
                    proc?.WaitForExit(5000);
            }
            catch { }

            // Wait for the process to actually release file locks
            // A process that is "killed" can take 500-2000ms to fully exit
            System.Threading.Thread.Sleep(killedTrayApp ? 2000 : 500);
        }

        /// <summary>
        /// Windows Installer holds this global mutex while an installation runs, so opening it
        /// means another install is busy. "Not found" returns false, and so does any other failure,
        /// such as being denied access to it.
        /// </summary>
        private static bool IsMsiExecBusy()
        {
            try
            {
                using (var mutex = System.Threading.Mutex.OpenExisting(@"Global\_MSIExecute"))
                {
                    mutex.Close();
                    return true;
                }
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch { return false; }
        }

        private void CancelInstall()
        {
            // Quits with 0, or with 1603 when the Finish page shows a failure.
            _engine.Engine.Quit(ExitCode);
        }

        private void Finish()
        {
            // Launches the app from InstallFolder only after a successful Install or Update that
            // needs no restart, and only if the executable is there.
            if (CurrentAction == InstallerAction.Install && LaunchAfterInstall && InstallSuccess && !NeedsRestart)
            {
                var exePath = Path.Combine(InstallFolder, "ralsaro-notes-tray.exe");
                if (File.Exists(exePath))
                    Process.Start(exePath);
            }
            _engine.Engine.Quit(ExitCode);
        }

        private void RebootNow()
        {
            try
            {
                // Restarts at once (/t 0) and forces running apps to close (/f). The installer
                // then quits with 0 whether or not the command started.
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0 /f")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch { }
            _engine.Engine.Quit(0);
        }

        private void BrowseFolder()
        {
            // A WinForms folder picker that opens at the current folder. Cancelling it leaves
            // InstallFolder unchanged.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Strings.Get("options.browse_desc"),
                SelectedPath = InstallFolder,
                ShowNewFolderButton = true,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                InstallFolder = dialog.SelectedPath;
        }

        /// <summary>
        /// Reset by each Start* method and incremented once per MSI message.
        /// </summary>
        private int _msiMessageCount;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name. The State setter passes IsInstalled's name
        /// explicitly because that property has no setter.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
