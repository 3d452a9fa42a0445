/*
 * Runs a WPF setup wizard that gathers the install folder, service account and shortcut choices,
 * then hands them to an install or uninstall engine on a background thread. The constructor fixes
 * the target folder and subscribes to the log, and ApplyBranding and ApplyTexts fill the controls
 * once. OnNext checks the current page and Move steps through the page list, which Pages rebuilds
 * on each move; the Ready page starts RunAsync. Engine progress and log lines reach the controls
 * through the dispatcher, and RunAsync then shows the finish page or, in silent runs, closes the
 * window. The _running flag blocks closing while the engine works, and OnClosing drops the log
 * subscription.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Fenrerel.Hive.Installer.Windows.Wizard;

/// <summary>The wizard a setup runs when it is started without switches. Silent runs use the same engine.</summary>
internal sealed partial class WizardWindow : Window
{
    /// <summary>
    /// Enum order is not the navigation order: Pages decides that, and Progress and Finish are
    /// never in its list but are reached only through direct Show calls.
    /// </summary>
    private enum Page { Welcome, License, Folder, Account, Options, Ready, Progress, Finish }

    private readonly ProductDefinition _product;
    private readonly SetupOptions _options;
    private readonly Payload _payload;
    private readonly SetupLog _log;
    private readonly ExistingInstall _existing;
    private readonly string? _uninstallDir;

    private Page _page;
    /// <summary>
    /// True only while RunAsync awaits the engine; OnClosing refuses every close while it is set.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set only when the credential check was inconclusive and the user chose to go on; RunAsync
    /// passes it to the install engine as CredentialsAlreadyConfirmed.
    /// </summary>
    private bool _accountConfirmed;
    /// <summary>
    /// Starts from the constructor's fallback chain and is replaced when Next is pressed on the
    /// Folder page.
    /// </summary>
    private string _installDir;

    /// <summary>
    /// Stays Cancelled when the window closes before a run; RunAsync replaces it with the engine's
    /// result.
    /// </summary>
    public InstallerExitCode Result { get; private set; } = InstallerExitCode.Cancelled;

    public string InstallDir => _installDir;

    /// <summary>
    /// Uninstall mode depends only on whether an uninstall folder was passed to the constructor.
    /// </summary>
    private bool IsUninstall => _uninstallDir is not null;

    /// <summary>True when the package being run is the same version as the installation.</summary>
    private bool IsRepair => !IsUninstall && InstallPlan.Compare(_existing.IsUpgrade ? _existing.Version : null, _payload.Version) == VersionChange.Same;

    public WizardWindow(ProductDefinition product, SetupOptions options, Payload payload, SetupLog log, ExistingInstall existing, string? uninstallDir = null)
    {
        InitializeComponent();
        _product = product;
        _options = options;
        _payload = payload;
        _log = log;
        _existing = existing;
        _uninstallDir = uninstallDir;

        // Precedence is uninstall folder, then the folder option, then the existing installation,
        // then the product default under Program Files; with no option and an existing install in
        // D:\Apps\Hive, D:\Apps\Hive wins over the default.
        _installDir = uninstallDir
                      ?? options.InstallDir
                      ?? existing.Dir
                      ?? InstallPlan.DefaultInstallDir(product, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        _log.Line += AppendLog;

        // ApplyTexts reads _installDir and the branding settings, so both calls must come after
        // the fields are assigned.
        ApplyBranding();
        ApplyTexts();
    }

    private void ApplyBranding()
    {
        var branding = _product.Branding;
        Title = IsUninstall ? $"{_product.ProductName} Uninstall" : $"{_product.ProductName} Setup";
        HeaderTitle.Text = _product.ProductName;
        FooterNote.Text = _product.Publisher;

        if (TryLoadImage(branding.Logo) is { } logo)
            HeaderLogo.Source = logo;
        else
            HeaderLogo.Visibility = Visibility.Collapsed;

        // Without a side image the image columns on the welcome and finish pages get zero width,
        // so the text uses the whole page.
        if (TryLoadImage(branding.SideImage) is { } side)
        {
            WelcomeImage.Source = side;
            FinishImage.Source = side;
        }
        else
        {
            WelcomeImageColumn.Width = new GridLength(0);
            FinishImageColumn.Width = new GridLength(0);
        }

        try
        {
            // Only FormatException is caught, so a colour string that does not parse leaves the
            // XAML default brushes in place.
            var accent = new WpfSolidColorBrush((Color)WpfColorConverter.ConvertFromString(branding.AccentColor)!);
            NextButton.Background = accent;
            NextButton.BorderBrush = accent;
            ProgressBar.Foreground = accent;
        }
        catch (FormatException)
        {
            // A bad colour string in the definition only costs the default colour, not the setup.
            _log.Warn($"Accent colour '{branding.AccentColor}' is not a colour; the default is used.");
        }
    }

    private BitmapImage? TryLoadImage(Uri? uri)
    {
        if (uri is null)
            return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // OnLoad makes the bitmap read the whole image during EndInit, so a load failure shows
            // up inside this try block rather than later.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException)
        {
            _log.Warn($"Image {uri} could not be loaded: {e.Message}");
            return null;
        }
    }

    private void ApplyTexts()
    {
        var upgrade = _existing.IsUpgrade;
        var repair = IsRepair;
        // Checked in the order uninstall, repair, update, fresh install; the Replace collapses the
        // double space left when the existing version prints empty, so "Update  to 2.0" becomes
        // "Update to 2.0".
        HeaderSubtitle.Text = IsUninstall ? $"Removing {_product.ProductName}"
                              : repair ? $"Repair version {_payload.Version}"
                              : upgrade ? $"Update {_existing.Version} to {_payload.Version}".Replace("  ", " ", StringComparison.Ordinal)
                              : $"Version {_payload.Version}";

        WelcomeTitle.Text = repair ? $"Repair {_product.ProductName}" : upgrade ? $"Update {_product.ProductName}" : $"Install {_product.ProductName}";
        // Repair is tested before upgrade, so a same-version rerun over an existing installation
        // gets the repair wording.
        WelcomeText.Text = repair
            ? $"{_product.ProductName} {_payload.Version} is already installed in {_installDir}. " +
              "Setup installs the program files again; settings and the service account are kept."
            : upgrade
            ? $"Setup updates {_product.ProductName} in {_installDir} to version {_payload.Version}." +
              (_product.Service is null ? "" : " The service keeps its settings and its run-as account; it is stopped during the update and started again afterwards.")
            : $"Setup installs {_product.ProductName} {_payload.Version}" +
              (_product.Service is null ? "." : $" and registers the {_product.Service.Name} Windows service.");
        WelcomeDescription.Text = _product.Branding.Description;

        LicenseText.Text = _product.Branding.LicenseText;

        FolderBox.Text = _installDir;
        // On an update the folder cannot be edited or browsed, so the update stays in the existing
        // installation folder.
        FolderBox.IsReadOnly = upgrade;
        BrowseButton.IsEnabled = !upgrade;
        FolderHint.Text = upgrade
            ? $"{_product.ProductName} is already installed here; the update goes into the same folder."
            : $"{_product.ProductName} will be installed into this folder.";

        AccountHint.Text = _product.Service?.AccountHint ?? "";
        AccountBox.Text = _options.ServiceAccount ?? "";

        // Pre-checked when the option asks for a desktop icon or the existing installation already
        // has one.
        DesktopBox.IsChecked = _options.DesktopIcon || _existing.DesktopShortcut;

        LaunchBox.Content = _product.LaunchLabel;
    }

    /// <summary>Starts the run straight away; used by unattended modes.</summary>
    public void StartUnattended()
    {
        // Skips every page; RunAsync still reads DesktopBox, which ApplyTexts has already set from
        // the options and the existing install.
        Show(Page.Progress);
        _ = RunAsync();
    }

    /// <summary>
    /// Rebuilt on every move, so the list always reflects the current license text, service
    /// settings and shortcuts; the Account page is offered only when the service asks for it and no
    /// service exists yet.
    /// </summary>
    private List<Page> Pages()
    {
        var pages = new List<Page> { Page.Welcome };
        if (!string.IsNullOrWhiteSpace(_product.Branding.LicenseText))
            pages.Add(Page.License);
        pages.Add(Page.Folder);

        var service = _product.Service;
        if (service is { AskForAccount: true } && !_existing.ServiceExists)
            pages.Add(Page.Account);

        if (_product.Shortcuts.Any(s => s.OfferDesktop))
            pages.Add(Page.Options);

        pages.Add(Page.Ready);
        return pages;
    }

    private void Show(Page page)
    {
        static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        _page = page;
        WelcomePage.Visibility = Vis(page == Page.Welcome);
        LicensePage.Visibility = Vis(page == Page.License);
        FolderPage.Visibility = Vis(page == Page.Folder);
        AccountPage.Visibility = Vis(page == Page.Account);
        OptionsPage.Visibility = Vis(page == Page.Options);
        ReadyPage.Visibility = Vis(page == Page.Ready);
        ProgressPage.Visibility = Vis(page == Page.Progress);
        FinishPage.Visibility = Vis(page == Page.Finish);

        // Hidden rather than Collapsed keeps the buttons' layout space, so the remaining buttons
        // do not shift between pages.
        BackButton.Visibility = page is Page.Welcome or Page.Progress or Page.Finish ? Visibility.Hidden : Visibility.Visible;
        NextButton.Content = page switch
        {
            Page.Ready => IsRepair ? "Repair" : _existing.IsUpgrade ? "Update" : "Install",
            Page.Finish => "Finish",
            _ => "Next",
        };
        NextButton.Visibility = page == Page.Progress ? Visibility.Hidden : Visibility.Visible;
        // On the License page Next stays disabled until the box is ticked; OnLicenseChoice keeps
        // it in step afterwards.
        NextButton.IsEnabled = page != Page.License || AcceptLicense.IsChecked == true;
        CancelButton.Visibility = page is Page.Progress or Page.Finish ? Visibility.Hidden : Visibility.Visible;

        // Rebuilt each time Ready is shown, so changes made after going Back appear in the
        // summary.
        if (page == Page.Ready)
            ReadySummary.Text = Summary();
    }

    private void Move(int step)
    {
        var pages = Pages();
        var index = pages.IndexOf(_page);
        // The clamp keeps the index in range: Back on Welcome (index 0) computes -1 and stays on
        // Welcome, and Next on the last page stays there.
        Show(pages[Math.Clamp(index + step, 0, pages.Count - 1)]);
    }

    // ---- handlers ----

    private void OnBack(object sender, RoutedEventArgs e) => Move(-1);

    private void OnNext(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case Page.Folder:
                // Trailing backslashes are removed first, so "C:\" becomes "C:" (length 2) and is
                // rejected, while "C:\a" (length 4) can pass.
                var folder = FolderBox.Text.Trim().TrimEnd('\\');
                if (folder.Length < 4 || !Path.IsPathFullyQualified(folder))
                {
                    MessageBox.Show(this, $"Enter a full folder path, for example C:\\Program Files\\{_product.InstallFolder}.", "Install folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _installDir = folder;
                break;
            // When CheckAccount succeeds no case matches, and the switch falls through to Move(+1)
            // below.
            case Page.Account when !CheckAccount():
                return;
            // Ready does not advance through the list; it switches to Progress and starts the run
            // without awaiting it.
            case Page.Ready:
                Show(Page.Progress);
                _ = RunAsync();
                return;
            case Page.Finish:
                // Launching is offered only after a successful install whose finish page showed
                // the launch box, which ShowFinish shows only when a launch command is configured.
                if (!IsUninstall && Result == InstallerExitCode.Success && LaunchBox.Visibility == Visibility.Visible)
                {
                    if (LaunchBox.IsChecked == true)
                        new InstallEngine(_product, _payload, _log, true).LaunchAfterInstall(_installDir);
                }
                Close();
                return;
        }
        Move(+1);
    }

    private void OnLicenseChoice(object sender, RoutedEventArgs e)
    {
        // The null test covers the handler running before the named controls are connected, and
        // the page test stops it enabling Next elsewhere.
        if (NextButton is not null && _page == Page.License)
            NextButton.IsEnabled = AcceptLicense.IsChecked == true;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Install folder" };
        var start = FolderBox.Text.Trim();
        // Walks up to the nearest existing folder: for "D:\Apps\New\Hive" with only D:\Apps
        // present, the dialog opens at D:\Apps; a root such as "C:\" (length 3) ends the loop.
        while (start.Length > 3 && !Directory.Exists(start))
            start = Path.GetDirectoryName(start) ?? "";
        if (Directory.Exists(start))
            dialog.InitialDirectory = start;
        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = Path.Combine(dialog.FolderName, Path.GetFileName(_product.InstallFolder));
    }

    /// <summary>Checks the credentials may be used to run a service. Returns false when Next must stay behind.</summary>
    private bool CheckAccount()
    {
        AccountError.Visibility = Visibility.Collapsed;

        var account = AccountBox.Text.Trim();
        var password = PasswordBox.Password;
        // Writes the trimmed name back so the box shows exactly what was checked and what RunAsync
        // later reads.
        AccountBox.Text = account;
        _accountConfirmed = false;

        // An empty account with an empty password means LocalSystem and passes; because Bad always
        // returns false, the expression is true only when the password is empty.
        if (account.Length == 0)
            return password.Length == 0 || Bad("Enter the service account the password belongs to, or clear the password to run as LocalSystem.");
        if (password.Length == 0)
            return Bad("Enter the password for the service account, or clear the account to use LocalSystem.");

        // The check runs synchronously on the UI thread, so the wait cursor is the only feedback
        // until it returns.
        Cursor = System.Windows.Input.Cursors.Wait;
        var check = NativeMethods.CheckServiceCredentials(account, password, out var detail);
        Cursor = null;

        if (check == CredentialCheck.Bad)
            return Bad("The service account could not sign in. " + detail);
        // An inconclusive check does not block; the user decides, and a Yes is remembered so the
        // engine need not ask again.
        if (check == CredentialCheck.Unknown)
        {
            if (MessageBox.Show(this, $"{detail}\n\nContinue with these credentials anyway?", "Service account", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            _accountConfirmed = true;
        }

        _log.Info($"Service account {account} accepted ({check}).");
        return true;
    }

    private string Summary()
    {
        // An update with no known earlier version reads "update from an earlier version".
        var lines = new List<string> { $"Version: {_payload.Version}" + (_existing.IsUpgrade ? $" (update from {_existing.Version ?? "an earlier version"})" : ""), $"Folder: {_installDir}" };
        if (_product.Service is not null)
            lines.Add("Service account: " + (_existing.ServiceExists ? "unchanged (the existing service keeps its account)" : AccountBox.Text.Trim().Length == 0 ? "LocalSystem" : AccountBox.Text.Trim()));
        if (_product.Shortcuts.Count > 0)
            lines.Add("Shortcuts: Start menu" + (DesktopBox.IsChecked == true && _product.Shortcuts.Any(s => s.OfferDesktop) ? " and desktop" : ""));
        if (_product.KeepOnUpgrade.Count > 0 && _existing.IsUpgrade)
            lines.Add("Kept: " + string.Join(", ", _product.KeepOnUpgrade));
        return string.Join("\n", lines);
    }

    private async Task RunAsync()
    {
        _running = true;
        ProgressTitle.Text = (IsUninstall ? "Removing " : _existing.IsUpgrade ? "Updating " : "Installing ") + _product.ProductName;

        // The controls are read here on the UI thread, before Task.Run; silent runs take account
        // and password from the options because the Account page was never shown.
        var choices = new InstallChoices(
            _installDir,
            _options.IsSilent ? _options.ServiceAccount : AccountBox.Text.Trim(),
            _options.IsSilent ? _options.ServicePassword : PasswordBox.Password,
            DesktopBox.IsChecked == true,
            _options.AllowDowngrade);
        var silent = _options.IsSilent;
        var confirmed = _accountConfirmed;

        // The engine runs on the thread pool; ConfigureAwait(true) resumes on the UI thread so the
        // control updates below are allowed, and AskYesNo blocks the worker through
        // Dispatcher.Invoke until the user answers.
        var (result, message) = await Task.Run(() => IsUninstall
            ? new UninstallEngine(_product, _payload, _log) { Progress = ReportProgress }.Run(_uninstallDir!)
            : new InstallEngine(_product, _payload, _log, silent)
              {
                  CredentialsAlreadyConfirmed = confirmed,
                  Progress = ReportProgress,
                  AskYesNo = question => Dispatcher.Invoke(() => MessageBox.Show(this, question, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes),
              }.Run(_existing, choices)).ConfigureAwait(true);

        // Cleared before any Close below, otherwise OnClosing would cancel that close.
        _running = false;
        Result = result;

        // Silent runs show no finish page: an error box appears only on failure and when message
        // boxes are not suppressed, then the window closes.
        if (silent)
        {
            if (result != InstallerExitCode.Success && !_options.SuppressMessageBoxes)
                MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        ShowFinish(result, message);
    }

    private void ShowFinish(InstallerExitCode result, string message)
    {
        var ok = result == InstallerExitCode.Success;
        var name = _product.ProductName;

        FinishTitle.Text = ok
            ? IsUninstall ? $"{name} was removed"
              : _existing.IsUpgrade ? "Update complete"
              : "Installation complete"
            : IsUninstall ? "Uninstall did not complete" : "Setup did not complete";

        FinishText.Text = ok
            ? IsUninstall ? $"{name} was removed. {_product.Branding.UninstallKeepsNote}".Trim()
              : _existing.IsUpgrade ? $"{name} {_payload.Version} is installed{(_product.Service is null ? "." : " and the service is running again.")}"
              : $"{name} {_payload.Version} is installed. {_product.Branding.AfterInstallHint}".Trim()
            : message + (_existing.IsUpgrade && !IsUninstall && result == InstallerExitCode.InstallFailed ? "\n\nThe previous version was restored." : "");

        FinishText.Foreground = ok ? (Brush)FindResource("TextSecondary") : (Brush)FindResource("Danger");
        // Sets the visibility that OnNext checks on the Finish page before launching the program.
        LaunchBox.Visibility = ok && !IsUninstall && !string.IsNullOrWhiteSpace(_product.LaunchAfterInstall) ? Visibility.Visible : Visibility.Collapsed;
        // Left blank when the log has no file path.
        FinishLog.Text = _log.Path is null ? "" : $"Setup log: {_log.Path}";
        Show(Page.Finish);
    }

    /// <summary>
    /// Called from the engine's worker thread; BeginInvoke queues the update without waiting, so
    /// the engine is not held up by the UI.
    /// </summary>
    private void ReportProgress(int percent, string status) => Dispatcher.BeginInvoke(() =>
    {
        ProgressBar.Value = percent;
        ProgressStatus.Text = status;
    });

    /// <summary>
    /// May be raised on any thread, so the append is queued onto the UI thread.
    /// </summary>
    private void AppendLog(string line) => Dispatcher.BeginInvoke(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While the engine runs every close is refused, including Cancel and the title bar button.
        if (_running)
        {
            e.Cancel = true;
            return;
        }
        // The exit prompt appears only before a run starts and only in interactive mode; closing
        // from Progress or Finish needs no confirmation.
        if (_page is not (Page.Progress or Page.Finish) && !_options.IsSilent)
        {
            if (MessageBox.Show(this, "Setup is not complete. Exit Setup?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _log.Info("Setup was cancelled by the user before anything was changed.");
        }
        // Unsubscribing stops later log lines from being queued onto this closed window.
        _log.Line -= AppendLog;
    }

    /// <summary>
    /// Always returns false, so CheckAccount can show an error and reject in one return statement.
    /// </summary>
    private bool Bad(string text)
    {
        AccountError.Text = text;
        AccountError.Visibility = Visibility.Visible;
        return false;
    }
}
