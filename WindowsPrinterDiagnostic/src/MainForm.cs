/*
 * Runs the administrative console window for a Windows printer collector. It shows local printer
 * diagnostics in a grid, lets the operator choose which printers are sent, edits and saves
 * collector settings, and reports the state of a supervisor Windows service and a resident
 * collector. Each diagnostic runs on the thread pool through Program, and the resulting
 * DiagnosticReport fills the summary cards and the grid. The checked rows become selection keys in
 * the shared in-memory _settings, which BuildSelectedReport uses to trim the report before it is
 * posted over HTTP. Saving replaces _settings as a whole, and testing, sending and
 * collect-and-send all save the form first. Closing or minimizing hides the window to the tray and
 * locks it, so reopening needs a fresh administrator login.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace WindowsPrinterDiagnostic;

/// <summary>
/// A single window with a fixed navigation column on the left and, on the right, an overview page
/// or a settings page. A user close only hides it to the tray; the process ends through
/// ExitApplication, which sets _allowExit before calling Close.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Sees every message the UI thread dispatches once it is registered with
    /// Application.AddMessageFilter, and stamps _lastUserActivity through the callback given in the
    /// constructor. It is removed again in the FormClosed handler.
    /// </summary>
    private readonly UserActivityMessageFilter _activityFilter;
    private readonly Button _runButton = new();
    private readonly Button _openJsonButton = new();
    private readonly Button _openLogButton = new();
    private readonly Button _openFolderButton = new();
    private readonly Button _selectUsbButton = new();
    private readonly Button _selectAllButton = new();
    private readonly Button _clearSelectionButton = new();
    private readonly Label _statusLabel = new();
    private readonly TextBox _summaryBox = new();
    private readonly DataGridView _printersGrid = new();
    private readonly TextBox _serverUrlBox = new();
    private readonly TextBox _endpointPathBox = new();
    private readonly TextBox _apiTokenBox = new();
    private readonly CheckBox _autoSendCheckBox = new();
    private readonly CheckBox _scheduledCollectionCheckBox = new();
    /// <summary>
    /// Interval in minutes, limited to 1..1440 by BuildLabeledNumberBox; LoadSettingsIntoForm
    /// clamps the saved value into that range.
    /// </summary>
    private readonly NumericUpDown _intervalMinutesBox = new();
    /// <summary>
    /// Shared multiline output of every settings-page action. Each action overwrites it, and
    /// ExecuteConfigButtonAsync logs its final text after the action returns.
    /// </summary>
    private readonly TextBox _configStatusBox = new();
    private readonly Button _saveSettingsButton = new();
    private readonly Button _testServerButton = new();
    private readonly Button _collectAndSendNowButton = new();
    private readonly Button _openSupportLogsButton = new();
    private readonly Button _minimizeToTrayButton = new();
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and RefreshResidentStatus can update
    /// labels directly; the constructor sets it to fire every 5 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _residentHealthTimer = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly Panel _overviewPage = new();
    private readonly Panel _settingsPage = new();
    private readonly Button _overviewNavigationButton = new();
    private readonly Button _settingsNavigationButton = new();
    /// <summary>
    /// The six metric value labels are created here so that BuildMetricCard can place them and
    /// FillSummary can rewrite their text after each report.
    /// </summary>
    private readonly Label _totalPrintersValue = new();
    private readonly Label _usbPrintersValue = new();
    private readonly Label _countersValue = new();
    private readonly Label _consumablesValue = new();
    private readonly Label _providersValue = new();
    private readonly Label _machineValue = new();
    private readonly Label _residentStatusValue = new();
    private readonly Label _residentIntervalValue = new();
    /// <summary>
    /// Idle-lock timer; its Tick compares the current time with _lastUserActivity and locks the
    /// console after 10 minutes without input.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sessionLockTimer = new();
    /// <summary>
    /// Starts at construction time, so the idle clock counts from launch even before the first
    /// keystroke.
    /// </summary>
    private DateTimeOffset _lastUserActivity = DateTimeOffset.Now;

    /// <summary>
    /// Null until a diagnostic succeeds or a fresh report is loaded; the open-data and open-log
    /// buttons read JsonPath and LogPath from it, and those buttons stay disabled until it is set.
    /// </summary>
    private DiagnosticReport? _lastReport;
    /// <summary>
    /// Not readonly: SaveSettingsFromFormAsync replaces the whole object. Selection keys written by
    /// SaveSelectedPrinterKeysToSettings live only in memory until something calls Save on it.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// The name and login shown in the navigation panel come from this constructor argument;
    /// ShowFromTray checks the identity from a re-login only for null and does not replace it.
    /// </summary>
    private readonly CollectorAdminIdentity _adminIdentity;
    /// <summary>
    /// Guard shared by RunDiagnosticAsync and CollectAndSendNowAsync so that only one collection
    /// started from this form runs at a time. It is touched only on the UI thread, so a plain bool
    /// is enough.
    /// </summary>
    private bool _diagnosticRunning;
    /// <summary>
    /// HandleFormClosing lets a close proceed only when this is true or Windows is shutting down;
    /// every other close is turned into a lock-and-hide.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Limits the tray balloon to the first hide in the lifetime of this form.
    /// </summary>
    private bool _trayHintShown;
    /// <summary>
    /// Set by every lock path; while it is true, ShowFromTray requires a successful AdminLoginForm
    /// before the window comes back.
    /// </summary>
    private bool _sessionLocked;

    /// <summary>
    /// Order matters here: settings load before the UI is built, the settings page exists before
    /// LoadSettingsIntoForm fills it, and the timers start last, after every control they touch
    /// exists.
    /// </summary>
    public MainForm(CollectorAdminIdentity adminIdentity)
    {
        _adminIdentity = adminIdentity;
        // The lambda assigns the field directly, so any mouse or keyboard message seen by the
        // filter resets the idle timer.
        _activityFilter = new UserActivityMessageFilter(() => _lastUserActivity = DateTimeOffset.Now);
        // Must run before any Build method, because BuildNavigation reads
        // CollectionIntervalMinutes from _settings to write the resident interval label.
        _settings = AppSettings.Load(Program.GetSettingsPath());
        CollectorSupportLog.Write("application", "main-form-start", "Administrative console is starting.");
        CollectorSupportLog.WriteOperationalSnapshot("main-form-start", _settings);

        Text = "Obrelin - Console do Coletor de Impressoras";
        MinimumSize = new Size(1080, 700);
        Size = new Size(1280, 780);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CollectorTheme.Window;
        ForeColor = CollectorTheme.Text;
        Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        Icon = CollectorTheme.CreateApplicationIcon();

        // Two-column shell: 232 pixels for the navigation panel and the rest for the page area.
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = CollectorTheme.Window
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(shell);

        shell.Controls.Add(BuildNavigation(), 0, 0);
        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CollectorTheme.Window,
            Padding = new Padding(26, 20, 26, 24)
        };
        shell.Controls.Add(content, 1, 0);

        // Both pages fill the same content panel, and only one is visible at a time. The settings
        // page starts hidden, and the ShowPage call at the end of the constructor sets the final
        // visible page and the highlighted button.
        _overviewPage.Dock = DockStyle.Fill;
        _overviewPage.BackColor = CollectorTheme.Window;
        _settingsPage.Dock = DockStyle.Fill;
        _settingsPage.BackColor = CollectorTheme.Window;
        _settingsPage.Visible = false;
        content.Controls.Add(_settingsPage);
        content.Controls.Add(_overviewPage);

        // Overview layout: an 82-pixel header, a 54-pixel toolbar, a 128-pixel metric strip, and
        // the printer grid taking all remaining height.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(18),
            BackColor = CollectorTheme.Window
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The overview page holds only this root table, so the header, toolbar, summary and grid
        // all show or hide together when ShowPage toggles the page.
        _overviewPage.Controls.Add(root);
        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildToolbar(), 0, 1);
        root.Controls.Add(BuildSummary(), 0, 2);
        root.Controls.Add(BuildGrid(), 0, 3);

        // BuildSettingsPage configures _intervalMinutesBox with its 1..1440 range, which has to be
        // in place before LoadSettingsIntoForm assigns the saved interval.
        _settingsPage.Controls.Add(BuildSettingsPage());
        InitializeTrayIcon();

        Shown += HandleShown;
        Resize += HandleResize;
        FormClosing += HandleFormClosing;
        // Open and selection buttons start disabled because no report or grid rows exist yet;
        // RunDiagnosticAsync and CollectAndSendNowAsync enable them once a report is shown.
        SetOpenButtonsEnabled(false);
        // Runs after every settings control is built. It overwrites the placeholder value 5 that
        // BuildLabeledNumberBox put into the interval box.
        LoadSettingsIntoForm();
        ShowPage(_overviewPage, _overviewNavigationButton);

        // The filter is registered after construction so that its callback only stamps activity
        // for a fully built form.
        Application.AddMessageFilter(_activityFilter);
        // The lock check runs every 30 seconds, so the lock lands between 10 and 10.5 minutes
        // after the last input. For example, with input at 0:00 and ticks at 9:50 and 10:20, the
        // first tick sees 9:50 idle and does nothing, and the second locks. The timer keeps
        // ticking while hidden, and repeated locks only hide the window again.
        _sessionLockTimer.Interval = 30_000;
        _sessionLockTimer.Tick += (_, _) =>
        {
            if (DateTimeOffset.Now - _lastUserActivity >= TimeSpan.FromMinutes(10))
            {
                LockAndHideToTray();
            }
        };
        _sessionLockTimer.Start();

        // Resident status refreshes every 5 seconds; the direct call right after Start fills the
        // navigation card without waiting for the first tick.
        _residentHealthTimer.Interval = 5000;
        _residentHealthTimer.Tick += (_, _) => RefreshResidentStatus();
        _residentHealthTimer.Start();
        RefreshResidentStatus();
        // FormClosed is reached only when HandleFormClosing did not cancel, that is on
        // ExitApplication or a Windows shutdown, so this cleanup runs only on a real exit.
        FormClosed += (_, _) =>
        {
            _residentHealthTimer.Stop();
            _residentHealthTimer.Dispose();
            _sessionLockTimer.Stop();
            Application.RemoveMessageFilter(_activityFilter);
        };
    }

    /// <summary>
    /// Builds the left column with absolute coordinates. The brand, station, page buttons and
    /// resident card stay at fixed tops, while the admin block and the lock button are anchored to
    /// the bottom and repositioned by the Resize handler below.
    /// </summary>
    private Control BuildNavigation()
    {
        var navigation = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CollectorTheme.Navigation
        };

        var brand = CollectorTheme.Label("Obrelin", 18, FontStyle.Bold);
        brand.Location = new Point(24, 28);

        var platform = CollectorTheme.Label("COLETOR WINDOWS", 8F, FontStyle.Bold, CollectorTheme.PrimaryHover);
        platform.Location = new Point(26, 64);

        var stationLabel = CollectorTheme.Label("ESTAÇÃO", 8F, FontStyle.Bold, CollectorTheme.Muted);
        stationLabel.Location = new Point(24, 112);
        var stationValue = CollectorTheme.Label(Environment.MachineName, 11F, FontStyle.Bold);
        stationValue.Location = new Point(24, 136);
        stationValue.MaximumSize = new Size(184, 0);

        ConfigureNavigationButton(_overviewNavigationButton, "Visão geral", 194);
        ConfigureNavigationButton(_settingsNavigationButton, "Configurações", 246);
        _overviewNavigationButton.Click += (_, _) => ShowPage(_overviewPage, _overviewNavigationButton);
        _settingsNavigationButton.Click += (_, _) => ShowPage(_settingsPage, _settingsNavigationButton);

        var residentCard = new Panel
        {
            BackColor = CollectorTheme.Surface,
            Location = new Point(18, 324),
            Size = new Size(196, 92),
            Padding = new Padding(14)
        };
        var residentCaption = CollectorTheme.Label("Coleta residente", 9.5F, FontStyle.Bold);
        residentCaption.Location = new Point(14, 14);
        _residentStatusValue.Text = "Verificando...";
        _residentStatusValue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _residentStatusValue.ForeColor = CollectorTheme.Warning;
        _residentStatusValue.AutoSize = true;
        _residentStatusValue.Location = new Point(14, 42);
        // Math.Max keeps the label meaningful for a zero or negative saved interval; 0 shows as "A
        // cada 1 min". RefreshResidentStatus later rewrites this text on every refresh.
        _residentIntervalValue.Text = $"A cada {Math.Max(1, _settings.CollectionIntervalMinutes)} min";
        _residentIntervalValue.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        _residentIntervalValue.ForeColor = CollectorTheme.Muted;
        _residentIntervalValue.AutoSize = true;
        _residentIntervalValue.Location = new Point(14, 65);
        residentCard.Controls.AddRange([residentCaption, _residentStatusValue, _residentIntervalValue]);

        var adminCaption = CollectorTheme.Label("SESSÃO ADMINISTRATIVA", 7.5F, FontStyle.Bold, CollectorTheme.Muted);
        adminCaption.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        // Height here is the form height of 780 set earlier in the constructor, used only for the
        // initial placement; the navigation Resize handler replaces these positions from the
        // panel's own client height once it is laid out.
        adminCaption.Location = new Point(24, Height - 138);
        var adminName = CollectorTheme.Label(_adminIdentity.Name, 10F, FontStyle.Bold);
        adminName.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        adminName.Location = new Point(24, Height - 112);
        adminName.MaximumSize = new Size(184, 0);
        var adminLogin = CollectorTheme.Label(_adminIdentity.Username, 8.5F, FontStyle.Regular, CollectorTheme.Muted);
        adminLogin.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        adminLogin.Location = new Point(24, Height - 84);
        var lockButton = new Button();
        ConfigureNavigationButton(lockButton, "Bloquear console", 0);
        lockButton.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        lockButton.SetBounds(14, Height - 50, 204, 38);
        lockButton.Click += (_, _) => LockAndHideToTray();
        // Offsets are measured from the bottom of the navigation panel, with the lock button
        // placed above the admin block. With a client height of 700, the button goes to y 534, the
        // caption to 588, the name to 616 and the login to 644.
        navigation.Resize += (_, _) =>
        {
            adminCaption.Location = new Point(24, navigation.ClientSize.Height - 112);
            adminName.Location = new Point(24, navigation.ClientSize.Height - 84);
            adminLogin.Location = new Point(24, navigation.ClientSize.Height - 56);
            lockButton.Location = new Point(14, navigation.ClientSize.Height - 166);
        };

        navigation.Controls.AddRange([
            brand,
            platform,
            stationLabel,
            stationValue,
            _overviewNavigationButton,
            _settingsNavigationButton,
            residentCard,
            lockButton,
            adminCaption,
            adminName,
            adminLogin]);

        return navigation;
    }

    /// <summary>
    /// Shared styling for the navigation buttons; top is the y coordinate. The lock button passes 0
    /// and is then placed again by its own SetBounds and the Resize handler.
    /// </summary>
    private static void ConfigureNavigationButton(Button button, string text, int top)
    {
        button.Text = text;
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.SetBounds(14, top, 204, 44);
        button.Padding = new Padding(14, 0, 0, 0);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = CollectorTheme.Navigation;
        button.ForeColor = CollectorTheme.Muted;
        button.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Makes exactly one of the two pages visible and brings it to the front, then gives the active
    /// button the raised background and full text colour while the other goes back to the muted
    /// navigation style.
    /// </summary>
    private void ShowPage(Panel page, Button activeButton)
    {
        _overviewPage.Visible = page == _overviewPage;
        _settingsPage.Visible = page == _settingsPage;
        page.BringToFront();

        foreach (var button in new[] { _overviewNavigationButton, _settingsNavigationButton })
        {
            var active = button == activeButton;
            button.BackColor = active ? CollectorTheme.SurfaceRaised : CollectorTheme.Navigation;
            button.ForeColor = active ? CollectorTheme.Text : CollectorTheme.Muted;
        }
    }

    /// <summary>
    /// The tray icon is made visible at startup, not only when the window hides, so the menu is
    /// usable at all times. Its Open item and double-click both go through ShowFromTray and
    /// therefore through the login check when the console is locked.
    /// </summary>
    private void InitializeTrayIcon()
    {
        var openItem = new ToolStripMenuItem("Abrir coletor");
        openItem.Click += (_, _) => ShowFromTray();

        var collectItem = new ToolStripMenuItem("Coletar e enviar agora");
        // forceSend makes this item send even when automatic sending is off. If a collection is
        // already running, RunDiagnosticAsync returns at once and this request is dropped rather
        // than queued.
        collectItem.Click += async (_, _) => await RunDiagnosticAsync(forceSend: true);

        var exitItem = new ToolStripMenuItem("Encerrar coletor");
        exitItem.Click += (_, _) => ExitApplication();

        _trayMenu.Items.Add(openItem);
        _trayMenu.Items.Add(collectItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(exitItem);

        _trayIcon.Icon = CollectorTheme.CreateApplicationIcon();
        _trayIcon.Text = "Obrelin - Coletor de Impressoras";
        _trayIcon.ContextMenuStrip = _trayMenu;
        // Visibility is switched off again in HandleFormClosing and ExitApplication, so the icon
        // does not linger in the notification area once the process exits.
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    private void HandleShown(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Minimizing counts as leaving the console: the window is locked and hidden instead of going
    /// to the taskbar.
    /// </summary>
    private void HandleResize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            LockAndHideToTray();
        }
    }

    /// <summary>
    /// Lets the form close for real only after ExitApplication has set _allowExit or during a
    /// Windows shutdown; in both cases the tray icon is hidden first.
    /// </summary>
    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowExit || e.CloseReason == CloseReason.WindowsShutDown)
        {
            _trayIcon.Visible = false;
            return;
        }

        // Cancelling keeps the process and its tray icon alive; the user close becomes a lock, so
        // the next open asks for a login.
        e.Cancel = true;
        LockAndHideToTray();
    }

    /// <summary>
    /// The lock flag is set before hiding so that any later ShowFromTray, from the tray menu or a
    /// double-click, requires authentication.
    /// </summary>
    private void LockAndHideToTray()
    {
        _sessionLocked = true;
        HideToTray();
    }

    /// <summary>
    /// Hides the window and removes it from the taskbar; the collection keeps running in the tray.
    /// </summary>
    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();

        // The balloon is shown only on the first hide; later hides are silent. The interval in its
        // text is clamped to at least 1, so a saved 0 reads "1 minuto(s)".
        if (_trayHintShown)
        {
            return;
        }

        _trayHintShown = true;
        _trayIcon.ShowBalloonTip(
            3500,
            "Coletor Obrelin ativo",
            $"A coleta continua na bandeja a cada {Math.Max(1, _settings.CollectionIntervalMinutes)} minuto(s).",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Restores the window from the tray. When the session is locked, a modal login must return OK
    /// with a non-null identity; a cancel or failure returns early and leaves the window hidden and
    /// locked.
    /// </summary>
    private void ShowFromTray()
    {
        if (_sessionLocked)
        {
            // The login form gets settings read fresh from disk rather than _settings, so it uses
            // what was last saved and not unsaved edits on the settings page.
            using var authentication = new AdminLoginForm(AppSettings.Load(Program.GetSettingsPath()));
            if (authentication.ShowDialog() != DialogResult.OK || authentication.Identity is null)
            {
                return;
            }

            // Clearing the lock and resetting the idle stamp together prevents the idle timer from
            // relocking at once because of the time spent hidden.
            _sessionLocked = false;
            _lastUserActivity = DateTimeOffset.Now;
        }

        ShowInTaskbar = true;
        Show();
        // Restoring WindowState is needed because the minimize path leaves the form minimized;
        // Activate then brings it to the foreground.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// _allowExit must be set before Close, or HandleFormClosing would cancel the close and lock
    /// the console instead.
    /// </summary>
    private void ExitApplication()
    {
        _allowExit = true;
        _trayIcon.Visible = false;
        // Launches the resident process before this instance closes, so a collector process keeps
        // running after the console exits.
        StartResidentShell();
        Close();
    }

    /// <summary>
    /// Starts another copy of this same executable with the "--resident" argument, using the
    /// executable directory as its working directory.
    /// </summary>
    private static void StartResidentShell()
    {
        var executablePath = Environment.ProcessPath;

        // Environment.ProcessPath can be null; in that case no resident process is started and the
        // exit continues.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        try
        {
            // Start failures are swallowed by the empty catch below, so ExitApplication still
            // closes the console even if the resident process cannot be launched.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "--resident",
                UseShellExecute = true,
                WorkingDirectory = Program.GetExecutableDirectory()
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Title, subtitle and a minimize-to-tray button that also locks the console.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CollectorTheme.Window
        };

        var title = new Label
        {
            AutoSize = true,
            Text = "Visão geral do coletor",
            Font = new Font(Font.FontFamily, 22F, FontStyle.Bold),
            Location = new Point(0, 4),
            ForeColor = CollectorTheme.Text
        };

        var subtitle = new Label
        {
            AutoSize = true,
            Text = "Diagnóstico local, seleção de impressoras e acompanhamento dos provedores Windows.",
            Location = new Point(2, 44),
            ForeColor = CollectorTheme.Muted
        };

        ConfigureButton(_minimizeToTrayButton, "Minimizar para a bandeja", CollectorTheme.SurfaceRaised);
        _minimizeToTrayButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _minimizeToTrayButton.SetBounds(0, 8, 190, 38);
        _minimizeToTrayButton.Click += (_, _) => LockAndHideToTray();

        // Keeps the button on the right edge: with a 900-pixel client width and a 190-pixel
        // button, the button sits at x 710. It uses the actual Width because ConfigureButton
        // enables AutoSize, which can widen the button.
        panel.Resize += (_, _) => _minimizeToTrayButton.Location = new Point(
            panel.ClientSize.Width - _minimizeToTrayButton.Width,
            8);

        panel.Controls.Add(title);
        panel.Controls.Add(subtitle);
        panel.Controls.Add(_minimizeToTrayButton);
        return panel;
    }

    /// <summary>
    /// Builds the toolbar and wires its buttons. The open buttons read paths from _lastReport or
    /// the data directory, and the three selection buttons rewrite the Send column through
    /// SetPrinterSelection.
    /// </summary>
    private Control BuildToolbar()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = CollectorTheme.Window,
            Padding = new Padding(0, 6, 0, 0)
        };

        ConfigureButton(_runButton, "Executar diagnóstico", CollectorTheme.Primary);
        ConfigureButton(_openJsonButton, "Abrir dados", CollectorTheme.SurfaceRaised);
        ConfigureButton(_openLogButton, "Abrir log", CollectorTheme.SurfaceRaised);
        ConfigureButton(_openFolderButton, "Abrir pasta", CollectorTheme.SurfaceRaised);
        ConfigureButton(_selectUsbButton, "Selecionar USB", CollectorTheme.SurfaceRaised);
        ConfigureButton(_selectAllButton, "Selecionar tudo", CollectorTheme.SurfaceRaised);
        ConfigureButton(_clearSelectionButton, "Limpar seleção", CollectorTheme.SurfaceRaised);

        // Without forceSend, this run posts the report only when AutoSendAfterCollection is on in
        // _settings.
        _runButton.Click += async (_, _) => await RunDiagnosticAsync();
        _openJsonButton.Click += (_, _) => OpenPath(_lastReport?.JsonPath);
        _openLogButton.Click += (_, _) => OpenPath(_lastReport?.LogPath);
        _openFolderButton.Click += (_, _) => OpenPath(Program.GetDataDirectory());
        // The predicates get the PrinterGridEntry stored in each row Tag, so USB selection uses
        // the printer's IsUsbPrinter flag rather than the "Sim"/"Nao" text in the grid.
        _selectUsbButton.Click += (_, _) => SetPrinterSelection(row => row.Printer.IsUsbPrinter);
        _selectAllButton.Click += (_, _) => SetPrinterSelection(_ => true);
        _clearSelectionButton.Click += (_, _) => SetPrinterSelection(_ => false);

        _statusLabel.AutoSize = true;
        // IsAdministrator is evaluated twice, once for the text and once for the colour, and each
        // call opens the current process token again.
        _statusLabel.Text = IsAdministrator()
            ? "Console administrativo autenticado"
            : "Execute como administrador para liberar todos os dados";
        _statusLabel.ForeColor = IsAdministrator()
            ? CollectorTheme.Success
            : CollectorTheme.Warning;
        _statusLabel.Padding = new Padding(18, 10, 0, 0);

        panel.Controls.Add(_runButton);
        panel.Controls.Add(_openJsonButton);
        panel.Controls.Add(_openLogButton);
        panel.Controls.Add(_openFolderButton);
        panel.Controls.Add(_selectUsbButton);
        panel.Controls.Add(_selectAllButton);
        panel.Controls.Add(_clearSelectionButton);
        panel.Controls.Add(_statusLabel);
        return panel;
    }

    /// <summary>
    /// A two-row block: six metric cards above and a single-line read-only status text below, which
    /// FillSummary updates after each report.
    /// </summary>
    private Control BuildSummary()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = CollectorTheme.Window,
            Padding = new Padding(0, 4, 0, 4)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            BackColor = CollectorTheme.Window
        };
        // Six equal columns of 16.6667 percent, together about 100 percent of the width.
        for (var index = 0; index < 6; index++)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.6667F));
        }

        cards.Controls.Add(BuildMetricCard("ESTAÇÃO", _machineValue, Environment.MachineName), 0, 0);
        cards.Controls.Add(BuildMetricCard("IMPRESSORAS", _totalPrintersValue, "—"), 1, 0);
        cards.Controls.Add(BuildMetricCard("CONEXÕES USB", _usbPrintersValue, "—"), 2, 0);
        cards.Controls.Add(BuildMetricCard("COM CONTADOR", _countersValue, "—"), 3, 0);
        cards.Controls.Add(BuildMetricCard("COM CONSUMÍVEIS", _consumablesValue, "—"), 4, 0);
        cards.Controls.Add(BuildMetricCard("PROVEDORES", _providersValue, "—"), 5, 0);

        _summaryBox.Dock = DockStyle.Fill;
        _summaryBox.Multiline = false;
        _summaryBox.ReadOnly = true;
        _summaryBox.BorderStyle = BorderStyle.None;
        _summaryBox.BackColor = CollectorTheme.Window;
        _summaryBox.ForeColor = CollectorTheme.Muted;
        _summaryBox.Font = new Font("Segoe UI", 9F);
        _summaryBox.Text = "Execute uma coleta para atualizar a visão local das impressoras.";

        panel.Controls.Add(cards, 0, 0);
        panel.Controls.Add(_summaryBox, 0, 1);
        return panel;
    }

    /// <summary>
    /// Static because it only styles the controls it receives. The caller passes its own field
    /// label, so later FillSummary writes land in this card; the initial text is "—" until a report
    /// arrives.
    /// </summary>
    private static Control BuildMetricCard(string caption, Label valueLabel, string initialValue)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CollectorTheme.Surface,
            Margin = new Padding(0, 0, 10, 0),
            Padding = new Padding(14, 10, 12, 8)
        };

        var captionLabel = CollectorTheme.Label(caption, 7.5F, FontStyle.Bold, CollectorTheme.Muted);
        captionLabel.Location = new Point(14, 10);

        // AutoSize with a 150-pixel maximum width makes long values wrap instead of running past
        // the card.
        valueLabel.AutoSize = true;
        valueLabel.Text = initialValue;
        valueLabel.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        valueLabel.ForeColor = CollectorTheme.Text;
        valueLabel.BackColor = Color.Transparent;
        valueLabel.Location = new Point(12, 36);
        valueLabel.MaximumSize = new Size(150, 0);

        panel.Controls.AddRange([captionLabel, valueLabel]);
        return panel;
    }

    /// <summary>
    /// Printer grid where only the Send checkbox column can be edited; every other column shows
    /// report data read-only.
    /// </summary>
    private Control BuildGrid()
    {
        _printersGrid.Dock = DockStyle.Fill;
        // The grid itself must stay editable for the checkbox column to work; the per-column loop
        // below makes every other column read-only.
        _printersGrid.ReadOnly = false;
        _printersGrid.AllowUserToAddRows = false;
        _printersGrid.AllowUserToDeleteRows = false;
        _printersGrid.AllowUserToResizeRows = false;
        // EditOnEnter puts a clicked checkbox cell straight into edit mode, so one click toggles
        // it.
        _printersGrid.EditMode = DataGridViewEditMode.EditOnEnter;
        _printersGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _printersGrid.BackgroundColor = CollectorTheme.Surface;
        _printersGrid.BorderStyle = BorderStyle.None;
        _printersGrid.GridColor = CollectorTheme.Border;
        _printersGrid.RowHeadersVisible = false;
        _printersGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _printersGrid.EnableHeadersVisualStyles = false;
        _printersGrid.ColumnHeadersHeight = 40;
        _printersGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _printersGrid.ColumnHeadersDefaultCellStyle.BackColor = CollectorTheme.SurfaceRaised;
        _printersGrid.ColumnHeadersDefaultCellStyle.ForeColor = CollectorTheme.Muted;
        _printersGrid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 8.5F, FontStyle.Bold);
        _printersGrid.DefaultCellStyle.BackColor = CollectorTheme.Surface;
        _printersGrid.DefaultCellStyle.ForeColor = CollectorTheme.Text;
        _printersGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(43, 97, 170);
        _printersGrid.DefaultCellStyle.SelectionForeColor = Color.White;
        _printersGrid.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        _printersGrid.RowTemplate.Height = 42;
        _printersGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        // A checkbox cell keeps its toggled value pending while it is being edited; committing on
        // every dirty change makes Value hold the new bool immediately, so
        // GetSelectedPrinterKeysFromGrid sees the click even if the focus never leaves the cell.
        _printersGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_printersGrid.IsCurrentCellDirty)
            {
                _printersGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };

        // "Send" is the column name that Cells["Send"] looks up in the selection methods. FillGrid
        // adds row values by position, so the order of the columns added below must match the
        // order of its Rows.Add arguments.
        var selectColumn = new DataGridViewCheckBoxColumn
        {
            Name = "Send",
            HeaderText = "Enviar",
            FillWeight = 38,
            ReadOnly = false
        };
        _printersGrid.Columns.Add(selectColumn);
        _printersGrid.Columns.Add("Name", "Nome");
        _printersGrid.Columns.Add("Driver", "Driver");
        _printersGrid.Columns.Add("Port", "Porta");
        _printersGrid.Columns.Add("Status", "Status");
        _printersGrid.Columns.Add("Usb", "USB");
        _printersGrid.Columns.Add("Serial", "Serial");
        _printersGrid.Columns.Add("VidPid", "VID / PID");
        _printersGrid.Columns.Add("Pnp", "PNP Device ID");

        // Leaves Send as the only editable column.
        foreach (DataGridViewColumn column in _printersGrid.Columns)
        {
            if (column.Name != "Send")
            {
                column.ReadOnly = true;
            }
        }

        return _printersGrid;
    }

    /// <summary>
    /// Settings page laid out as ten rows: a title, three text fields, two checkboxes, the interval
    /// box, a button bar, the status box that takes the remaining height, and a 10-pixel spacer.
    /// </summary>
    private Control BuildSettingsPage()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 10,
            Padding = new Padding(0, 6, 0, 0),
            BackColor = CollectorTheme.Window,
            AutoScroll = true
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Configurações do coletor\r\nGerencie o destino, o intervalo e o processo residente deste computador.",
            ForeColor = CollectorTheme.Text,
            Font = new Font(Font.FontFamily, 20F, FontStyle.Bold),
            Padding = new Padding(0, 0, 0, 8)
        };

        panel.Controls.Add(title, 0, 0);
        panel.Controls.Add(BuildLabeledTextBox("Endereço base do servidor", _serverUrlBox, "Exemplo: https://coletor.example ou http://192.168.0.41"), 0, 1);
        panel.Controls.Add(BuildLabeledTextBox("Endpoint de recebimento", _endpointPathBox, "Exemplo: /api/printer-diagnostics"), 0, 2);
        panel.Controls.Add(BuildLabeledTextBox("Token técnico opcional", _apiTokenBox, "Utilizado somente quando o endpoint exigir Bearer token."), 0, 3);

        _autoSendCheckBox.Text = "Enviar automaticamente após cada diagnóstico";
        _autoSendCheckBox.ForeColor = CollectorTheme.Text;
        _autoSendCheckBox.BackColor = CollectorTheme.Window;
        _autoSendCheckBox.Dock = DockStyle.Fill;
        _autoSendCheckBox.Padding = new Padding(0, 10, 0, 0);
        panel.Controls.Add(_autoSendCheckBox, 0, 4);

        _scheduledCollectionCheckBox.Text = "Manter coleta periódica ativa no Windows";
        _scheduledCollectionCheckBox.ForeColor = CollectorTheme.Text;
        _scheduledCollectionCheckBox.BackColor = CollectorTheme.Window;
        _scheduledCollectionCheckBox.Dock = DockStyle.Fill;
        _scheduledCollectionCheckBox.Padding = new Padding(0, 10, 0, 0);
        panel.Controls.Add(_scheduledCollectionCheckBox, 0, 5);

        // The range 1..1440 allows intervals from one minute up to one day.
        panel.Controls.Add(BuildLabeledNumberBox("Intervalo entre coletas (minutos)", _intervalMinutesBox, 1, 1440), 0, 6);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = CollectorTheme.Window
        };
        ConfigureButton(_saveSettingsButton, "Salvar configuração", CollectorTheme.Primary);
        ConfigureButton(_testServerButton, "Testar servidor", CollectorTheme.SurfaceRaised);
        ConfigureButton(_collectAndSendNowButton, "Coletar e enviar agora", CollectorTheme.SurfaceRaised);
        ConfigureButton(_openSupportLogsButton, "Abrir logs técnicos", CollectorTheme.SurfaceRaised);
        // Each of the three action buttons goes through ExecuteConfigButtonAsync for before/after
        // logging and a last catch. The save lambda discards the bool from
        // SaveSettingsFromFormAsync, because the method already writes its own outcome to the
        // status box.
        _saveSettingsButton.Click += async (_, _) => await ExecuteConfigButtonAsync(
            "save-settings",
            async () => { await SaveSettingsFromFormAsync(); });
        _testServerButton.Click += async (_, _) => await ExecuteConfigButtonAsync(
            "test-server",
            TestServerAsync);
        _collectAndSendNowButton.Click += async (_, _) => await ExecuteConfigButtonAsync(
            "collect-and-send-now",
            CollectAndSendNowAsync);
        // The logs button is not wrapped by ExecuteConfigButtonAsync and is not covered by
        // SetConfigButtonsEnabled, so it stays clickable while other actions run and handles its
        // own errors.
        _openSupportLogsButton.Click += (_, _) =>
        {
            CollectorSupportLog.Write("open-support-logs", "button-click", "Opening the support log directory.");
            try
            {
                CollectorSupportLog.WriteOperationalSnapshot("open-support-logs", _settings);
                CollectorSupportLog.OpenDirectory();
            }
            catch (Exception exception)
            {
                CollectorSupportLog.Write(
                    "open-support-logs",
                    "failed",
                    "Could not open the support log directory.",
                    exception);
                // The directory path is included so the logs can be found by hand when the shell
                // cannot open them.
                _configStatusBox.Text =
                    "Nao foi possivel abrir a pasta de logs.\r\n\r\n" +
                    exception.Message +
                    "\r\n\r\nCaminho: " + CollectorSupportLog.DirectoryPath;
            }
        };

        buttons.Controls.Add(_saveSettingsButton);
        buttons.Controls.Add(_testServerButton);
        buttons.Controls.Add(_collectAndSendNowButton);
        buttons.Controls.Add(_openSupportLogsButton);
        panel.Controls.Add(buttons, 0, 7);

        _configStatusBox.Dock = DockStyle.Fill;
        _configStatusBox.Multiline = true;
        _configStatusBox.ReadOnly = true;
        _configStatusBox.BorderStyle = BorderStyle.None;
        _configStatusBox.BackColor = CollectorTheme.Surface;
        _configStatusBox.ForeColor = CollectorTheme.Text;
        _configStatusBox.Font = new Font("Segoe UI", 9.5F);
        panel.Controls.Add(_configStatusBox, 0, 8);

        return panel;
    }

    /// <summary>
    /// Label-over-input pair with a fixed 24-pixel label row; the panel takes the form's BackColor.
    /// </summary>
    private Control BuildLabeledTextBox(string labelText, TextBox textBox, string placeholder)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = BackColor
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var label = new Label
        {
            Dock = DockStyle.Fill,
            Text = labelText,
            ForeColor = Color.FromArgb(160, 190, 230),
            Font = new Font(Font.FontFamily, 9F, FontStyle.Bold)
        };

        ConfigureTextBox(textBox, placeholder);
        panel.Controls.Add(label, 0, 0);
        panel.Controls.Add(textBox, 0, 1);
        return panel;
    }

    /// <summary>
    /// Same label-over-input layout as BuildLabeledTextBox, for a numeric box docked left at a
    /// fixed 160-pixel width.
    /// </summary>
    private Control BuildLabeledNumberBox(
        string labelText,
        NumericUpDown input,
        int minimum,
        int maximum)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = BackColor
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var label = new Label
        {
            Dock = DockStyle.Fill,
            Text = labelText,
            ForeColor = Color.FromArgb(160, 190, 230),
            Font = new Font(Font.FontFamily, 9F, FontStyle.Bold)
        };

        input.Dock = DockStyle.Left;
        input.Minimum = minimum;
        input.Maximum = maximum;
        input.Width = 160;
        input.BackColor = Color.FromArgb(9, 15, 24);
        input.ForeColor = Color.White;
        input.BorderStyle = BorderStyle.FixedSingle;
        // Set after Minimum and Maximum so that 5 falls inside the new range; LoadSettingsIntoForm
        // replaces it with the saved interval.
        input.Value = 5;

        panel.Controls.Add(label, 0, 0);
        panel.Controls.Add(input, 0, 1);
        return panel;
    }

    /// <summary>
    /// Runs a local diagnostic, shows it, and posts it when auto-send is on or forceSend is set.
    /// The _diagnosticRunning guard spans both the collection and the send.
    /// </summary>
    private async Task RunDiagnosticAsync(bool forceSend = false)
    {
        // A second request while a run is in progress returns at once; clicks from the toolbar and
        // the tray are not queued.
        if (_diagnosticRunning)
        {
            return;
        }

        _diagnosticRunning = true;
        _runButton.Enabled = false;
        SetOpenButtonsEnabled(false);
        _statusLabel.Text = "Coletando dados das impressoras...";
        _statusLabel.ForeColor = Color.FromArgb(255, 220, 120);
        _summaryBox.Text = "A coleta esta em andamento. Nenhuma fila, driver ou impressora sera alterada.";
        // The grid is cleared before collecting, so a failed run leaves it empty. While it is
        // empty, SaveSelectedPrinterKeysToSettings does not overwrite the saved keys.
        _printersGrid.Rows.Clear();

        try
        {
            // The collection runs on the thread pool so the window stays responsive; the await
            // resumes on the UI thread, where the following control updates run.
            var report = await Task.Run(() => Program.RunDiagnostic(Program.GetDataDirectory()));
            _lastReport = report;
            FillSummary(report);
            FillGrid(report);
            // Reached only when the diagnostic returned a report. After an exception the open and
            // selection buttons stay disabled from the start of the method.
            SetOpenButtonsEnabled(true);
            _statusLabel.Text = report.FatalError is null
                ? "Diagnostico concluido."
                : "Diagnostico concluido com erro fatal registrado no JSON.";
            _statusLabel.ForeColor = report.FatalError is null
                ? Color.FromArgb(112, 220, 142)
                : Color.FromArgb(255, 130, 130);

            // A report with a FatalError is never posted, even with forceSend. The send is awaited
            // inside the try, so _diagnosticRunning stays true until it finishes and no other
            // collection can start meanwhile.
            if ((_settings.AutoSendAfterCollection || forceSend) && report.FatalError is null)
            {
                await SendReportAsync(report);
            }
        }
        catch (Exception exception)
        {
            // Exceptions from the diagnostic, the grid fill or the send path land here; the
            // message goes to the summary line instead of the settings status box.
            _summaryBox.Text = "Falha inesperada na interface:\r\n" + exception.Message;
            _statusLabel.Text = "Falha inesperada.";
            _statusLabel.ForeColor = Color.FromArgb(255, 130, 130);
        }
        finally
        {
            _runButton.Enabled = true;
            _diagnosticRunning = false;
        }
    }

    /// <summary>
    /// Copies report counts into the metric cards; the machine name falls back to the local one
    /// when the report has none.
    /// </summary>
    private void FillSummary(DiagnosticReport report)
    {
        var summary = report.Summary;
        _machineValue.Text = report.MachineName ?? Environment.MachineName;
        _totalPrintersValue.Text = summary.TotalPrinters.ToString();
        _usbPrintersValue.Text = summary.TotalUsb.ToString();
        _countersValue.Text = summary.PrintersWithCounter.ToString();
        _consumablesValue.Text = summary.PrintersWithConsumables.ToString();
        // The card shows only successful providers; failures appear in the summary line. For 3
        // successful and 1 failed provider, the card reads "3 OK" and the line reports "1
        // provedor(es) com erro".
        _providersValue.Text = $"{summary.SuccessfulProviders} OK";
        _summaryBox.Text =
            $"Última execução local: {report.FinishedAt:dd/MM/yyyy HH:mm:ss}  •  {summary.FailedProviders} provedor(es) com erro registrado no log.";
    }

    /// <summary>
    /// Rebuilds one row per report printer, checking the rows chosen for sending and storing a
    /// PrinterGridEntry in each row Tag for the selection methods.
    /// </summary>
    private void FillGrid(DiagnosticReport report)
    {
        _printersGrid.Rows.Clear();
        // The rows are checked as the send resolves them: the saved keys, ignoring case, or the
        // USB printers while no selection has been saved.
        var selectedPrinters = Program.ResolveSelectedPrinters(report, _settings, Program.GetSettingsPath(), true);

        foreach (var printer in report.Printers)
        {
            // Joins only the non-blank parts, so a VID of 1234 with an empty PID shows "1234" and
            // both present show "1234 / 5678".
            var vidPid = string.Join(
                " / ",
                new[] { printer.UsbVid, printer.UsbPid }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // The key is computed once and kept in the row Tag; saved selections come from these
            // keys, not from cell text.
            var key = Program.GetPrinterSelectionKey(printer);
            var selected = selectedPrinters.Contains(printer);
            var rowIndex = _printersGrid.Rows.Add(
                selected,
                printer.Name ?? "",
                printer.DriverName ?? "",
                printer.PortName ?? "",
                printer.Status ?? "",
                printer.IsUsbPrinter ? "Sim" : "Nao",
                printer.SerialNumber ?? "",
                vidPid,
                printer.PnpDeviceId ?? printer.DeviceInstanceId ?? "");
            // Rows without this Tag are skipped by SetPrinterSelection and
            // GetSelectedPrinterKeysFromGrid, so every row added here must get one.
            _printersGrid.Rows[rowIndex].Tag = new PrinterGridEntry(key, printer);
        }
    }

    /// <summary>
    /// Sets every tagged row's Send cell to the predicate result, then copies the resulting keys
    /// into _settings in memory; nothing is written to disk here.
    /// </summary>
    private void SetPrinterSelection(Func<PrinterGridEntry, bool> predicate)
    {
        foreach (DataGridViewRow row in _printersGrid.Rows)
        {
            // Rows lacking a PrinterGridEntry Tag keep their current value.
            if (row.Tag is not PrinterGridEntry entry)
            {
                continue;
            }

            row.Cells["Send"].Value = predicate(entry);
        }

        // Runs even when the grid is empty, in which case SaveSelectedPrinterKeysToSettings leaves
        // the stored selection untouched.
        SaveSelectedPrinterKeysToSettings();
    }

    /// <summary>
    /// Collects keys of checked rows in grid order. Keys are not de-duplicated, so two printers
    /// with the same key add it twice.
    /// </summary>
    private List<string> GetSelectedPrinterKeysFromGrid()
    {
        var keys = new List<string>();
        foreach (DataGridViewRow row in _printersGrid.Rows)
        {
            if (row.Tag is not PrinterGridEntry entry)
            {
                continue;
            }

            // The "is true" pattern treats null, false and any non-bool value as unchecked, so a
            // row whose cell was never set counts as not selected.
            if (row.Cells["Send"].Value is true)
            {
                keys.Add(entry.Key);
            }
        }

        return keys;
    }

    /// <summary>
    /// Copies the grid selection into _settings as an explicit choice; it changes memory only, and
    /// the keys reach disk when the settings are saved.
    /// </summary>
    private void SaveSelectedPrinterKeysToSettings()
    {
        var selectedKeys = GetSelectedPrinterKeysFromGrid();
        // In effect this depends on the row count, since checked keys can only come from rows.
        // With an empty grid, before the first report or while a run has just cleared it, the
        // saved selection stays as it was. With rows but none checked, an empty list is stored and
        // PrinterSelectionSaved records that "nothing" was chosen rather than leaving the USB
        // default.
        if (selectedKeys.Count > 0 || _printersGrid.Rows.Count > 0)
        {
            _settings.SelectedPrinterKeys = selectedKeys;
            _settings.PrinterSelectionSaved = true;
        }
    }

    /// <summary>
    /// Common toolbar and settings button style; AutoSize lets long labels widen the button.
    /// </summary>
    private static void ConfigureButton(Button button, string text, Color backColor)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Height = 36;
        // The minimum size keeps short labels at the same 120-pixel width and 36-pixel height, and
        // the 10-pixel right margin spaces the buttons inside flow panels.
        button.MinimumSize = new Size(120, 36);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(65, 92, 130);
        button.BackColor = backColor;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        button.Margin = new Padding(0, 0, 10, 0);
        button.Padding = new Padding(12, 0, 12, 0);
    }

    /// <summary>
    /// Fills its layout cell; the placeholder is shown only while the box is empty.
    /// </summary>
    private static void ConfigureTextBox(TextBox textBox, string placeholder)
    {
        textBox.Dock = DockStyle.Fill;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = Color.FromArgb(9, 15, 24);
        textBox.ForeColor = Color.White;
        textBox.Font = new Font("Segoe UI", 10F);
        textBox.PlaceholderText = placeholder;
    }

    /// <summary>
    /// Copies _settings into the settings controls and writes the settings file path into the
    /// status box.
    /// </summary>
    private void LoadSettingsIntoForm()
    {
        _serverUrlBox.Text = _settings.ServerBaseUrl;
        _endpointPathBox.Text = _settings.EndpointPath;
        _apiTokenBox.Text = _settings.ApiToken;
        _autoSendCheckBox.Checked = _settings.AutoSendAfterCollection;
        _scheduledCollectionCheckBox.Checked = _settings.ScheduledCollectionEnabled;
        // A zero or negative interval becomes 5, and the result is clamped to the box range; for
        // example, 0 gives 5, 30 stays 30 and 3000 gives 1440. Assigning outside Minimum..Maximum
        // would throw, so the clamp is required.
        _intervalMinutesBox.Value = Math.Min(
            _intervalMinutesBox.Maximum,
            Math.Max(_intervalMinutesBox.Minimum, _settings.CollectionIntervalMinutes <= 0 ? 5 : _settings.CollectionIntervalMinutes));
        // This text stays until the first settings action replaces it.
        _configStatusBox.Text =
            "Arquivo de configuracao:\r\n" + Program.GetSettingsPath() +
            "\r\n\r\nConfigure o destino e clique em Salvar configuracao.";
    }
    /// <summary>
    /// Wraps a settings action with support logging: a click entry with a snapshot of UI state, an
    /// operational snapshot before and after, completion timing, and a last catch that puts the
    /// error and the log file path into the status box.
    /// </summary>
    private async Task ExecuteConfigButtonAsync(string action, Func<Task> callback)
    {
        var startedAt = Stopwatch.GetTimestamp();
        // The data includes button enabled states and the selection count, which shows in the log
        // whether a click arrived while another action had the buttons disabled.
        CollectorSupportLog.Write(
            action,
            "button-click",
            "Configuration button click received by the UI thread.",
            data: new
            {
                Visible,
                WindowState = WindowState.ToString(),
                DiagnosticRunning = _diagnosticRunning,
                SaveEnabled = _saveSettingsButton.Enabled,
                TestEnabled = _testServerButton.Enabled,
                SendEnabled = _collectAndSendNowButton.Enabled,
                PrinterRows = _printersGrid.Rows.Count,
                SelectedPrinters = GetSelectedPrinterKeysFromGrid().Count
            });
        CollectorSupportLog.WriteOperationalSnapshot(action + "-before", _settings);

        try
        {
            // The callback runs on the UI thread up to its first await; exceptions it throws, from
            // any part, end in the catch below.
            await callback();
            CollectorSupportLog.Write(
                action,
                "button-completed",
                "Configuration button action completed.",
                data: new
                {
                    DurationMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
                    StatusText = _configStatusBox.Text
                });
        }
        catch (Exception exception)
        {
            CollectorSupportLog.Write(
                action,
                "button-unhandled-error",
                "Unhandled error escaped the button action.",
                exception,
                new
                {
                    DurationMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
                    StatusText = _configStatusBox.Text
                });
            // Written after logging, so the status box points the user to the log entry that was
            // just recorded.
            _configStatusBox.Text =
                "Falha inesperada registrada no log tecnico.\r\n\r\n" +
                exception.Message +
                "\r\n\r\nLog: " + CollectorSupportLog.FilePath;
        }
        finally
        {
            // Runs after success or failure and records _settings as it stands after the action,
            // which may be a new object if a save happened.
            CollectorSupportLog.WriteOperationalSnapshot(action + "-after", _settings);
        }
    }

    /// <summary>
    /// Reads the form into a new AppSettings, validates it, writes it to disk, then checks the
    /// supervisor service. It returns false only when validation fails; once the file is written it
    /// returns true even if the service check fails, so callers continue with the saved settings.
    /// </summary>
    private async Task<bool> SaveSettingsFromFormAsync()
    {
        var startedAt = Stopwatch.GetTimestamp();
        CollectorSupportLog.Write(
            "save-settings",
            "start",
            "Reading and validating configuration fields.",
            data: new
            {
                ServerUrl = _serverUrlBox.Text.Trim(),
                EndpointPath = _endpointPathBox.Text.Trim(),
                HasToken = !string.IsNullOrWhiteSpace(_apiTokenBox.Text),
                AutoSend = _autoSendCheckBox.Checked,
                ScheduledCollection = _scheduledCollectionCheckBox.Checked,
                IntervalMinutes = (int)_intervalMinutesBox.Value,
                PrinterRows = _printersGrid.Rows.Count,
                SelectedPrinters = GetSelectedPrinterKeysFromGrid().Count
            });
        // Must run before _settings is replaced, because the new object copies SelectedPrinterKeys
        // and PrinterSelectionSaved from the current one; without it, checkbox changes made since
        // the last save would be lost.
        SaveSelectedPrinterKeysToSettings();
        // A new object rather than in-place edits: any AppSettings property not set here takes its
        // type's initial value. The installation id and the printer selection are copied over
        // explicitly so they survive the save.
        _settings = new AppSettings
        {
            ServerBaseUrl = _serverUrlBox.Text.Trim(),
            ServerConfigured = true,
            EndpointPath = string.IsNullOrWhiteSpace(_endpointPathBox.Text)
                ? "/api/printer-diagnostics"
                : _endpointPathBox.Text.Trim(),
            ApiToken = _apiTokenBox.Text.Trim(),
            CollectorInstallationId = _settings.CollectorInstallationId,
            AutoSendAfterCollection = _autoSendCheckBox.Checked,
            ScheduledCollectionEnabled = _scheduledCollectionCheckBox.Checked,
            CollectionIntervalMinutes = (int)_intervalMinutesBox.Value,
            SelectedPrinterKeys = _settings.SelectedPrinterKeys,
            PrinterSelectionSaved = _settings.PrinterSelectionSaved
        };

        // Validation runs on the new object before anything is written or any button is disabled,
        // so a rejected form leaves the file on disk unchanged.
        var validationError = _settings.Validate();
        if (validationError is not null)
        {
            CollectorSupportLog.Write("save-settings", "validation-failed", validationError);
            _configStatusBox.Text = "Configuracao invalida:\r\n" + validationError;
            // Returned before the try block, so the finally that re-enables the buttons is not
            // involved; they were never disabled on this path.
            return false;
        }

        // The file is written before the service check, so a failed or thrown check still leaves
        // the new settings saved.
        _settings.Save(Program.GetSettingsPath());
        CollectorSupportLog.Write(
            "save-settings",
            "file-written",
            "Settings file written successfully.",
            data: new
            {
                Path = Program.GetSettingsPath(),
                SelectedPrinters = _settings.SelectedPrinterKeys.Count,
                ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds
            });
        // The three action buttons stay disabled during the service check and are re-enabled in
        // the finally block on every path.
        SetConfigButtonsEnabled(false);
        _configStatusBox.Text = "Configuracao gravada.\r\n\r\nValidando a coleta residente do Windows...";
        try
        {
            // The service check runs on the thread pool because ServiceController calls can block;
            // the values are read from _settings before the call.
            var startupResult = await Task.Run(() => ConfigureSupervisorService(
                _settings.ScheduledCollectionEnabled,
                _settings.CollectionIntervalMinutes));
            CollectorSupportLog.Write(
                "save-settings",
                "service-validated",
                startupResult.Message,
                data: new
                {
                    startupResult.Success,
                    ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds
                });
            RefreshResidentStatus();
            // The text is built from two choices: success or not, then whether periodic collection
            // is enabled. For example, enabled with a successful check and 15 minutes, it reports
            // periodic collection set to 15 minute(s), followed by the service message.
            _configStatusBox.Text =
                (startupResult.Success
                    ? "Configuracao salva e servico supervisor validado.\r\n\r\n"
                    : "Configuracao salva. A coleta manual continua disponivel.\r\n\r\n") +
                $"Destino completo:\r\n{_settings.BuildIngestUri()}\r\n\r\n" +
                (_settings.ScheduledCollectionEnabled
                    ? startupResult.Success
                        ? $"Coleta periodica configurada para {_settings.CollectionIntervalMinutes} minuto(s). O helper de sessao permanece na bandeja e o servico supervisiona atualizacoes."
                        : "A coleta periodica esta pendente porque o servico supervisor nao foi validado."
                    : "Coleta periodica desativada.") +
                "\r\n\r\nInicializacao automatica:\r\n" +
                startupResult.Message;
            return true;
        }
        catch (Exception exception)
        {
            // This catch is mainly for failures around the service check, since
            // ConfigureSupervisorService turns its own errors into a result tuple.
            CollectorSupportLog.Write(
                "save-settings",
                "failed",
                "Configuration was saved, but service validation failed.",
                exception,
                new { ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds });
            _configStatusBox.Text =
                "A configuracao foi gravada. A coleta manual continua disponivel, " +
                "mas nao foi possivel validar o servico do Windows." +
                "\r\n\r\n" + exception.Message;
            // True because the settings file was already written; callers such as the test and
            // send actions go on using it.
            return true;
        }
        finally
        {
            SetConfigButtonsEnabled(true);
            CollectorSupportLog.Write(
                "save-settings",
                "finally",
                "Save settings action released the UI buttons.",
                data: new { ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds });
        }
    }

    /// <summary>
    /// Static and free of UI access so it can run under Task.Run. It returns a success flag and a
    /// message instead of throwing, and the interval is used only in the message text.
    /// </summary>
    internal static (bool Success, string Message) ConfigureSupervisorService(
        bool enabled,
        int intervalMinutes = 5)
    {
        // When periodic collection is disabled, the service is not queried or changed; the result
        // is a success with an explanatory message.
        if (!enabled)
        {
            return (
                true,
                "Coleta periodica desativada na configuracao. O servico e o helper permanecem instalados para reativacao administrativa.");
        }

        // Clamps for the message only: 0 or negative is reported as 1 minute(s).
        intervalMinutes = Math.Max(1, intervalMinutes);
        try
        {
            // A failed availability check is returned unchanged, so its message reaches the status
            // box as is.
            var service = Program.EnsureSupervisorServiceAvailable();
            if (!service.Success)
            {
                return service;
            }

            // The status is read again after the availability check; a service that exists but is
            // not Running counts as a failure, and the enum name appears in the message.
            using var controller = new ServiceController(CollectorWindowsService.WindowsServiceName);
            var status = controller.Status;
            if (status != ServiceControllerStatus.Running)
            {
                return (false,
                    $"O servico supervisor esta {status} mesmo depois da validacao administrativa.");
            }

            // Success appends the interval to the service's own message.
            return (true,
                $"{service.Message} O residente coleta a cada {intervalMinutes} minuto(s). Nenhuma tarefa agendada e utilizada.");
        }
        catch (Exception exception)
        {
            // Errors while querying the service, such as a missing service, become a failure
            // tuple, so this method does not throw to its callers.
            return (false, "Nao foi possivel consultar o servico supervisor: " + exception.Message);
        }
    }

    /// <summary>
    /// Shows the resident collector's state in the navigation card from the service status and a
    /// JSON state file in the data directory. It runs on the UI thread every 5 seconds and after
    /// saves and manual collections.
    /// </summary>
    private void RefreshResidentStatus()
    {
        // The interval label is updated first so that it reflects the current settings even when
        // the service query below fails.
        _residentIntervalValue.Text = _settings.ScheduledCollectionEnabled
            ? $"A cada {Math.Max(1, _settings.CollectionIntervalMinutes)} min"
            : "Coleta periodica desativada";

        try
        {
            // A new controller is created on each refresh and disposed at the end, so each read
            // reflects the service's current state.
            using var controller = new ServiceController(CollectorWindowsService.WindowsServiceName);
            // A stopped or pending service shows the enum name, for example "Servico Stopped", and
            // the state file is not read.
            if (controller.Status != ServiceControllerStatus.Running)
            {
                _residentStatusValue.Text = $"Servico {controller.Status}";
                _residentStatusValue.ForeColor = CollectorTheme.Danger;
                return;
            }

            // The file name is fixed; the resident writes it, and its absence while the service
            // runs means no state has been written yet.
            var statePath = Path.Combine(
                Program.GetDataDirectory(),
                "printer-collector-resident-state.json");
            // A missing file is a waiting state rather than an error.
            if (!File.Exists(statePath))
            {
                _residentStatusValue.Text = "Aguardando residente";
                _residentStatusValue.ForeColor = CollectorTheme.Warning;
                return;
            }

            // The whole file is parsed on each refresh; invalid JSON throws and ends in the catch
            // below.
            using var document = JsonDocument.Parse(File.ReadAllText(statePath, Encoding.UTF8));
            var root = document.RootElement;
            // A status that is present but not a string makes GetString throw, which also ends in
            // the catch below.
            var status = root.TryGetProperty("status", out var statusValue)
                ? statusValue.GetString()
                : null;
            // Only numeric values count as an exit code; a number that is not an Int32, such as
            // 1.5, makes GetInt32 throw and falls to the catch.
            int? lastExitCode = root.TryGetProperty("lastExitCode", out var exitCode) &&
                                 exitCode.ValueKind == JsonValueKind.Number
                ? exitCode.GetInt32()
                : null;
            // lastSuccessAt counts only when it is a non-blank string; its value is not parsed as
            // a date.
            var hasLastSuccess = root.TryGetProperty("lastSuccessAt", out var successValue) &&
                                 successValue.ValueKind == JsonValueKind.String &&
                                 !string.IsNullOrWhiteSpace(successValue.GetString());

            // The checks run in order. "collecting" wins over everything else. Next, a non-blank
            // lastSuccessAt with exit code 0 shows as active. Then any other exit code, such as 5,
            // shows "Falha na coleta (5)". Otherwise, for example a success time without an exit
            // code or a 0 exit without a success time, it shows as waiting for the first
            // collection.
            if (string.Equals(status, "collecting", StringComparison.OrdinalIgnoreCase))
            {
                _residentStatusValue.Text = "Coletando agora";
                _residentStatusValue.ForeColor = CollectorTheme.PrimaryHover;
            }
            else if (hasLastSuccess && lastExitCode == 0)
            {
                _residentStatusValue.Text = "Ativa e enviando";
                _residentStatusValue.ForeColor = CollectorTheme.Success;
            }
            else if (lastExitCode is not null and not 0)
            {
                _residentStatusValue.Text = $"Falha na coleta ({lastExitCode})";
                _residentStatusValue.ForeColor = CollectorTheme.Danger;
            }
            else
            {
                _residentStatusValue.Text = "Aguardando primeira coleta";
                _residentStatusValue.ForeColor = CollectorTheme.Warning;
            }
        }
        catch
        {
            // Reached for a missing service, an unreadable or invalid file, and wrongly typed JSON
            // values; all of them show the same danger state.
            _residentStatusValue.Text = "Servico nao validado";
            _residentStatusValue.ForeColor = CollectorTheme.Danger;
        }
    }

    /// <summary>
    /// Saves the form first, then sends a plain GET to the server base address and reports the HTTP
    /// status it gets back.
    /// </summary>
    private async Task TestServerAsync()
    {
        var startedAt = Stopwatch.GetTimestamp();
        CollectorSupportLog.Write("test-server", "start", "Server connectivity test started.");

        // The save also runs the service check and re-enables the buttons in its own finally
        // block; a false result means validation failed, and the test does not start.
        if (!await SaveSettingsFromFormAsync())
        {
            CollectorSupportLog.Write("test-server", "settings-rejected", "Server test did not start because settings validation failed.");
            return;
        }

        // Disabled again because the save just re-enabled them; they stay off until the request
        // finishes.
        SetConfigButtonsEnabled(false);
        _configStatusBox.Text = "Testando comunicacao com o servidor...";

        try
        {
            using var client = CreateHttpClient(_settings);
            // The GET goes to the base URL, not the ingest endpoint. Any HTTP status, including
            // 404 or 500, counts as a reply; only connection errors, an invalid address or the
            // 20-second client timeout reach the catch.
            using var response = await client.GetAsync(_settings.ServerBaseUrl);
            CollectorSupportLog.Write(
                "test-server",
                "http-response",
                "Server connectivity test received an HTTP response.",
                data: new
                {
                    _settings.ServerBaseUrl,
                    HttpStatus = (int)response.StatusCode,
                    Reason = response.ReasonPhrase,
                    ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds
                });
            // Mentions that the ingest endpoint itself is not exercised by this test.
            _configStatusBox.Text =
                $"Servidor respondeu.\r\n\r\nEndereco: {_settings.ServerBaseUrl}\r\n" +
                $"Status HTTP: {(int)response.StatusCode} {response.ReasonPhrase}\r\n\r\n" +
                "Observacao: este teste valida alcance basico do servidor. O envio usa o endpoint configurado.";
        }
        catch (Exception exception)
        {
            CollectorSupportLog.Write(
                "test-server",
                "failed",
                "Server connectivity test failed.",
                exception,
                new
                {
                    _settings.ServerBaseUrl,
                    ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds
                });
            // The hint lists the network-side causes, since this path means no HTTP response
            // arrived at all.
            _configStatusBox.Text =
                "Nao foi possivel conectar ao servidor.\r\n\r\n" +
                "Erro: " + exception.Message +
                "\r\n\r\nVerifique IP, DNS, porta, protocolo HTTP/HTTPS, firewall e redirecionamento.";
        }
        finally
        {
            SetConfigButtonsEnabled(true);
            CollectorSupportLog.Write(
                "test-server",
                "finally",
                "Server test released the UI buttons.",
                data: new { ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds });
        }
    }

    /// <summary>
    /// Runs a complete collect-and-send through Program outside the grid workflow, then shows the
    /// result, the last lines of the automation log, and on success the freshly written report.
    /// </summary>
    private async Task CollectAndSendNowAsync()
    {
        var startedAt = Stopwatch.GetTimestamp();
        CollectorSupportLog.Write(
            "collect-and-send-now",
            "start",
            "Fresh manual collection requested.",
            data: new
            {
                _diagnosticRunning,
                Directory = Program.GetDataDirectory()
            });
        // This first check avoids saving settings when a collection is already running.
        if (_diagnosticRunning)
        {
            CollectorSupportLog.Write(
                "collect-and-send-now",
                "ignored",
                "A collection was already running.");
            return;
        }

        // A false result means validation rejected the form; nothing is collected in that case.
        if (!await SaveSettingsFromFormAsync())
        {
            CollectorSupportLog.Write(
                "collect-and-send-now",
                "settings-rejected",
                "Fresh collection did not start because settings validation failed.");
            return;
        }

        // The flag is set here, after the settings save, and blocks RunDiagnosticAsync until the
        // finally block clears it. A run started while the save was awaited keeps it.
        if (_diagnosticRunning)
        {
            return;
        }

        // From here until the finally block, RunDiagnosticAsync and any repeat of this action
        // return at once.
        _diagnosticRunning = true;
        SetConfigButtonsEnabled(false);
        _configStatusBox.Text =
            "Executando uma coleta nova e enviando ao servidor...\r\n\r\n" +
            "O arquivo antigo nao sera reutilizado.";

        try
        {
            // Task.Run unwraps the returned Task<int>, so exitCode is the integer result; the work
            // runs off the UI thread and resumes here on it.
            var exitCode = await Task.Run(() => Program.CollectAndSendAsync(Program.GetDataDirectory()));
            var logPath = Path.Combine(Program.GetDataDirectory(), "printer-collector-automation.log");
            // Reads the last 8 log lines; the helper turns a missing or unreadable file into a
            // message instead of throwing.
            var logTail = ReadLogTail(logPath, 8);
            CollectorSupportLog.Write(
                "collect-and-send-now",
                "collector-exit",
                "Fresh collect-and-send process returned.",
                data: new
                {
                    ExitCode = exitCode,
                    ExitMessage = GetCollectionExitCodeMessage(exitCode),
                    ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
                    LogPath = logPath,
                    LogTail = logTail
                });

            // Only exit code 0 counts as accepted; every other code goes to the else branch with
            // an explanation.
            if (exitCode == 0)
            {
                _configStatusBox.Text =
                    "Nova coleta enviada e aceita pelo servidor.\r\n\r\n" +
                    $"Concluida em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\r\n" +
                    $"Destino: {_settings.BuildIngestUri()}\r\n\r\n" +
                    logTail;
                // The report is reloaded from the fixed file name only when it exists; otherwise
                // the grid and cards keep showing the previous report.
                var reportPath = Path.Combine(Program.GetDataDirectory(), "printer-diagnostic.json");
                if (File.Exists(reportPath))
                {
                    // Replaces _lastReport so the open buttons point at the new report's paths, if
                    // the JSON contains them.
                    _lastReport = LoadReportFromJson(reportPath);
                    CollectorSupportLog.Write(
                        "collect-and-send-now",
                        "report-loaded",
                        "Fresh report loaded into the UI.",
                        data: new
                        {
                            ReportPath = reportPath,
                            _lastReport.Printers.Count,
                            Selected = Program.ResolveSelectedPrinters(_lastReport, _settings, Program.GetSettingsPath(), true).Count,
                            Counters = _lastReport.Printers.Sum(printer => printer.Counters.Count),
                            Consumables = _lastReport.Printers.Sum(printer => printer.Consumables.Count),
                            Trays = _lastReport.Printers.Sum(printer => printer.Trays.Count)
                        });
                    FillSummary(_lastReport);
                    FillGrid(_lastReport);
                    SetOpenButtonsEnabled(true);
                }
            }
            else
            {
                // Codes 2 to 5 get a specific explanation from GetCollectionExitCodeMessage; any
                // other code gets a generic pointer to the log.
                _configStatusBox.Text =
                    $"A coleta nova nao foi aceita. Codigo operacional: {exitCode}.\r\n\r\n" +
                    GetCollectionExitCodeMessage(exitCode) +
                    "\r\n\r\n" +
                    logTail;
            }
        }
        catch (Exception exception)
        {
            CollectorSupportLog.Write(
                "collect-and-send-now",
                "failed",
                "Fresh collect-and-send action failed.",
                exception,
                new { ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds });
            _configStatusBox.Text =
                "Falha controlada na coleta nova.\r\n\r\n" + exception.Message;
        }
        finally
        {
            // Clearing the flag here, before the buttons come back, lets a toolbar run start again
            // as soon as this action ends, whatever its outcome.
            _diagnosticRunning = false;
            SetConfigButtonsEnabled(true);
            RefreshResidentStatus();
            CollectorSupportLog.Write(
                "collect-and-send-now",
                "finally",
                "Fresh collection released UI state.",
                data: new { ElapsedMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds });
        }
    }

    /// <summary>
    /// Maps the collect-and-send exit codes to messages: 2 invalid server settings, 3 fatal local
    /// error, 4 selected printer missing, 5 rejected by the server. Any other value, including 1
    /// and negatives, gets the generic message.
    /// </summary>
    private static string GetCollectionExitCodeMessage(int exitCode)
    {
        return exitCode switch
        {
            2 => "A configuracao do servidor e invalida.",
            3 => "O diagnostico local terminou com erro fatal.",
            4 => "A impressora selecionada nao foi encontrada; execute o diagnostico e confirme a selecao.",
            5 => "O servidor recusou a remessa. Consulte o retorno registrado no log.",
            _ => "Consulte o log operacional para identificar a etapa que falhou."
        };
    }

    /// <summary>
    /// Returns up to lineCount last lines of a text file joined with newlines, or a message instead
    /// of throwing when the file is missing or cannot be read.
    /// </summary>
    private static string ReadLogTail(string path, int lineCount)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "Log operacional ainda nao foi criado.";
            }

            // ReadLines streams the file, so TakeLast keeps only the final lines in memory; a
            // 3-line file with lineCount 8 returns all 3 lines.
            return string.Join(
                Environment.NewLine,
                File.ReadLines(path).TakeLast(lineCount));
        }
        catch (Exception exception)
        {
            // Read errors, such as the file being locked by a writer, become text for the status
            // box.
            return "Nao foi possivel ler o log operacional: " + exception.Message;
        }
    }

    /// <summary>
    /// Posts the selected part of a report to the ingest endpoint. It accepts a null report and
    /// then loads the last saved JSON from the data directory.
    /// </summary>
    private async Task SendReportAsync(DiagnosticReport? report)
    {
        // This save also writes the form's settings to disk and runs the service check, so an
        // automatic send after a diagnostic does both; a validation failure stops the send.
        if (!await SaveSettingsFromFormAsync())
        {
            return;
        }

        // Uses the report's own JsonPath when there is one, otherwise the default file name in the
        // data directory.
        var jsonPath = report?.JsonPath ?? Path.Combine(Program.GetDataDirectory(), "printer-diagnostic.json");
        // The file must exist even when a report object was passed in, because the path is checked
        // before the report is used.
        if (!File.Exists(jsonPath))
        {
            _configStatusBox.Text = "Arquivo JSON da coleta nao encontrado para envio.";
            return;
        }

        SetConfigButtonsEnabled(false);
        _configStatusBox.Text = "Enviando coleta para o servidor...";

        try
        {
            // A null report is replaced by the saved JSON; a deserialization failure ends in the
            // catch below.
            var sourceReport = report ?? LoadReportFromJson(jsonPath);
            var selectedReport = BuildSelectedReport(sourceReport);
            // With no printer selected, nothing is posted; the finally block still re-enables the
            // buttons after this return.
            if (selectedReport.Printers.Count == 0)
            {
                _configStatusBox.Text =
                    "Nenhuma impressora selecionada para envio.\r\n\r\n" +
                    "Volte para a aba Diagnostico, marque ao menos uma impressora na coluna Enviar e tente novamente.";
                return;
            }

            // The whole trimmed report is serialized with indentation and posted as UTF-8 JSON.
            var json = JsonSerializer.Serialize(selectedReport, new JsonSerializerOptions { WriteIndented = true });
            using var client = CreateHttpClient(_settings);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The client carries the bearer token and agent header from CreateHttpClient and times
            // out after 20 seconds, which surfaces as an exception in the catch.
            using var response = await client.PostAsync(_settings.BuildIngestUri(), content);
            var responseBody = await response.Content.ReadAsStringAsync();
            // Any 2xx status counts as success; either way the body is shown, cut to 2000
            // characters by TrimResponse.
            _configStatusBox.Text = response.IsSuccessStatusCode
                ? $"Coleta enviada com sucesso.\r\nStatus HTTP: {(int)response.StatusCode} {response.ReasonPhrase}\r\n\r\nResposta:\r\n{TrimResponse(responseBody)}"
                : $"O servidor recusou o envio.\r\nStatus HTTP: {(int)response.StatusCode} {response.ReasonPhrase}\r\n\r\nResposta:\r\n{TrimResponse(responseBody)}";
        }
        catch (Exception exception)
        {
            _configStatusBox.Text =
                "Falha ao enviar a coleta.\r\n\r\n" +
                "Erro: " + exception.Message +
                "\r\n\r\nA coleta local permanece salva no JSON para reenvio posterior.";
        }
        finally
        {
            SetConfigButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Reads a saved report with case-insensitive property names; a file containing the JSON
    /// literal null raises InvalidOperationException instead of returning null.
    /// </summary>
    private DiagnosticReport LoadReportFromJson(string jsonPath)
    {
        // A leading byte-order mark character is trimmed in case the text still begins with one,
        // since the parser would reject it.
        var json = File.ReadAllText(jsonPath, Encoding.UTF8).TrimStart('\uFEFF');
        return JsonSerializer.Deserialize<DiagnosticReport>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Nao foi possivel ler o JSON da ultima coleta.");
    }

    /// <summary>
    /// Prepares a report for sending from the current grid state. The order matters: the grid keys
    /// go into _settings first, the selection is resolved from them, and the installation id is
    /// created before the static overload copies it.
    /// </summary>
    private DiagnosticReport BuildSelectedReport(DiagnosticReport report)
    {
        // Records the current checkboxes so ResolveSelectedPrinters sees what the user checked,
        // not the last saved list.
        SaveSelectedPrinterKeysToSettings();
        var selectedPrinters = Program.ResolveSelectedPrinters(report, _settings, Program.GetSettingsPath(), true);
        // Must run before the static overload, which reads CollectorInstallationId from settings;
        // when a new id is created it is saved to disk at once.
        EnsureCollectorInstallationId();
        return BuildSelectedReport(report, selectedPrinters, _settings);
    }

    /// <summary>
    /// Builds a copy of the report holding only the selected printers. Metadata and ProviderResults
    /// are carried over unchanged, while the summary is recomputed from the selected printers; the
    /// installation id and interval come from settings and RealtimeEnabled is false.
    /// </summary>
    internal static DiagnosticReport BuildSelectedReport(DiagnosticReport report, List<PrinterDiagnostic> selectedPrinters, AppSettings settings)
    {
        return new DiagnosticReport
        {
            CollectorVersion = report.CollectorVersion,
            MachineName = report.MachineName,
            UserName = report.UserName,
            CollectorInstallationId = settings.CollectorInstallationId,
            IsAdministrator = report.IsAdministrator,
            CollectionIntervalMinutes = settings.CollectionIntervalMinutes,
            RealtimeEnabled = false,
            StartedAt = report.StartedAt,
            FinishedAt = report.FinishedAt,
            Printers = selectedPrinters,
            ProviderResults = report.ProviderResults,
            FatalError = report.FatalError,
            JsonPath = report.JsonPath,
            LogPath = report.LogPath,
            Summary = Summary.From(selectedPrinters, report.ProviderResults)
        };
    }

    /// <summary>
    /// Creates a new client per call that the caller must dispose, as each caller here does with a
    /// using declaration. It has a 20-second timeout and an agent header.
    /// </summary>
    internal static HttpClient CreateHttpClient(AppSettings settings)
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        // The Authorization header is added only for a non-blank token, so endpoints without
        // authentication receive no bearer header.
        if (!string.IsNullOrWhiteSpace(settings.ApiToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiToken);
        }

        // The agent header carries the assembly version, or "unknown" when none is available.
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";
        client.DefaultRequestHeaders.Add("X-Obrelin-Agent", "WindowsPrinterDiagnostic/" + version);
        return client;
    }

    /// <summary>
    /// Gives this collector a persistent id on first use and keeps it across runs by writing the
    /// settings file.
    /// </summary>
    private string EnsureCollectorInstallationId()
    {
        if (string.IsNullOrWhiteSpace(_settings.CollectorInstallationId))
        {
            // The "N" format gives 32 hex digits without hyphens after the fixed prefix. Save
            // writes the whole _settings object, including selection keys placed in memory by
            // BuildSelectedReport.
            _settings.CollectorInstallationId = $"local-collector-{Guid.NewGuid():N}";
            _settings.Save(Program.GetSettingsPath());
        }

        return _settings.CollectorInstallationId;
    }

    /// <summary>
    /// Formats a response body for the status box: an empty or whitespace body becomes a
    /// placeholder, and long bodies are cut.
    /// </summary>
    private static string TrimResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return "(sem corpo de resposta)";
        }

        // A 5000-character body shows its first 2000 characters plus the truncation marker; a body
        // of exactly 2000 characters is shown whole.
        return response.Length <= 2000 ? response : response[..2000] + "\r\n...(resposta truncada)";
    }

    /// <summary>
    /// Toggles the three settings actions that share _configStatusBox; the open-logs button is not
    /// part of this set.
    /// </summary>
    private void SetConfigButtonsEnabled(bool enabled)
    {
        _saveSettingsButton.Enabled = enabled;
        _testServerButton.Enabled = enabled;
        _collectAndSendNowButton.Enabled = enabled;
    }

    /// <summary>
    /// Toggles the buttons that need a report or grid rows: the three open buttons and the three
    /// selection buttons.
    /// </summary>
    private void SetOpenButtonsEnabled(bool enabled)
    {
        _openJsonButton.Enabled = enabled;
        _openLogButton.Enabled = enabled;
        _openFolderButton.Enabled = enabled;
        _selectUsbButton.Enabled = enabled;
        _selectAllButton.Enabled = enabled;
        _clearSelectionButton.Enabled = enabled;
    }

    /// <summary>
    /// Opens a file or folder through the Windows shell: a folder opens in Explorer and a file
    /// opens with its associated program. A null or blank path does nothing.
    /// </summary>
    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Exceptions from Process.Start are not caught in this method and go to the click handler
        // that called it.
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// True only when the current process token is in the built-in Administrators role; under User
    /// Account Control, an administrator account running without elevation returns false.
    /// </summary>
    internal static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // The principal wraps the identity that the using declaration disposes when the method
        // returns.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
