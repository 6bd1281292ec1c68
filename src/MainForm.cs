/*
 * Main tray window: it builds the dashboard in code, owns the API, printer, PDF, history and
 * update services, and drives sign-in, printer sharing and the print worker. The constructor
 * builds the interface, loads saved credentials and lists printers. Once the window is shown, it
 * checks for updates quietly and signs in if credentials were saved. ConnectAsync logs in and
 * calls StartOrStopAsync, which runs a RemotePrintWorker watched by ObserveWorkerAsync;
 * StopWorkerAsync and DisconnectAsync undo these steps. _connected, _workerCancellation and
 * _workerTask carry this state, and the printer grid's status column decides which printers are
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemotePrint.Server.Infrastructure;
using RemotePrint.Server.Models;
using RemotePrint.Server.Services;

namespace RemotePrint.Server;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Version sent to the update check and shown in the start-up log, footer, About text and
    /// up-to-date message.
    /// </summary>
    private const string AppVersion = "1.0.5";

    private readonly ServerSettings _settings;
    private readonly SettingsStore _settingsStore;
    private readonly AppLogger _logger;
    /// <summary>
    /// Last subscription returned by RefreshServerStatsAsync. It is null until a refresh succeeds
    /// and is kept after disconnecting, so ShowSubscriptionStatus can still show it offline.
    /// </summary>
    private SubscriptionInfo? _subscriptionInfo;
    /// <summary>
    /// Created once per window and shared with every worker started here; _api is disposed during
    /// the real exit in HandleFormClosing.
    /// </summary>
    private readonly RemoteApiClient _api = new();
    private readonly PrinterCatalog _printerCatalog = new();
    private readonly PdfPrintService _pdfPrintService = new();
    private readonly CompletionReceiptStore _receiptStore = new();
    private readonly PrintHistoryStore _historyStore = new();
    private readonly UpdateService _updateService = new();

    /// <summary>
    /// These hold the current Server ID and the plain-text password in memory. LoadCredentials,
    /// ShowLogin, ShowRegister and the password reset write them. Sign-in, printer sync, stats, the
    /// QR code, Logout All and worker start read them.
    /// </summary>
    private readonly TextBox _serverIdTextBox = new();
    private readonly TextBox _passwordTextBox = new();
    private readonly DataGridView _printerGrid = new();
    private readonly DataGridView _jobGrid = new();
    private readonly ListBox _logList = new();
    private readonly Label _statusLabel = new();
    private readonly Label _serverInfoLabel = new();
    private readonly RoundedButton _connectButton = new();
    private readonly RoundedButton _startButton = new();
    private readonly RoundedButton _refreshButton = new();
    private readonly ToolStripMenuItem _loginOrDisconnectMenuItem = new();
    private readonly Label _footerLeftLabel = new();
    private readonly Label _footerRightLabel = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly ContextMenuStrip _trayMenu = new();

    /// <summary>
    /// Non-null while a worker is running or being stopped. UpdateStatusDisplay, StartOrStopAsync,
    /// RestartServerAsync and ShowSettings treat it as the printing-active flag. _workerTask is the
    /// matching task, and ObserveWorkerAsync compares it by reference.
    /// </summary>
    private CancellationTokenSource? _workerCancellation;
    private Task? _workerTask;
    /// <summary>
    /// Becomes true only after LoginAsync succeeds. It is cleared by a failed sign-in, disconnect,
    /// Logout All and a revoked session.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Marks that the real shutdown in HandleFormClosing has begun, so the Close call that handler
    /// makes itself is let through.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set by ExitApplication and by a close the user did not start; without it, closing the window
    /// only hides it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Drops a second update check while one is still awaiting, such as a menu click during the
    /// silent start-up check.
    /// </summary>
    private bool _updateCheckInProgress;
    private readonly TableLayoutPanel _metrics = new();
    /// <summary>
    /// Placeholders that CreateMetricCard replaces through its out parameters in BuildInterface;
    /// the refresh methods write the real card labels through these fields.
    /// </summary>
    private Label _printerMetric = new(), _printerSubtext = new();
    private Label _pendingMetric = new(), _pendingSubtext = new();
    private Label _completedMetric = new(), _completedSubtext = new();
    private Label _remainingMetric = new(), _remainingSubtext = new();
    /// <summary>
    /// 30000 ms, so stats are fetched every 30 seconds while connected. ConnectAsync starts it;
    /// disconnect, Logout All, a revoked session and exit stop it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statsTimer = new() { Interval = 30000 };
    /// <summary>
    /// Ticks every second to refresh the clock and the online text in the footer.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 1000 };

    public MainForm(ServerSettings settings, SettingsStore settingsStore, AppLogger logger)
    {
        _settings = settings;
        _settingsStore = settingsStore;
        _logger = logger;

        Text = "RemotePrint Server";
        BackColor = Color.FromArgb(240, 249, 255);
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Width = 1060;
        Height = 780;
        MinimumSize = new Size(980, 700);
        StartPosition = FormStartPosition.CenterScreen;
        // BuildInterface has to run first, because it creates the grids, labels and cards that the
        // following calls write into.
        BuildInterface();
        // AddLogMessage moves each line onto the UI thread itself, so workers can log from their
        // own threads.
        _logger.MessageWritten += AddLogMessage;
        LoadCredentials();
        // Re-applies the saved choice at every launch, so the Run entry points at the executable
        // that is running now.
        SetAutoStart(_settings.AutoStart);
        RefreshPrinterList();
        _logger.Info($"RemotePrint Server {AppVersion} started.");

        // RefreshServerStatsAsync catches its own errors and returns false, so this async tick
        // does not throw into the message loop. While offline it returns at once.
        _statsTimer.Tick += async (_, _) => await RefreshServerStatsAsync();
        _clockTimer.Tick += (_, _) => UpdateFooterDisplay();
        _clockTimer.Start();
        // Runs after the first display, so dialogs have a visible owner. Auto sign-in needs both a
        // saved Server ID and a saved protected password. If decryption failed in LoadCredentials,
        // the password box is empty and ConnectAsync just asks the user for credentials.
        Shown += async (_, _) =>
        {
            CheckForUpdates(silent: true);
            if (!string.IsNullOrWhiteSpace(_settings.ServerId) && !string.IsNullOrWhiteSpace(_settings.ProtectedPassword))
            {
                await ConnectAsync();
            }
        };
    }

    /// <summary>
    /// Draws two translucent curved shapes at the top-right and bottom-right corners. Coordinates
    /// are fractions of the form size, so at 1060 × 780 the top curve starts at x = 0.35 × 1060 =
    /// 371 and meets the right edge at y = 0.22 × 780 ≈ 172.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath())
        {
            path.AddBezier(Width * 0.35f, 0, Width * 0.65f, Height * 0.15f, Width * 0.85f, 0, Width, Height * 0.22f);
            path.AddLine(Width, Height * 0.22f, Width, 0);
            path.CloseFigure();
            using (var brush = new LinearGradientBrush(new Point(0, 0), new Point(Width, (int)(Height * 0.25f)), Color.FromArgb(140, 224, 242, 254), Color.FromArgb(40, 186, 230, 253)))
            {
                e.Graphics.FillPath(brush, path);
            }
        }
        using (var bg = new GraphicsPath())
        {
            bg.AddBezier(Width * 0.45f, Height, Width * 0.7f, Height * 0.85f, Width * 0.85f, Height, Width, Height * 0.82f);
            bg.AddLine(Width, Height, Width * 0.45f, Height);
            bg.CloseFigure();
            using (var brush = new LinearGradientBrush(new Point(0, (int)(Height * 0.8f)), new Point(Width, Height), Color.FromArgb(30, 186, 230, 253), Color.FromArgb(120, 224, 242, 254)))
            {
                e.Graphics.FillPath(brush, bg);
            }
        }
    }

    private void BuildInterface()
    {
        // Set window icon
        string iconPath = Path.Combine(AppContext.BaseDirectory, "RemotePrint.ico");
        // Without the .ico file the form keeps its default icon, and the brand picture below falls
        // back to that icon.
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        var menu = new MenuStrip
        {
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9F),
            Padding = new Padding(8, 4, 0, 4),
            Renderer = new ToolStripProfessionalRenderer(new RemotePrintColorTable())
        };
        var file = (ToolStripMenuItem)menu.Items.Add("📄 File");
        file.DropDownItems.Add("Check for updates", null, (_, _) => CheckForUpdates());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("Exit", null, (_, _) => ExitApplication());

        var account = (ToolStripMenuItem)menu.Items.Add("👤 Account");
        account.DropDownItems.Add("Register", null, (_, _) => ShowRegister());

        _loginOrDisconnectMenuItem.Text = "Login";
        // Same three-way choice as the header button. When connected it disconnects. When either
        // held credential is blank it opens the sign-in dialog. Otherwise it signs in at once with
        // the held credentials.
        _loginOrDisconnectMenuItem.Click += async (_, _) =>
        {
            if (_connected) await DisconnectAsync();
            else if (string.IsNullOrWhiteSpace(_serverIdTextBox.Text) || string.IsNullOrWhiteSpace(_passwordTextBox.Text))
                ShowLogin();
            else
                await ConnectAsync();
        };
        account.DropDownItems.Add(_loginOrDisconnectMenuItem);
        account.DropDownItems.Add("Profile", null, (_, _) => ShowProfile());
        account.DropDownItems.Add("Forgot Password", null, (_, _) => ShowForgotPassword());

        var printer = (ToolStripMenuItem)menu.Items.Add("🖨 Printer");
        printer.DropDownItems.Add("Refresh List", null, (_, _) => RefreshPrinterList());
        printer.DropDownItems.Add("Printer Properties", null, (_, _) => ShowPrinterProperties());
        printer.DropDownItems.Add("Print History", null, (_, _) => ShowHistory());
        printer.DropDownItems.Add("Printer Settings", null, (_, _) => ShowSettings());

        var help = (ToolStripMenuItem)menu.Items.Add("❓ Help");
        help.DropDownItems.Add("About RemotePrint", null, (_, _) => ShowAbout());
        help.DropDownItems.Add("Open Website", null, (_, _) => OpenWebsite());
        help.DropDownItems.Add("Help & Support", null, (_, _) => ShowSimpleDialog("RemotePrint Help", "Connect with your Server ID and password, select printers to share, then click 'Start printing'. Check for updates from the File menu."));

        // Casts each top-level item to ToolStripMenuItem, which holds for the four menus added
        // above. A separator added at the top level would make this loop throw
        // InvalidCastException.
        foreach (ToolStripMenuItem topItem in menu.Items)
        {
            topItem.Padding = new Padding(10, 4, 10, 4);
            foreach (ToolStripItem subItem in topItem.DropDownItems)
            {
                subItem.Font = new Font("Segoe UI", 9F);
                subItem.Padding = new Padding(8, 5, 8, 5);
            }
        }

        // Five rows in one column: a 74 px header, 78 px metric cards, a 252 px printer panel, the
        // job panel taking the rest, and a 24 px footer. FixedSize growth means the five Add calls
        // below fill every cell, and a sixth control would throw instead of adding a row.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16),
            BackColor = Color.Transparent,
            AutoScroll = true,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 252f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        // WinForms docks the last-added control first. The menu strip, added after the root table,
        // therefore takes the top edge and the table fills what remains.
        Controls.Add(root);
        MainMenuStrip = menu;
        Controls.Add(menu);

        var headerPanel = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = Color.White,
            Padding = new Padding(16, 4, 16, 4),
            Margin = new Padding(0, 0, 0, 10),
            CornerRadius = 10,
            BorderColor = Color.FromArgb(226, 232, 240)
        };

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        // Fixed 340 × 56 block at the left of the header. A 56 px icon column spans both rows,
        // beside a 30 px title row and a subtitle row.
        var brandPanel = new TableLayoutPanel
        {
            Dock = DockStyle.None,
            Location = Point.Empty,
            Size = new Size(340, 56),
            Padding = new Padding(0),
            Margin = new Padding(0),
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        brandPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));
        brandPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        brandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        brandPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var brandIcon = new PictureBox
        {
            Image = File.Exists(iconPath) ? LoadBrandIcon(iconPath) : Icon?.ToBitmap(),
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 8, 0),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        var brandTitle = new Label
        {
            Text = "RemotePrint",
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 58, 138),
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0)
        };
        var brandSubtitle = new Label
        {
            Text = "Print it Anywhere, Securely",
            Font = new Font("Segoe UI", 8F, FontStyle.Regular),
            ForeColor = Color.FromArgb(59, 130, 246),
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(0)
        };

        brandPanel.Controls.Add(brandIcon, 0, 0);
        brandPanel.SetRowSpan(brandIcon, 2);
        brandPanel.Controls.Add(brandTitle, 1, 0);
        brandPanel.Controls.Add(brandSubtitle, 1, 1);

        header.Controls.Add(brandPanel);

        var infoStack = new FlowLayoutPanel
        {
            Dock = DockStyle.None,
            Size = new Size(180, 48),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 0),
            BackColor = Color.Transparent
        };
        _statusLabel.Text = "🔴 Offline";
        _statusLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _statusLabel.ForeColor = Color.FromArgb(71, 85, 105);
        _statusLabel.AutoSize = true;

        _serverInfoLabel.Text = "Server ID: Not Connected";
        _serverInfoLabel.Font = new Font("Segoe UI", 8F);
        _serverInfoLabel.ForeColor = Color.FromArgb(71, 85, 105);
        _serverInfoLabel.AutoSize = true;
        _serverInfoLabel.Margin = new Padding(0, 2, 0, 0);

        infoStack.Controls.Add(_statusLabel);
        infoStack.Controls.Add(_serverInfoLabel);
        header.Controls.Add(infoStack);

        var subscribe = new RoundedButton { Text = "👑 Subscribe", Size = new Size(126, 38), Anchor = AnchorStyles.None, Margin = new Padding(4, 0, 4, 0), CornerRadius = 10 };
        subscribe.ApplyPrimaryStyle();
        subscribe.Click += (_, _) => OpenWebsite("https://remoteprint.example/user/subscription.html");
        header.Controls.Add(subscribe);

        _connectButton.Text = "🔑 Login";
        _connectButton.Size = new Size(128, 38);
        _connectButton.Anchor = AnchorStyles.None;
        _connectButton.Margin = new Padding(2, 0, 0, 0);
        _connectButton.CornerRadius = 10;
        _connectButton.ApplyPrimaryStyle();
        // Chooses its action from _connected and the held credentials, not from its caption, using
        // the same three cases as the Account menu item.
        _connectButton.Click += async (_, _) =>
        {
            if (_connected) await DisconnectAsync();
            else if (string.IsNullOrWhiteSpace(_serverIdTextBox.Text) || string.IsNullOrWhiteSpace(_passwordTextBox.Text)) ShowLogin();
            else await ConnectAsync();
        };
        header.Controls.Add(_connectButton);

        // Lays the header out from right to left. The connect button sits flush right, Subscribe 8
        // px to its left, and the status stack 28 px left of Subscribe but no closer than 18 px to
        // the brand block. At a header width of 1000, the button sits at x = 872, Subscribe at 872
        // − 126 − 8 = 738, and the stack at max(340 + 18, 738 − 180 − 28) = 530.
        void RepositionHeaderControls()
        {
            _connectButton.Location = new Point(Math.Max(0, header.ClientSize.Width - _connectButton.Width), 9);
            subscribe.Location = new Point(Math.Max(0, _connectButton.Left - subscribe.Width - 8), 9);
            infoStack.Location = new Point(Math.Max(brandPanel.Right + 18, subscribe.Left - infoStack.Width - 28), 4);
        }
        // Runs now and on every header resize, since these controls have no anchors and nothing
        // else moves them.
        header.Resize += (_, _) => RepositionHeaderControls();
        RepositionHeaderControls();
        headerPanel.Controls.Add(header);
        root.Controls.Add(headerPanel, 0, 0);

        // Four equal 25 percent columns. Each CreateMetricCard call binds its value and subtext
        // labels to the fields that the refresh methods write.
        _metrics.ColumnCount = 4;
        _metrics.RowCount = 1;
        _metrics.Dock = DockStyle.Fill;
        _metrics.Padding = new Padding(0);
        _metrics.Margin = new Padding(0, 0, 0, 8);
        for (int i = 0; i < 4; i++) _metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        _metrics.Controls.Add(CreateMetricCard("LOCAL PRINTERS", "0", "0 shared", "🖨", Color.FromArgb(239, 246, 255), Color.FromArgb(191, 219, 254), Color.FromArgb(37, 99, 235), Color.FromArgb(30, 58, 138), out _printerMetric, out _printerSubtext), 0, 0);
        _metrics.Controls.Add(CreateMetricCard("PENDING JOBS", "0", "Queued for print", "☰", Color.FromArgb(255, 251, 235), Color.FromArgb(253, 230, 138), Color.FromArgb(245, 158, 11), Color.FromArgb(180, 83, 9), out _pendingMetric, out _pendingSubtext), 1, 0);
        _metrics.Controls.Add(CreateMetricCard("COMPLETED JOBS", "0", "Processed history", "☑", Color.FromArgb(245, 243, 255), Color.FromArgb(221, 214, 254), Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217), out _completedMetric, out _completedSubtext), 2, 0);
        var remainingCard = CreateMetricCard("REMAINING PAGES", "No Plan", "Pages remaining", "📚", Color.FromArgb(236, 253, 245), Color.FromArgb(167, 243, 208), Color.FromArgb(16, 185, 129), Color.FromArgb(4, 120, 87), out _remainingMetric, out _remainingSubtext);
        // WinForms Click does not travel from a child to its parent, so the card's direct children
        // get the same handler as the card.
        remainingCard.Cursor = Cursors.Hand;
        remainingCard.Click += (_, _) => ShowSubscriptionStatus();
        foreach (Control child in remainingCard.Controls)
        {
            child.Cursor = Cursors.Hand;
            child.Click += (_, _) => ShowSubscriptionStatus();
        }
        _metrics.Controls.Add(remainingCard, 3, 0);
        root.Controls.Add(_metrics, 0, 1);

        var printerPanel = new RoundedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10), Margin = new Padding(0, 2, 0, 6), CornerRadius = 0, BorderColor = Color.FromArgb(226, 232, 240) };
        var printerToolbar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 3, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 4) };
        printerToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        printerToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        printerToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var localTitle = new Label { Text = "🖨  Local Printers", Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 0, 0, 0) };
        var qrButton = new RoundedButton { Text = "📱 Generate QR", Size = new Size(115, 30), Margin = new Padding(4, 0, 4, 0) };
        qrButton.Click += (_, _) => ShowConnectionQr();
        qrButton.ApplySecondaryStyle();
        qrButton.CornerRadius = 8;
        _refreshButton.Text = "⟳ Refresh";
        _refreshButton.Size = new Size(92, 30);
        _refreshButton.Margin = new Padding(2, 0, 0, 0);
        _refreshButton.Click += (_, _) => RefreshPrinterList();
        _refreshButton.ApplySecondaryStyle();
        _refreshButton.CornerRadius = 8;

        printerToolbar.Controls.Add(localTitle, 0, 0);
        printerToolbar.Controls.Add(qrButton, 1, 0);
        printerToolbar.Controls.Add(_refreshButton, 2, 0);

        // Column names are the keys that the painting, click and selection code look up. "status"
        // holds "Shared" or "Available" and is what GetSelectedPrinterNames reads. "action" holds
        // "Share" or "Unshare" and UpdatePrinterRow keeps it in step.
        ConfigurePrinterGrid(_printerGrid);
        _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "printer", HeaderText = "Printer Name", FillWeight = 460, MinimumWidth = 140 });
        _printerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "Sharing Status", FillWeight = 140, MinimumWidth = 90 });
        _printerGrid.Columns.Add(new DataGridViewButtonColumn { Name = "action", HeaderText = "Actions", UseColumnTextForButtonValue = false, FillWeight = 100, MinimumWidth = 85, FlatStyle = FlatStyle.Flat });
        // Fires for clicks on the button in the action column; HandlePrinterGridClick ignores the
        // other columns.
        _printerGrid.CellContentClick += HandlePrinterGridClick;
        _printerGrid.CellPainting += HandlePrinterGridCellPainting;
        _printerGrid.ColumnHeaderMouseClick += (_, _) => { };
        
        // The grid is added before its toolbar, so the toolbar docks to the top first and the grid
        // fills the rest; the job panel below uses the same order.
        printerPanel.Controls.Add(_printerGrid);
        printerPanel.Controls.Add(printerToolbar);
        root.Controls.Add(printerPanel, 0, 2);

        var jobPanel = new RoundedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10), Margin = new Padding(0, 2, 0, 4), CornerRadius = 0, BorderColor = Color.FromArgb(226, 232, 240) };
        var jobToolbar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 4, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 4) };
        jobToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        jobToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        jobToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        jobToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var jobsTitle = new Label { Text = "📚  Remote Print Jobs", Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 0, 0, 0) };
        
        _startButton.Text = "⏹ Stop printing";
        _startButton.Size = new Size(125, 30);
        _startButton.Margin = new Padding(4, 0, 4, 0);
        _startButton.CornerRadius = 8;
        _startButton.ApplyDangerStyle();
        // Stays disabled until ConnectAsync succeeds; StopWorkerAsync and ObserveWorkerAsync later
        // re-enable it only while connected.
        _startButton.Enabled = false;
        _startButton.Click += async (_, _) => await StartOrStopAsync();

        var historyButton = new RoundedButton { Text = "📄 Print History", Size = new Size(115, 30), Margin = new Padding(4, 0, 4, 0), CornerRadius = 8 };
        historyButton.Click += (_, _) => ShowHistory();
        historyButton.ApplySecondaryStyle();
        
        var logsButton = new RoundedButton { Text = "⚠️ Logs_Errors", Size = new Size(115, 30), Margin = new Padding(2, 0, 0, 0), CornerRadius = 8 };
        logsButton.Click += (_, _) => ShowLogs();
        logsButton.ApplySecondaryStyle();

        jobToolbar.Controls.Add(jobsTitle, 0, 0);
        jobToolbar.Controls.Add(_startButton, 1, 0);
        jobToolbar.Controls.Add(historyButton, 2, 0);
        jobToolbar.Controls.Add(logsButton, 3, 0);

        // RefreshJobHistoryView rebuilds the rows from the history store. Double-clicking any row
        // opens the full history, not that single job.
        ConfigureGrid(_jobGrid);
        _jobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "time", HeaderText = "Time", FillWeight = 130, MinimumWidth = 120 });
        _jobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "printer", HeaderText = "Target Printer", FillWeight = 160, MinimumWidth = 110 });
        _jobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "document", HeaderText = "Document Name", FillWeight = 250, MinimumWidth = 130 });
        _jobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "pages", HeaderText = "Pages", FillWeight = 50, MinimumWidth = 45 });
        _jobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "Status", FillWeight = 110, MinimumWidth = 90 });
        _jobGrid.CellDoubleClick += (_, _) => ShowHistory();
        _jobGrid.CellPainting += HandleJobGridCellPainting;

        jobPanel.Controls.Add(_jobGrid);
        jobPanel.Controls.Add(jobToolbar);
        root.Controls.Add(jobPanel, 0, 3);

        var footerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

        _footerLeftLabel.Text = $"ⓘ RemotePrint Server v{AppVersion} • Modern Print Spooler";
        _footerLeftLabel.Dock = DockStyle.Fill;
        _footerLeftLabel.Font = new Font("Segoe UI", 8.5F);
        _footerLeftLabel.ForeColor = Color.FromArgb(71, 85, 105);
        _footerLeftLabel.TextAlign = ContentAlignment.MiddleLeft;

        _footerRightLabel.Text = $"🔴 Server Offline   |   🕒 {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        _footerRightLabel.Dock = DockStyle.Fill;
        _footerRightLabel.Font = new Font("Segoe UI", 8.5F);
        _footerRightLabel.ForeColor = Color.FromArgb(71, 85, 105);
        _footerRightLabel.TextAlign = ContentAlignment.MiddleRight;

        footerLayout.Controls.Add(_footerLeftLabel, 0, 0);
        footerLayout.Controls.Add(_footerRightLabel, 1, 0);
        root.Controls.Add(footerLayout, 0, 4);

        // Fills the job grid now that its columns exist; RefreshJobHistoryView returns early when
        // the grid has no columns.
        RefreshJobHistoryView();
        SetupTrayIcon();
        // Minimising hides the window, leaving only the tray icon; RestoreFromTray brings it back.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        Size = new Size(1060, 780);
        MinimumSize = new Size(980, 700);
        UpdateAccountMenu();
        UpdateFooterDisplay();
    }

    private void UpdateAccountMenu()
    {
        _loginOrDisconnectMenuItem.Text = _connected ? "Disconnect" : "Login";
    }

    private void UpdateFooterDisplay()
    {
        string serverStatus = _connected ? "🟢 Server Online" : "🔴 Server Offline";
        _footerRightLabel.Text = $"{serverStatus}   |   🕒 {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
    }


    /// <summary>
    /// Picks the header status by priority. A worker that is running or stopping shows printing
    /// active; otherwise a connection shows connected; otherwise the window shows offline. It also
    /// refreshes the account menu caption and the footer.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        UpdateAccountMenu();
        UpdateFooterDisplay();
        if (_workerCancellation is not null)
        {
            _statusLabel.Text = "🖨 Printing Active";
            _statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
            return;
        }

        if (_connected)
        {
            _statusLabel.Text = "🖨 Connected";
            _statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
            return;
        }

        _statusLabel.Text = "🔴 Server Offline";
        _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
    }

    /// <summary>
    /// Builds one card as a two-column, three-row table. A 46 px icon column spans all rows, beside
    /// an 18 px title row, a 26 px value row and a subtext row taking the rest. The value and
    /// subtext labels come back through out parameters, so callers can update them later.
    /// </summary>
    private static Panel CreateMetricCard(string title, string value, string subtext, string iconGlyph, Color cardBg, Color cardBorder, Color iconBg, Color textColor, out Label valueLabel, out Label subtextLabel)
    {
        var panel = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = cardBg,
            Margin = new Padding(4),
            Padding = new Padding(10, 8, 10, 8),
            CornerRadius = 12,
            BorderColor = cardBorder
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var iconBox = new RoundedPanel { Size = new Size(40, 40), BackColor = iconBg, CornerRadius = 10, BorderColor = Color.Transparent, Margin = new Padding(0, 2, 6, 0) };
        var iconLabel = new Label { Text = iconGlyph, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
        iconBox.Controls.Add(iconLabel);

        var titleLabel = new Label { Text = title.ToUpperInvariant(), Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = textColor, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        valueLabel = new Label { Text = value, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = textColor, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        subtextLabel = new Label { Text = subtext, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5F), ForeColor = textColor, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };

        layout.Controls.Add(iconBox, 0, 0);
        layout.SetRowSpan(iconBox, 3);
        layout.Controls.Add(titleLabel, 1, 0);
        layout.Controls.Add(valueLabel, 1, 1);
        layout.Controls.Add(subtextLabel, 1, 2);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// Asks the .ico file for its 128 × 128 image, or the closest size it holds. ToBitmap makes a
    /// separate Bitmap, so the Icon can be disposed when the method returns.
    /// </summary>
    private static Bitmap LoadBrandIcon(string iconPath)
    {
        using var source = new Icon(iconPath, new Size(128, 128));
        return source.ToBitmap();
    }

    /// <summary>
    /// Same styling as ConfigureGrid, except for 28 px rows instead of 32 px and an empty
    /// header-click handler.
    /// </summary>
    private static void ConfigurePrinterGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ScrollBars = ScrollBars.Vertical;
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeight = 32;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.EnableHeadersVisualStyles = false;
        grid.MultiSelect = false;
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.RowTemplate.Height = 28;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.Font = new Font("Segoe UI", 9F);
        grid.GridColor = Color.FromArgb(241, 245, 249);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(37, 99, 235);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 0, 10, 0);
        grid.DefaultCellStyle.BackColor = Color.White;
        grid.DefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
        grid.DefaultCellStyle.Padding = new Padding(10, 2, 10, 2);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(239, 246, 255);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 247, 255);
        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(239, 246, 255);
        grid.ColumnHeaderMouseClick += (_, _) => { };
    }

    private static void ConfigureGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ScrollBars = ScrollBars.Vertical;
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeight = 32;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.EnableHeadersVisualStyles = false;
        grid.MultiSelect = false;
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.RowTemplate.Height = 32;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.Font = new Font("Segoe UI", 9F);
        grid.GridColor = Color.FromArgb(241, 245, 249);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(37, 99, 235);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 0, 10, 0);
        grid.DefaultCellStyle.BackColor = Color.White;
        grid.DefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
        grid.DefaultCellStyle.Padding = new Padding(10, 2, 10, 2);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(239, 246, 255);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 247, 255);
        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(239, 246, 255);
    }

    /// <summary>
    /// Paints the printer grid by hand. Header cells (row −1) get a horizontal gradient with white
    /// text, centred in the status and action columns. Body cells first paint background, borders
    /// and selection with the content part left out, then draw their own text or badge. Handled is
    /// set so the default content is not drawn over it.
    /// </summary>
    private void HandlePrinterGridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.Graphics is null || e.CellStyle is null || e.CellStyle.Font is null) return;
        
        if (e.RowIndex == -1)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bgBrush = new LinearGradientBrush(e.CellBounds, Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(bgBrush, e.CellBounds);
            }
            var headerText = e.Value?.ToString() ?? string.Empty;
            var align = (_printerGrid.Columns[e.ColumnIndex].Name == "status" || _printerGrid.Columns[e.ColumnIndex].Name == "action") 
                ? TextFormatFlags.HorizontalCenter 
                : TextFormatFlags.Left;
            TextRenderer.DrawText(e.Graphics, headerText, e.CellStyle.Font, e.CellBounds, Color.White, align | TextFormatFlags.VerticalCenter);
            e.Handled = true;
            return;
        }

        if (e.RowIndex < 0) return;

        // Draws a printer glyph 8 px in and the name from 28 px. Colour and weight follow the
        // status cell of the same row, which is why UpdatePrinterRow invalidates the whole row
        // after a change.
        if (_printerGrid.Columns[e.ColumnIndex].Name == "printer")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            
            var iconRect = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top, 18, e.CellBounds.Height);
            var isShared = string.Equals(_printerGrid.Rows[e.RowIndex].Cells["status"].Value?.ToString(), "Shared", StringComparison.OrdinalIgnoreCase);
            var iconColor = isShared ? Color.FromArgb(21, 128, 61) : Color.FromArgb(37, 99, 235);
            TextRenderer.DrawText(e.Graphics, "🖨", e.CellStyle.Font, iconRect, iconColor, TextFormatFlags.VerticalCenter);

            var textRect = new Rectangle(e.CellBounds.Left + 28, e.CellBounds.Top, e.CellBounds.Width - 28, e.CellBounds.Height);
            if (isShared)
            {
                using (var boldFont = new Font(e.CellStyle.Font, FontStyle.Bold))
                {
                    TextRenderer.DrawText(e.Graphics, text, boldFont, textRect, Color.FromArgb(21, 128, 61), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            }
            else
            {
                TextRenderer.DrawText(e.Graphics, text, e.CellStyle.Font, textRect, Color.FromArgb(15, 23, 42), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            e.Handled = true;
        }
        else if (_printerGrid.Columns[e.ColumnIndex].Name == "status")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            var isShared = string.Equals(text, "Shared", StringComparison.OrdinalIgnoreCase);
            
            var bgColor = Color.FromArgb(220, 252, 231);
            var fgColor = Color.FromArgb(22, 101, 52);
            var borderColor = Color.FromArgb(134, 239, 172);
            var displayText = isShared ? "● Shared" : "○ Available";

            if (isShared)
            {
                using (var boldFont = new Font(e.CellStyle.Font, FontStyle.Bold))
                {
                    DrawPillBadge(e.Graphics, e.CellBounds, displayText, bgColor, fgColor, borderColor, boldFont);
                }
            }
            else
            {
                DrawPillBadge(e.Graphics, e.CellBounds, displayText, bgColor, fgColor, borderColor, e.CellStyle.Font);
            }
            e.Handled = true;
        }
        else if (_printerGrid.Columns[e.ColumnIndex].Name == "action")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? "Share";
            var isUnshare = string.Equals(text, "Unshare", StringComparison.OrdinalIgnoreCase);
            
            var buttonBg = isUnshare ? Color.FromArgb(254, 226, 226) : Color.FromArgb(239, 246, 255);
            var buttonFg = isUnshare ? Color.FromArgb(185, 28, 28) : Color.FromArgb(29, 78, 216);
            var borderColor = isUnshare ? Color.FromArgb(252, 165, 165) : Color.FromArgb(191, 219, 254);
            var displayText = isUnshare ? "Unshare" : "🔀 Share";
            
            DrawPillButton(e.Graphics, e.CellBounds, displayText, buttonBg, buttonFg, borderColor, e.CellStyle.Font);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Follows the printer grid's pattern. Headers are gradient-filled, and the three text columns
    /// draw a glyph at 8 px and ellipsised text from 28 px.
    /// </summary>
    private void HandleJobGridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.Graphics is null || e.CellStyle is null || e.CellStyle.Font is null) return;

        if (e.RowIndex == -1)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bgBrush = new LinearGradientBrush(e.CellBounds, Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(bgBrush, e.CellBounds);
            }
            var headerText = e.Value?.ToString() ?? string.Empty;
            TextRenderer.DrawText(e.Graphics, headerText, e.CellStyle.Font, e.CellBounds, Color.White, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.Handled = true;
            return;
        }

        if (e.RowIndex < 0) return;
        var col = _jobGrid.Columns[e.ColumnIndex].Name;
        if (col == "time")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            var iconRect = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top, 18, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, "📅", e.CellStyle.Font, iconRect, Color.FromArgb(37, 99, 235), TextFormatFlags.VerticalCenter);
            var textRect = new Rectangle(e.CellBounds.Left + 28, e.CellBounds.Top, e.CellBounds.Width - 28, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, text, e.CellStyle.Font, textRect, Color.FromArgb(15, 23, 42), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.Handled = true;
        }
        else if (col == "printer")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            var iconRect = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top, 18, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, "🖨", e.CellStyle.Font, iconRect, Color.FromArgb(37, 99, 235), TextFormatFlags.VerticalCenter);
            var textRect = new Rectangle(e.CellBounds.Left + 28, e.CellBounds.Top, e.CellBounds.Width - 28, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, text, e.CellStyle.Font, textRect, Color.FromArgb(15, 23, 42), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.Handled = true;
        }
        else if (col == "document")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            var iconRect = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top, 18, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, "📄", e.CellStyle.Font, iconRect, Color.FromArgb(37, 99, 235), TextFormatFlags.VerticalCenter);
            var textRect = new Rectangle(e.CellBounds.Left + 28, e.CellBounds.Top, e.CellBounds.Width - 28, e.CellBounds.Height);
            TextRenderer.DrawText(e.Graphics, text, e.CellStyle.Font, textRect, Color.FromArgb(15, 23, 42), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.Handled = true;
        }
        else if (col == "status")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var text = e.Value?.ToString() ?? string.Empty;
            
            Color bgColor, fgColor, borderColor;
            string displayText;

            // Badge style is chosen by keyword in this order: COMPLETED or SUCCESS, then PRINTING
            // or RUNNING, then FAILED or ERROR, and otherwise the waiting style. The order settles
            // mixed values, so "COMPLETED_WITH_ERROR" gets the completed badge, and an empty
            // status gets the waiting one.
            if (text.Contains("COMPLETED", StringComparison.OrdinalIgnoreCase) || text.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                bgColor = Color.FromArgb(243, 235, 255);
                fgColor = Color.FromArgb(126, 34, 206);
                borderColor = Color.FromArgb(216, 180, 254);
                displayText = "✓ " + text;
            }
            else if (text.Contains("PRINTING", StringComparison.OrdinalIgnoreCase) || text.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                bgColor = Color.FromArgb(219, 234, 254);
                fgColor = Color.FromArgb(29, 78, 216);
                borderColor = Color.FromArgb(147, 197, 253);
                displayText = "⟳ " + text;
            }
            else if (text.Contains("FAILED", StringComparison.OrdinalIgnoreCase) || text.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                bgColor = Color.FromArgb(254, 226, 226);
                fgColor = Color.FromArgb(185, 28, 28);
                borderColor = Color.FromArgb(252, 165, 165);
                displayText = "✕ " + text;
            }
            else
            {
                bgColor = Color.FromArgb(254, 243, 199);
                fgColor = Color.FromArgb(180, 83, 9);
                borderColor = Color.FromArgb(253, 230, 138);
                displayText = "⏱ " + text;
            }

            DrawPillBadge(e.Graphics, e.CellBounds, displayText, bgColor, fgColor, borderColor, e.CellStyle.Font);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sizes the badge to its text plus 14 px, capped at the cell width minus 10, and at most 22 px
    /// high. It is centred, with a corner radius of half the height for round ends. Text 60 px wide
    /// in a 110 × 32 cell gives a 74 × 22 badge, 18 px from the left and 5 px from the top.
    /// </summary>
    private static void DrawPillBadge(Graphics g, Rectangle cellBounds, string text, Color bg, Color fg, Color border, Font font)
    {
        if (g is null || font is null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var textSize = TextRenderer.MeasureText(text, font);
        int badgeWidth = Math.Min(textSize.Width + 14, cellBounds.Width - 10);
        int badgeHeight = Math.Min(22, cellBounds.Height - 4);
        int bx = cellBounds.Left + (cellBounds.Width - badgeWidth) / 2;
        int by = cellBounds.Top + (cellBounds.Height - badgeHeight) / 2;
        var badgeRect = new Rectangle(bx, by, badgeWidth, badgeHeight);

        using (var path = RoundedButton.CreateRoundedPath(badgeRect, badgeHeight / 2))
        {
            using (var brush = new SolidBrush(bg))
            {
                g.FillPath(brush, path);
                if (border != Color.Transparent)
                {
                    using (var pen = new Pen(border, 1.0f))
                    {
                        g.DrawPath(pen, path);
                    }
                }
                TextRenderer.DrawText(g, text, font, badgeRect, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>
    /// Unlike DrawPillBadge, its size does not follow the text: 78 × 24, or the cell minus 8 and 4
    /// px if smaller, with 6 px corners and no ellipsis.
    /// </summary>
    private static void DrawPillButton(Graphics g, Rectangle cellBounds, string text, Color bg, Color fg, Color border, Font font)
    {
        if (g is null || font is null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int badgeWidth = Math.Min(78, cellBounds.Width - 8);
        int badgeHeight = Math.Min(24, cellBounds.Height - 4);
        int bx = cellBounds.Left + (cellBounds.Width - badgeWidth) / 2;
        int by = cellBounds.Top + (cellBounds.Height - badgeHeight) / 2;
        var badgeRect = new Rectangle(bx, by, badgeWidth, badgeHeight);

        using (var path = RoundedButton.CreateRoundedPath(badgeRect, 6))
        {
            using (var brush = new SolidBrush(bg))
            {
                g.FillPath(brush, path);
                if (border != Color.Transparent)
                {
                    using (var pen = new Pen(border, 1.0f))
                    {
                        g.DrawPath(pen, path);
                    }
                }
                TextRenderer.DrawText(g, text, font, badgeRect, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
        }
    }

    /// <summary>
    /// Flips the clicked row between Shared and Available, updates its button, and copies the
    /// selection into settings. The settings are saved before any network call, so a failed sync
    /// still leaves the choice stored locally. The server is told only while connected.
    /// SyncSharedPrintersAsync catches its own errors, which matters because this handler is async
    /// void.
    /// </summary>
    private async void HandlePrinterGridClick(object? sender, DataGridViewCellEventArgs args)
    {
        if (args.RowIndex < 0) return;
        if (_printerGrid.Columns[args.ColumnIndex].Name == "action")
        {
            var row = _printerGrid.Rows[args.RowIndex];
            var currentlyShared = string.Equals(row.Cells["status"].Value?.ToString(), "Shared", StringComparison.OrdinalIgnoreCase);
            row.Cells["status"].Value = currentlyShared ? "Available" : "Shared";
            UpdatePrinterRow(args.RowIndex);
            SaveSharedPrinterSelection();
            _settingsStore.Save(_settings);
            if (_connected) await SyncSharedPrintersAsync();
        }
    }

    /// <summary>
    /// Sends the server the shared printers that are still installed, matching names without regard
    /// to case, so a shared name with no installed printer is left out. Failures are logged and
    /// shown, and the local selection is not rolled back.
    /// </summary>
    private async Task SyncSharedPrintersAsync()
    {
        try
        {
            var selected = new HashSet<string>(GetSelectedPrinterNames(), StringComparer.OrdinalIgnoreCase);
            var printers = _printerCatalog.GetInstalledPrinters()
                .Where(printer => selected.Contains(printer.Name))
                .Select(printer => new PrinterRegistration { Name = printer.Name, IsDefault = printer.IsDefault })
                .ToList();
            await _api.SyncPrintersAsync(new PrinterSyncRequest
            {
                ServerId = _settings.ServerId,
                Password = _passwordTextBox.Text,
                Printers = printers
            });
            _logger.Info($"Shared printer list synchronized immediately ({printers.Count} printer(s)).");
        }
        catch (Exception exception)
        {
            _logger.Error("Could not synchronize the shared printer list: " + exception.Message);
            MessageBox.Show(this, "The printer selection was saved locally, but could not be synchronized with RemotePrint.\n\n" + exception.Message, "Printer sync failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Keeps the action caption and row colour in line with the status cell; out-of-range indexes
    /// are ignored.
    /// </summary>
    private void UpdatePrinterRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _printerGrid.Rows.Count) return;
        var row = _printerGrid.Rows[rowIndex];
        var isShared = string.Equals(row.Cells["status"].Value?.ToString(), "Shared", StringComparison.OrdinalIgnoreCase);
        row.Cells["action"].Value = isShared ? "Unshare" : "Share";
        row.DefaultCellStyle.ForeColor = isShared ? Color.FromArgb(21, 128, 61) : Color.FromArgb(15, 23, 42);
        _printerGrid.InvalidateRow(rowIndex);
    }

    private void RefreshJobHistoryView()
    {
        if (_jobGrid.IsDisposed || _jobGrid.Columns.Count == 0) return;
        _jobGrid.Rows.Clear();
        
        // Takes the last eight entries of GetAll and reverses them, so the final stored entry
        // appears at the top.
        var history = _historyStore.GetAll().TakeLast(8).Reverse();
        foreach (var item in history)
        {
            // Zero pages show as a blank cell, and the status is upper-cased for display.
            _jobGrid.Rows.Add(
                item.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                item.Printer,
                item.Document,
                item.Pages == 0 ? string.Empty : item.Pages.ToString(),
                item.Status.ToUpperInvariant()
            );
        }
    }

    /// <summary>
    /// Passed to the worker as its history callback, so it may run off the UI thread. The entry is
    /// stored first, even when the window is gone, and the grid refresh is posted to the UI thread
    /// when needed.
    /// </summary>
    private void RecordHistory(PrintJobHistoryEntry item)
    {
        _historyStore.Add(item);
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke(new Action(RefreshJobHistoryView));
        else RefreshJobHistoryView();
    }

    /// <summary>
    /// Shows the tray icon at once. Without the .ico file it falls back to the window icon, then to
    /// the system application icon. Double-click and Open Dashboard both restore the window.
    /// </summary>
    private void SetupTrayIcon()
    {
        string iconPath = Path.Combine(AppContext.BaseDirectory, "RemotePrint.ico");
        _trayIcon.Text = "RemotePrint";
        if (File.Exists(iconPath))
        {
            _trayIcon.Icon = new Icon(iconPath);
        }
        else
        {
            _trayIcon.Icon = Icon ?? SystemIcons.Application;
        }
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayMenu.Renderer = new ToolStripProfessionalRenderer(new RemotePrintColorTable());
        _trayMenu.Font = new Font("Segoe UI", 9F);
        _trayMenu.ShowImageMargin = false;
        _trayMenu.Items.Add("Open Dashboard", null, (_, _) => RestoreFromTray());
        _trayMenu.Items.Add("Connection Status", null, (_, _) => ShowConnectionStatus());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Print History", null, (_, _) => ShowHistory());
        _trayMenu.Items.Add("Error / Logs", null, (_, _) => ShowLogs());
        _trayMenu.Items.Add("Settings", null, (_, _) => ShowSettings());
        _trayMenu.Items.Add("Check for Updates", null, (_, _) => CheckForUpdates());
        // Stops the worker and starts a new one through RestartServerAsync.
        _trayMenu.Items.Add("Restart Server", null, async (_, _) => await RestartServerAsync());
        _trayMenu.Items.Add("Disconnect", null, async (_, _) => await DisconnectAsync());
        _trayMenu.Items.Add("Help & Support", null, (_, _) => ShowSimpleDialog("RemotePrint Help", "Connect with your Server ID and password, select printers to share, then start printing."));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Exit", null, (_, _) => ExitApplication());
        foreach (ToolStripItem item in _trayMenu.Items) item.Padding = new Padding(10, 5, 10, 5);
        _trayIcon.ContextMenuStrip = _trayMenu;
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        FormClosing -= HandleFormClosing;
        FormClosing += HandleFormClosing;
    }

    /// <summary>
    /// Show alone brings back a window that was hidden while minimised still minimised, so the
    /// state is reset to Normal and the window activated.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ShowConnectionStatus()
    {
        MessageBox.Show(this, $"Server ID: {_serverIdTextBox.Text}\nStatus: {(_connected ? "Connected" : "Offline")}\nPrinters Selected: {GetSelectedPrinterNames().Count}", "RemotePrint", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// StopWorkerAsync clears _workerCancellation, so the StartOrStopAsync that follows takes its
    /// start branch and launches a new worker. When offline, this only stops the worker.
    /// </summary>
    private async Task RestartServerAsync()
    {
        if (_workerCancellation is not null) await StopWorkerAsync();
        if (_connected) await StartOrStopAsync();
    }

    /// <summary>
    /// The flag is set before Close, so HandleFormClosing runs the real shutdown instead of hiding
    /// to the tray.
    /// </summary>
    private void ExitApplication()
    {
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// Modal sign-in form filled in with the held credentials; Enter acts as Sign In. On OK the
    /// trimmed ID and the password, exactly as typed, replace the held ones. ConnectAsync then
    /// starts without being awaited and reports its own errors.
    /// </summary>
    private void ShowLogin()
    {
        using var dialog = new Form { Text = "Sign In - RemotePrint", Size = new Size(460, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var title = new Label { Text = "Welcome Back", Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(25, 18), AutoSize = true };
        var sub = new Label { Text = "Enter your RemotePrint account credentials to connect.", Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(25, 44), AutoSize = true };
        var server = new TextBox { Text = _serverIdTextBox.Text, Location = new Point(150, 80), Width = 260 };
        var password = new TextBox { Text = _passwordTextBox.Text, Location = new Point(150, 122), Width = 260, UseSystemPasswordChar = true };
        var login = new RoundedButton { Text = "Sign In", Location = new Point(150, 170), Width = 110, Height = 34 };
        login.ApplyPrimaryStyle();
        var register = new RoundedButton { Text = "Register", Location = new Point(25, 224), Width = 100, Height = 34 };
        register.ApplySecondaryStyle();
        // Close gives this dialog a Cancel result, so no sign-in follows once the register dialog
        // has been dealt with.
        register.Click += (_, _) => { dialog.Close(); ShowRegister(); };
        var forgot = new RoundedButton { Text = "Forgot Password", Location = new Point(135, 224), Width = 135, Height = 34 };
        forgot.ApplySecondaryStyle();
        forgot.Click += (_, _) => { dialog.Close(); ShowForgotPassword(); };
        var cancel = new RoundedButton { Text = "Cancel", Location = new Point(330, 224), Width = 80, Height = 34, DialogResult = DialogResult.Cancel };
        cancel.ApplySecondaryStyle();
        login.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(server.Text) || string.IsNullOrWhiteSpace(password.Text))
            {
                MessageBox.Show(dialog, "Enter Server ID and password.", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        dialog.Controls.AddRange(new Control[] { title, sub, new Label { Text = "Server ID", Location = new Point(25, 83), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, server, new Label { Text = "Password", Location = new Point(25, 125), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, password, login, register, forgot, cancel });
        ApplyDialogTheme(dialog);
        dialog.AcceptButton = login;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _serverIdTextBox.Text = server.Text.Trim();
            _passwordTextBox.Text = password.Text;
            _ = ConnectAsync();
        }
    }

    /// <summary>
    /// Shown when the server reports the account active on another PC. Logout All ends the sessions
    /// through the API, stops the local worker, marks this window offline and signs in again. If
    /// that sign-in reports an active session again, ConnectAsync opens this dialog once more.
    /// </summary>
    private void ShowSessionConflict()
    {
        using var dialog = new Form
        {
            Text = "Server ID Already Active",
            ClientSize = new Size(500, 220),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var title = new Label { Text = "Account Active Elsewhere", Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(24, 20), Size = new Size(450, 30) };
        var body = new Label { Text = "This RemotePrint account is active on another PC. Choose Logout All to end all active sessions and sign in on this PC.", Font = new Font("Segoe UI", 9.5F), ForeColor = Color.FromArgb(71, 85, 105), Location = new Point(24, 58), Size = new Size(450, 76) };
        var logoutAll = new RoundedButton { Text = "Logout All", Size = new Size(122, 36), Location = new Point(220, 155) };
        logoutAll.ApplyDangerStyle();
        var close = new RoundedButton { Text = "Close", Size = new Size(92, 36), Location = new Point(352, 155), DialogResult = DialogResult.Cancel };
        close.ApplySecondaryStyle();
        logoutAll.Click += async (_, _) =>
        {
            // Both buttons stay disabled during the request, so Logout All cannot be sent twice;
            // after a failure they return only while the dialog still exists.
            logoutAll.Enabled = close.Enabled = false;
            try
            {
                await _api.LogoutAllAsync(_serverIdTextBox.Text.Trim(), _passwordTextBox.Text);
                await StopWorkerAsync();
                // Resetting here as well lets the window show an offline state while the new
                // sign-in runs.
                _statsTimer.Stop();
                _connected = false;
                _connectButton.Text = "Connect";
                _connectButton.ApplyPrimaryStyle();
                _startButton.Enabled = false;
                _statusLabel.Text = "🔴 Signing in...";
                _logger.Info("All RemotePrint Server sessions were logged out.");
                dialog.Close();
                await ConnectAsync();
            }
            catch (Exception exception)
            {
                _logger.Error("Could not log out all RemotePrint sessions: " + exception.Message);
                MessageBox.Show(dialog, exception.Message, "Logout All Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (!dialog.IsDisposed)
                {
                    logoutAll.Enabled = close.Enabled = true;
                }
            }
        };
        dialog.Controls.AddRange(new Control[] { title, body, logoutAll, close });
        dialog.AcceptButton = logoutAll;
        dialog.CancelButton = close;
        ApplyDialogTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Registers an account and stores the result without signing in. The email must pass
    /// IsValidEmail, the name must be 4 to 64 letters, digits, hyphens or underscores, and the
    /// password at least 8 characters. "print-room_01" passes; "abc" fails on length.
    /// </summary>
    private void ShowRegister()
    {
        using var dialog = CreateAccountDialog("Register Server Account", new Size(500, 340));
        var email = AddInput(dialog, "Email ID", 35, 40);
        var serverName = AddInput(dialog, "Server Name", 78, 40);
        var password = AddInput(dialog, "Password", 121, 40, secret: true);
        var status = AddStatusLabel(dialog, 170);
        status.Height = 45;

        var clear = new RoundedButton { Text = "Clear", Location = new Point(25, 245), Size = new Size(90, 34) };
        clear.ApplySecondaryStyle();
        clear.Click += (_, _) =>
        {
            email.Clear();
            serverName.Clear();
            password.Clear();
            status.Text = string.Empty;
            email.Focus();
        };
        var submit = new RoundedButton { Text = "Register", Location = new Point(335, 245), Size = new Size(110, 34) };
        submit.ApplyPrimaryStyle();
        submit.Click += async (_, _) =>
        {
            var cleanEmail = email.Text.Trim();
            var cleanServerName = serverName.Text.Trim();
            if (!IsValidEmail(cleanEmail))
            {
                MessageBox.Show(dialog, "Enter a valid email address.", "Register", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // \A and \z anchor the whole string; $ would also match before a final newline and let
            // a trailing newline through.
            if (!System.Text.RegularExpressions.Regex.IsMatch(cleanServerName, @"\A[A-Za-z0-9_-]{4,64}\z") || password.Text.Length < 8)
            {
                MessageBox.Show(dialog, "Enter a Server ID / Name with 4-64 letters, numbers, hyphens, or underscores, and a password of at least 8 characters.", "Register", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled during the request so a second click cannot register twice; the finally
            // block re-enables it while the dialog object still exists.
            submit.Enabled = false;
            status.Text = "Registering account...";
            try
            {
                // Success needs HTTP 200 or 201 and a JSON "ok" that is literally true. The ID
                // saved is the server's server_name, else its server_id, else what was typed. The
                // password is stored in protected form through SettingsStore.ProtectPassword.
                var (statusCode, body) = await _api.PostJsonAsync("api/register", new { email = cleanEmail, server_name = cleanServerName, password = password.Text });
                if ((statusCode == System.Net.HttpStatusCode.OK || statusCode == System.Net.HttpStatusCode.Created)
                    && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    var createdServerName = GetJsonString(body, "server_name");
                    if (string.IsNullOrWhiteSpace(createdServerName)) createdServerName = GetJsonString(body, "server_id");
                    _serverIdTextBox.Text = string.IsNullOrWhiteSpace(createdServerName) ? cleanServerName : createdServerName;
                    _passwordTextBox.Text = password.Text;
                    _settings.Email = cleanEmail;
                    _settings.ServerId = _serverIdTextBox.Text;
                    _settings.ProtectedPassword = SettingsStore.ProtectPassword(password.Text);
                    _settingsStore.Save(_settings);
                    MessageBox.Show(dialog, "Account created successfully for " + cleanEmail + ".", "Register", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    dialog.Close();
                    return;
                }
                // On failure the server's error text is shown, or the numeric status code when
                // there is none.
                status.Text = GetJsonString(body, "error");
                if (string.IsNullOrWhiteSpace(status.Text)) status.Text = $"Registration failed (HTTP {(int)statusCode}).";
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { if (!dialog.IsDisposed) submit.Enabled = true; }
        };
        var cancel = new RoundedButton { Text = "Cancel", Location = new Point(235, 245), Size = new Size(85, 34), DialogResult = DialogResult.Cancel };
        cancel.ApplySecondaryStyle();

        dialog.Controls.AddRange(new Control[] { email, serverName, password, status, clear, submit, cancel });
        ApplyDialogTheme(dialog);
        dialog.AcceptButton = submit; dialog.CancelButton = cancel;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Three steps, gated by enabling controls. Generate OTP unlocks the code field and Verify;
    /// Verify unlocks the password fields and Reset; Reset sends the token from Verify together
    /// with the new password. The handlers share resetToken through the closure, and it is cleared
    /// after a failed verify or a successful reset.
    /// </summary>
    private void ShowForgotPassword()
    {
        using var dialog = CreateAccountDialog("Forgot Password Recovery", new Size(520, 440));
        var email = AddInput(dialog, "Registered Email", 38, 42);
        var otp = AddInput(dialog, "Email OTP", 82, 42);
        var newPassword = AddInput(dialog, "New Password", 126, 42, secret: true);
        var confirmPassword = AddInput(dialog, "Confirm Password", 170, 42, secret: true);
        var status = AddStatusLabel(dialog, 220);

        var verify = new RoundedButton { Text = "Verify OTP", Location = new Point(155, 330), Width = 100, Height = 34, Enabled = false };
        var reset = new RoundedButton { Text = "Reset Password", Location = new Point(260, 330), Width = 120, Height = 34, Enabled = false };
        var request = new RoundedButton { Text = "Generate OTP", Location = new Point(25, 330), Width = 120, Height = 34 };
        var cancel = new RoundedButton { Text = "Cancel", Location = new Point(390, 330), Width = 80, Height = 34, DialogResult = DialogResult.Cancel };
        var resetToken = string.Empty;

        otp.Enabled = false;
        newPassword.Enabled = false;
        confirmPassword.Enabled = false;
        request.ApplyPrimaryStyle();
        verify.ApplyPrimaryStyle();
        reset.ApplyPrimaryStyle();
        cancel.ApplySecondaryStyle();

        request.Click += async (_, _) =>
        {
            if (!IsValidEmail(email.Text.Trim()))
            {
                MessageBox.Show(dialog, "Enter a valid registered email.", "Forgot Password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Stays disabled after a successful send and comes back only after a failure.
            request.Enabled = false;
            status.Text = "Sending OTP code...";
            try
            {
                var (statusCode, body) = await _api.PostJsonAsync("api/forgot-password", new { email = email.Text.Trim() });
                if (statusCode == System.Net.HttpStatusCode.OK && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    otp.Enabled = true;
                    verify.Enabled = true;
                    request.Text = "Resend OTP";
                    status.Text = "OTP code sent to email. Enter code below.";
                }
                else
                {
                    status.Text = GetApiError(body, statusCode, "Could not send OTP.");
                    request.Enabled = true;
                }
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                request.Enabled = true;
            }
        };

        verify.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(otp.Text))
            {
                MessageBox.Show(dialog, "Enter the OTP sent to your email.", "Forgot Password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            verify.Enabled = false;
            status.Text = "Verifying OTP code...";
            try
            {
                var (statusCode, body) = await _api.PostJsonAsync("api/forgot-password/verify", new { email = email.Text.Trim(), otp = otp.Text.Trim() });
                resetToken = GetJsonString(body, "reset_token");
                // A token is accepted only with HTTP 200, ok true and exactly 64 hexadecimal
                // characters. A token of 63 characters, or one containing "g", sends the user back
                // to Verify.
                if (statusCode == System.Net.HttpStatusCode.OK && body.TryGetProperty("ok", out var ok)
                    && ok.ValueKind == JsonValueKind.True && resetToken.Length == 64 && resetToken.All(Uri.IsHexDigit))
                {
                    newPassword.Enabled = true;
                    confirmPassword.Enabled = true;
                    reset.Enabled = true;
                    status.Text = "OTP verified. Choose your new password.";
                }
                else
                {
                    resetToken = string.Empty;
                    status.Text = GetApiError(body, statusCode, "Invalid or expired OTP.");
                    verify.Enabled = true;
                }
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                verify.Enabled = true;
            }
        };

        reset.Click += async (_, _) =>
        {
            if (newPassword.Text.Length < 8 || newPassword.Text != confirmPassword.Text)
            {
                MessageBox.Show(dialog, "Enter matching passwords with at least 8 characters.", "Forgot Password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            reset.Enabled = false;
            status.Text = "Resetting password...";
            try
            {
                var (statusCode, body) = await _api.PostJsonAsync("api/forgot-password/reset", new { reset_token = resetToken, new_password = newPassword.Text });
                if (statusCode == System.Net.HttpStatusCode.OK && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    // A successful reset saves the email and the protected new password and
                    // replaces the held password, but does not sign in.
                    _settings.Email = email.Text.Trim();
                    _passwordTextBox.Text = newPassword.Text;
                    _settings.ProtectedPassword = SettingsStore.ProtectPassword(newPassword.Text);
                    _settingsStore.Save(_settings);
                    status.Text = "Password reset successfully. You can now sign in.";
                    resetToken = string.Empty;
                    reset.Enabled = false;
                }
                else
                {
                    status.Text = GetApiError(body, statusCode, "Could not reset password.");
                    reset.Enabled = true;
                }
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                reset.Enabled = true;
            }
        };

        dialog.Controls.AddRange(new Control[] { email, otp, newPassword, confirmPassword, status, request, verify, reset, cancel });
        ApplyDialogTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Themes the empty form at once. Controls added later are themed only by a second
    /// ApplyDialogTheme call, which ShowRegister, ShowForgotPassword and ShowConnectionQr make
    /// after adding theirs.
    /// </summary>
    private Form CreateAccountDialog(string title, Size size)
    {
        var dialog = new Form { Text = title, Size = size, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        ApplyDialogTheme(dialog);
        return dialog;
    }

    /// <summary>
    /// Themes a dialog and, recursively, its nested controls. Buttons are restyled by caption:
    /// Cancel, Later, Close and Clear become secondary, Logout All becomes danger, and any other
    /// caption becomes primary, overriding the style the caller set. Each button is made at least
    /// 34 px high, so renaming a button can change its style.
    /// </summary>
    private void ApplyDialogTheme(Control parent)
    {
        if (parent is Form form)
        {
            form.Icon = Icon ?? SystemIcons.Application;
            form.BackColor = Color.FromArgb(248, 250, 252);
            form.Font = new Font("Segoe UI", 9F);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
        }

        foreach (Control child in parent.Controls)
        {
            if (child is RoundedButton btn)
            {
                btn.CornerRadius = 8;
                btn.Height = Math.Max(btn.Height, 34);
                if (btn.Text == "Cancel" || btn.Text == "Later" || btn.Text == "Close" || btn.Text == "Clear")
                {
                    btn.ApplySecondaryStyle();
                }
                else if (btn.Text == "Logout All")
                {
                    btn.ApplyDangerStyle();
                }
                else
                {
                    btn.ApplyPrimaryStyle();
                }
            }
            else if (child is TextBox tb)
            {
                tb.BackColor = Color.White;
                tb.ForeColor = Color.FromArgb(15, 23, 42);
                tb.BorderStyle = BorderStyle.FixedSingle;
                tb.Font = new Font("Segoe UI", 9.5F);
            }
            else if (child is ComboBox cb)
            {
                cb.BackColor = Color.White;
                cb.ForeColor = Color.FromArgb(15, 23, 42);
                cb.Font = new Font("Segoe UI", 9.5F);
            }
            else if (child is NumericUpDown nud)
            {
                nud.BackColor = Color.White;
                nud.ForeColor = Color.FromArgb(15, 23, 42);
                nud.Font = new Font("Segoe UI", 9.5F);
            }

            if (child.HasChildren)
            {
                ApplyDialogTheme(child);
            }
        }
    }

    /// <summary>
    /// Puts a bold label at x = 25, 3 px lower than the box, and a 280 px box at x = 175; only the
    /// box is returned.
    /// </summary>
    private static TextBox AddInput(Form form, string label, int top, int height, bool secret = false)
    {
        var text = new TextBox { Location = new Point(175, top), Width = 280, Height = height, UseSystemPasswordChar = secret };
        form.Controls.Add(new Label { Text = label, Location = new Point(25, top + 3), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
        form.Controls.Add(text);
        return text;
    }

    /// <summary>
    /// Spans the client width minus 25 px on each side, is 80 px high, and shows an ellipsis for
    /// text that does not fit.
    /// </summary>
    private static Label AddStatusLabel(Form form, int top)
    {
        var label = new Label { Location = new Point(25, top), Size = new Size(form.ClientSize.Width - 50, 80), ForeColor = Color.FromArgb(225, 29, 72), AutoEllipsis = true };
        form.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// MailAddress also accepts forms with a display name in front of an address in angle brackets;
    /// comparing its Address with the input rejects those, so only a bare address counts. A
    /// FormatException from parsing, or the ArgumentException an empty input gives, means the
    /// input is not valid.
    /// </summary>
    private static bool IsValidEmail(string email)
    {
        try { return new System.Net.Mail.MailAddress(email).Address.Equals(email, StringComparison.OrdinalIgnoreCase); }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Gives an empty string when the body is not an object, the key is missing or the value is not
    /// a JSON string; the result is never null.
    /// </summary>
    private static string GetJsonString(JsonElement body, string key)
    {
        return body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Prefers the server's error text. Otherwise it appends the status code to the fallback, so
    /// "Could not send OTP." with 429 gives "Could not send OTP. (HTTP 429).".
    /// </summary>
    private static string GetApiError(JsonElement body, System.Net.HttpStatusCode status, string fallback)
    {
        var error = GetJsonString(body, "error");
        return string.IsNullOrWhiteSpace(error) ? $"{fallback} (HTTP {(int)status})." : error;
    }

    /// <summary>
    /// Shows the saved email and Server ID at once. When an ID and password are held, it refreshes
    /// them from the server after the dialog appears. The profile may sit under "profile" or be the
    /// body itself. The email is read from email, user_email or registered_email in that order, and
    /// an email that is found is saved to settings.
    /// </summary>
    private void ShowProfile()
    {
        using var dialog = CreateAccountDialog("Account Profile", new Size(450, 260));
        var details = new Label { Location = new Point(24, 24), Size = new Size(390, 112), Text = GetProfileText(_settings.Email), Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(15, 23, 42), TextAlign = ContentAlignment.TopLeft };
        var status = new Label { Location = new Point(24, 142), Size = new Size(390, 24), ForeColor = Color.FromArgb(100, 116, 139), AutoEllipsis = true };
        var close = new RoundedButton { Text = "Close", Location = new Point(325, 175), Size = new Size(90, 34), DialogResult = DialogResult.OK };
        close.ApplySecondaryStyle();
        dialog.Controls.AddRange(new Control[] { details, status, close });
        dialog.AcceptButton = close;
        dialog.CancelButton = close;

        if (!string.IsNullOrWhiteSpace(_settings.ServerId) && !string.IsNullOrWhiteSpace(_passwordTextBox.Text))
        {
            status.Text = "Refreshing profile...";
            dialog.Shown += async (_, _) =>
            {
                try
                {
                    var (statusCode, body) = await _api.PostJsonAsync("api/user/profile", new { server_id = _settings.ServerId, password = _passwordTextBox.Text, action = "get" });
                    // The user can close the dialog while the request runs, so the controls are
                    // touched only if the dialog still exists.
                    if (dialog.IsDisposed) return;
                    if (statusCode != System.Net.HttpStatusCode.OK || !body.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    {
                        var error = GetJsonString(body, "error");
                        status.Text = string.IsNullOrWhiteSpace(error) ? $"Showing saved profile (HTTP {(int)statusCode})." : "Refresh error: " + error;
                        return;
                    }
                    var profile = body.TryGetProperty("profile", out var profileElement) && profileElement.ValueKind == JsonValueKind.Object ? profileElement : body;
                    var email = GetJsonString(profile, "email");
                    if (string.IsNullOrWhiteSpace(email)) email = GetJsonString(profile, "user_email");
                    if (string.IsNullOrWhiteSpace(email)) email = GetJsonString(profile, "registered_email");
                    var serverId = GetJsonString(profile, "server_id");
                    if (string.IsNullOrWhiteSpace(serverId)) serverId = _settings.ServerId;
                    if (!string.IsNullOrWhiteSpace(email)) { _settings.Email = email; _settingsStore.Save(_settings); }
                    details.Text = GetProfileText(string.IsNullOrWhiteSpace(email) ? _settings.Email : email, serverId);
                    status.Text = string.Empty;
                }
                catch (Exception exception) { if (!dialog.IsDisposed) status.Text = "Showing saved profile (" + exception.Message + ")"; }
            };
        }
        else { status.Text = "Showing saved profile details."; }
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Blank values show as "Not available"; a missing serverId falls back to the saved Server ID.
    /// </summary>
    private string GetProfileText(string email, string? serverId = null)
    {
        var displayEmail = string.IsNullOrWhiteSpace(email) ? "Not available" : email;
        var displayServerId = string.IsNullOrWhiteSpace(serverId) ? _settings.ServerId : serverId;
        if (string.IsNullOrWhiteSpace(displayServerId)) displayServerId = "Not available";
        return "Registered Email: " + displayEmail + "\n\nServer ID: " + displayServerId;
    }

    private void ShowConnectionQr()
    {
        // Needs an active connection and held credentials; otherwise it only explains why no code
        // is shown.
        if (!_connected || string.IsNullOrWhiteSpace(_settings.ServerId) || string.IsNullOrWhiteSpace(_passwordTextBox.Text))
        {
            MessageBox.Show(this, "Connect to the RemotePrint server before generating its QR code.", "Generate QR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Both values are escaped, so a password "a&b" becomes "a%26b" and cannot split the query.
        // The code uses error-correction level Q and 8 pixels per module.
        var connectionData = "remoteprint://connect?server_id=" + Uri.EscapeDataString(_settings.ServerId)
            + "&password=" + Uri.EscapeDataString(_passwordTextBox.Text);
        using var generator = new QRCoder.QRCodeGenerator();
        using var qrData = generator.CreateQrCode(connectionData, QRCoder.QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new QRCoder.PngByteQRCode(qrData);
        using var imageStream = new MemoryStream(qrCode.GetGraphic(8));
        using var image = Image.FromStream(imageStream);
        using var dialog = CreateAccountDialog("Connect Android Device", new Size(380, 520));
        dialog.StartPosition = FormStartPosition.CenterParent;

        var title = new Label { Text = "Scan with RemotePrint App", Location = new Point(20, 18), Size = new Size(325, 28), Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235), TextAlign = ContentAlignment.MiddleCenter };
        var serverLabel = new Label { Text = "Server ID: " + _settings.ServerId, Location = new Point(20, 55), Size = new Size(325, 24), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        var note = new Label { Text = "This QR code contains server credentials. Do not share or screenshot it.", Location = new Point(20, 84), Size = new Size(325, 42), ForeColor = Color.FromArgb(217, 119, 6), TextAlign = ContentAlignment.MiddleCenter };
        // Image.FromStream needs its stream for as long as the image lives, and the stream is
        // disposed when this method returns. Copying into a new Bitmap detaches the picture, which
        // is disposed when the dialog closes.
        var picture = new PictureBox { Image = new Bitmap(image), Location = new Point(65, 135), Size = new Size(230, 230), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        var close = new RoundedButton { Text = "Close", Location = new Point(135, 395), Width = 100, Height = 34, DialogResult = DialogResult.OK };
        close.ApplySecondaryStyle();
        dialog.FormClosed += (_, _) => picture.Image?.Dispose();
        dialog.Controls.AddRange(new Control[] { title, serverLabel, note, picture, close });
        ApplyDialogTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Fills the pending, completed and remaining-pages cards. It returns false when offline, when
    /// the window is gone, or on an error, which is logged as a warning. The callers are the stats
    /// timer, ConnectAsync and ShowSubscriptionStatus.
    /// </summary>
    private async Task<bool> RefreshServerStatsAsync()
    {
        if (!_connected || IsDisposed) return false;
        try
        {
            var stats = await _api.GetServerStatsAsync(_settings.ServerId, _passwordTextBox.Text);
            if (IsDisposed) return false;
            // The *Jobs fields win when positive, else the short fields are used, and both are
            // floored at 0. PendingJobs 0 with Pending 3 shows 3; PendingJobs 5 shows 5.
            var pending = Math.Max(0, stats.PendingJobs > 0 ? stats.PendingJobs : stats.Pending);
            var completed = Math.Max(0, stats.CompletedJobs > 0 ? stats.CompletedJobs : stats.Completed);
            _pendingMetric.Text = pending.ToString();
            _completedMetric.Text = completed.ToString();
            _subscriptionInfo = stats.Subscription;
            // A missing subscription, or any status other than "active", shows No Plan. Passing
            // this test means Subscription is not null below. Limited plans show RemainingPages,
            // with null or negative shown as 0.
            if (!string.Equals(stats.Subscription?.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                _remainingMetric.Text = "No Plan";
                _remainingSubtext.Text = "Subscription inactive";
            }
            else if (stats.Subscription.IsUnlimited)
            {
                _remainingMetric.Text = "Unlimited";
                _remainingSubtext.Text = "Active subscription";
            }
            else
            {
                _remainingMetric.Text = Math.Max(0, stats.Subscription.RemainingPages ?? 0).ToString();
                _remainingSubtext.Text = "Pages remaining";
            }
            return true;
        }
        catch (Exception exception)
        {
            _logger.Warning("Could not refresh RemotePrint dashboard stats: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// When connected, it fetches fresh stats first and stops if that fails. When offline, it uses
    /// the last cached subscription, which may come from an earlier session.
    /// </summary>
    private async void ShowSubscriptionStatus()
    {
        if (_connected)
        {
            if (!await RefreshServerStatsAsync())
            {
                ShowSimpleDialog("Subscription Details", "Could not load subscription details from the server. Check your connection and try again.");
                return;
            }
        }
        var subscription = _subscriptionInfo;
        if (!string.Equals(subscription?.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            ShowSimpleDialog("Subscription Details", _connected
                ? "No active subscription was returned for this account.\n\nPlease subscribe to continue remote printing."
                : "Connect to your RemotePrint account to load the latest subscription details.");
            return;
        }
        var expiry = FormatExpiry(subscription.ExpiresAt);
        var plan = string.IsNullOrWhiteSpace(subscription.PlanName) ? "RemotePrint plan" : subscription.PlanName;
        // Unlimited plans show "Unlimited"; others show the page count floored at 0.
        var message = $"Plan Name: {plan}\nStatus: Active\nRemaining Pages: {(subscription.IsUnlimited ? "Unlimited" : Math.Max(0, subscription.RemainingPages ?? 0).ToString())}\nExpiry Date: {expiry}";
        ShowSimpleDialog("Subscription Details", message);
    }

    /// <summary>
    /// Blank means no expiry. A value without an offset is read as UTC and shown in local time in
    /// the current culture. Text that does not parse is shown unchanged.
    /// </summary>
    private static string FormatExpiry(string? expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt)) return "No expiry date set";
        return DateTimeOffset.TryParse(expiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var expiry)
            ? expiry.ToLocalTime().ToString("dd MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : expiresAt;
    }

    private void ShowHistory()
    {
        // Lists every stored entry in reverse store order, one per line, with the time, status,
        // printer, document, pages and any error.
        var items = _historyStore.GetAll().Reverse().ToList();
        var text = items.Count == 0 ? "No print history is available yet." :
            string.Join(Environment.NewLine, items.Select(item => $"{item.Time.ToLocalTime():yyyy-MM-dd HH:mm:ss} | {item.Status.ToUpperInvariant()} | {item.Printer} | {item.Document} | {item.Pages} page(s)" + (string.IsNullOrWhiteSpace(item.Error) ? string.Empty : " | Error: " + item.Error)));
        ShowScrollableTextDialog("Print Job History", text);
    }

    private void ShowLogs()
    {
        // Reads the whole of the newest file AppLogger has written; when there is none yet, a
        // placeholder text is shown.
        var path = _logger.LatestLogFile;
        ShowScrollableTextDialog("RemotePrint Application Logs", path is not null ? File.ReadAllText(path) : "No log file has been created yet.");
    }

    /// <summary>
    /// async void because saving may restart the worker. The saved poll value is clamped to 8 to
    /// 3600 first, because assigning an out-of-range Value to NumericUpDown throws. Minimum and
    /// Maximum are set before Value in the initializer; otherwise the default Maximum of 100 would
    /// reject larger values.
    /// </summary>
    private async void ShowSettings()
    {
        using var dialog = new Form { Text = "Printer Settings", Size = new Size(500, 300), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var pollInput = new NumericUpDown { Minimum = 8, Maximum = 3600, Value = Math.Clamp(_settings.JobPollSeconds, 8, 3600), Location = new Point(250, 35), Width = 130 };
        var printerInput = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 78), Width = 210 };
        printerInput.Items.Add("(Windows default)");
        foreach (var printer in _printerCatalog.GetInstalledPrinters()) printerInput.Items.Add(printer.Name);
        // Index 0 stands for the Windows default and is saved as an empty string. A saved printer
        // that is no longer installed gives −1 and falls back to index 0.
        var selectedPrinterIndex = string.IsNullOrWhiteSpace(_settings.DefaultPrinter) ? 0 : printerInput.Items.IndexOf(_settings.DefaultPrinter);
        printerInput.SelectedIndex = selectedPrinterIndex >= 0 ? selectedPrinterIndex : 0;
        var startupCheckbox = new CheckBox { Text = "Start RemotePrint automatically with Windows", Checked = _settings.AutoStart, Location = new Point(30, 130), AutoSize = true, Font = new Font("Segoe UI", 9F) };
        var save = new RoundedButton { Text = "Save Settings", Location = new Point(250, 180), Width = 140, Height = 34, DialogResult = DialogResult.OK };
        save.ApplyPrimaryStyle();
        dialog.Controls.AddRange(new Control[] { new Label { Text = "Job Poll Interval (seconds)", Location = new Point(30, 38), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, pollInput, new Label { Text = "Fallback Printer", Location = new Point(30, 81), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, printerInput, startupCheckbox, save });
        ApplyDialogTheme(dialog);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _settings.JobPollSeconds = (int)pollInput.Value;
            _settings.DefaultPrinter = printerInput.SelectedIndex == 0 ? string.Empty : printerInput.SelectedItem?.ToString() ?? string.Empty;
            _settings.AutoStart = startupCheckbox.Checked;
            _settingsStore.Save(_settings);
            // Updates the registry right away instead of waiting for the next launch.
            SetAutoStart(startupCheckbox.Checked);
            _logger.Info($"Settings saved - job poll interval = {_settings.JobPollSeconds} seconds; fallback printer = {(_settings.DefaultPrinter.Length == 0 ? "Windows default" : _settings.DefaultPrinter)}.");
            // The worker takes the poll interval and fallback printer when it is built, so a
            // running worker is stopped and started again to pick up the new values.
            if (_workerCancellation is not null)
            {
                try { await StopWorkerAsync(); await StartOrStopAsync(); }
                catch (Exception exception) { _logger.Error("Printing could not restart with the updated settings: " + exception.Message); MessageBox.Show(this, exception.Message, "RemotePrint Server", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }

    /// <summary>
    /// Writes or removes the "RemotePrint" value under the current user's Run key, which launches
    /// the quoted executable path with --background. Removing a missing value is not an error, and
    /// failures are only logged.
    /// </summary>
    private void SetAutoStart(bool enabled)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled) key?.SetValue("RemotePrint", $"\"{Environment.ProcessPath}\" --background");
            else key?.DeleteValue("RemotePrint", throwOnMissingValue: false);
        }
        catch (Exception exception)
        {
            _logger.Warning("Auto-start setting could not be updated: " + exception.Message);
        }
    }

    private void ShowPrinterProperties()
    {
        if (_printerGrid.CurrentRow == null) { MessageBox.Show(this, "Select a printer first.", "Printer Properties", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        ShowPrinterProperties(_printerGrid.CurrentRow);
    }

    private void ShowPrinterProperties(DataGridViewRow row)
    {
        if (row.Tag is not PrinterListItem printer) { MessageBox.Show(this, "Select a printer first.", "Printer Properties", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Uses the Windows name from the row Tag, not the display text with " (Default)", and
        // strips double quotes so the name cannot end the quoted argument.
        Process.Start(new ProcessStartInfo { FileName = "rundll32.exe", Arguments = "printui.dll,PrintUIEntry /p /n \"" + printer.Name.Replace("\"", string.Empty) + "\"", UseShellExecute = true });
    }

    private void ShowAbout()
    {
        ShowSimpleDialog("About RemotePrint Server", "RemotePrint Server is a modern Windows print-spooler application developed by CalviNo.\n\nIt enables remote print job delivery to local Windows printers seamlessly.\n\nServer version " + AppVersion);
    }

    private void OpenWebsite(string? url = null)
    {
        // Shell execution hands the URL to the default browser.
        Process.Start(new ProcessStartInfo { FileName = url ?? "https://www.remoteprint.example", UseShellExecute = true });
    }

    /// <summary>
    /// async void, used by the menus and at start-up. A null result means there is nothing newer to
    /// offer. Silent mode skips the up-to-date and error boxes, but errors are still logged. The
    /// flag is cleared in finally, so a failed check does not block later ones.
    /// </summary>
    private async void CheckForUpdates(bool silent = false)
    {
        if (_updateCheckInProgress) return;
        _updateCheckInProgress = true;
        try
        {
            var update = await _updateService.CheckAsync(AppVersion);
            if (update is null)
            {
                if (!silent) MessageBox.Show(this, $"RemotePrint {AppVersion} is up to date.", "Check for Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowUpdateDialog(update);
        }
        catch (Exception exception)
        {
            _logger.Error("Update check failed: " + exception.Message);
            if (!silent) MessageBox.Show(this, "Could not check for updates.\n\n" + exception.Message, "Update Check", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _updateCheckInProgress = false; }
    }

    /// <summary>
    /// The Update button works in two phases. Its first click downloads the installer with
    /// progress; on success the path goes into Tag and the caption becomes Install. A failure turns
    /// the caption into Retry, and any caption other than Install downloads again. Controls move
    /// down when release notes are shown.
    /// </summary>
    private void ShowUpdateDialog(UpdateInfo update)
    {
        using var dialog = new Form { Text = "Software Update Available", Size = new Size(520, string.IsNullOrWhiteSpace(update.ReleaseNotes) ? 250 : 340), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
        var title = new Label { Text = "RemotePrint " + update.Version + " is available", Location = new Point(24, 20), Size = new Size(455, 30), Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235) };
        var current = new Label { Text = "Installed version: " + AppVersion, Location = new Point(24, 58), AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) };
        var notes = new TextBox { Text = update.ReleaseNotes, Location = new Point(24, 88), Size = new Size(455, 90), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = !string.IsNullOrWhiteSpace(update.ReleaseNotes) };
        var status = new Label { Location = new Point(24, notes.Visible ? 188 : 100), Size = new Size(455, 36), AutoEllipsis = true };
        var progress = new ProgressBar { Location = new Point(24, notes.Visible ? 224 : 136), Size = new Size(455, 20), Minimum = 0, Maximum = 100 };
        var later = new RoundedButton { Text = "Later", Location = new Point(290, notes.Visible ? 255 : 168), Size = new Size(85, 34), DialogResult = DialogResult.Cancel };
        later.ApplySecondaryStyle();
        var updateButton = new RoundedButton { Text = "Update", Location = new Point(385, notes.Visible ? 255 : 168), Size = new Size(94, 34) };
        updateButton.ApplyPrimaryStyle();
        updateButton.Click += async (_, _) =>
        {
            if (updateButton.Text == "Install")
            {
                try
                {
                    // Runs the installer elevated with silent switches, then closes the dialog and
                    // exits the application. If the elevation prompt is declined, the call throws
                    // and the error appears in the status line.
                    Process.Start(new ProcessStartInfo { FileName = (string)updateButton.Tag!, Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", UseShellExecute = true, Verb = "runas" });
                    _logger.Info("Launching RemotePrint " + update.Version + " installer.");
                    dialog.Close(); ExitApplication();
                }
                catch (Exception exception) { _logger.Error("Update installer could not be started: " + exception.Message); status.Text = "Could not start installer: " + exception.Message; }
                return;
            }
            updateButton.Enabled = false; later.Enabled = false; status.Text = "Downloading RemotePrint " + update.Version + "...";
            // Progress<T> posts to the thread that created it, here the UI thread. With a known
            // total, the bar shows bytes × 100 / total: 512,000 of 2,048,000 bytes gives 25 and
            // "500 / 2,000 KB". With an unknown total the bar switches to marquee.
            var progressReporter = new Progress<(long Bytes, long Total)>(value =>
            {
                if (dialog.IsDisposed) return;
                if (value.Total > 0) { progress.Style = ProgressBarStyle.Continuous; progress.Value = (int)Math.Clamp(value.Bytes * 100L / value.Total, 0L, 100L); status.Text = $"Downloading... {value.Bytes / 1024L:N0} / {value.Total / 1024L:N0} KB"; }
                else { progress.Style = ProgressBarStyle.Marquee; status.Text = $"Downloading... {value.Bytes / 1024L:N0} KB"; }
            });
            try
            {
                var installerPath = await _updateService.DownloadInstallerAsync(update, progressReporter);
                updateButton.Tag = installerPath; updateButton.Text = "Install"; updateButton.Enabled = true; later.Enabled = true;
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 100;
                status.Text = "Download complete. Click Install to upgrade RemotePrint.";
            }
            catch (Exception exception)
            {
                _logger.Error("Update download failed: " + exception.Message);
                status.Text = "Download failed: " + exception.Message;
                updateButton.Text = "Retry"; updateButton.Enabled = true; later.Enabled = true;
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            }
        };
        dialog.Controls.AddRange(new Control[] { title, current, notes, status, progress, later, updateButton });
        ApplyDialogTheme(dialog);
        dialog.CancelButton = later;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// General message dialog. When website is given, an Open Website button is added first, which
    /// the right-to-left flow places at the far right with Close to its left.
    /// </summary>
    private void ShowSimpleDialog(string title, string text, string? website = null)
    {
        using var dialog = new Form { Text = title, Size = new Size(560, 380), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };
        var body = new Label { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.TopLeft, Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(15, 23, 42), Text = text };
        panel.Controls.Add(body);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 4) };
        if (!string.IsNullOrWhiteSpace(website))
        {
            var open = new RoundedButton { Text = "Open Website", AutoSize = true, Height = 34 };
            open.ApplyPrimaryStyle();
            open.Click += (_, _) => OpenWebsite(website);
            actions.Controls.Add(open);
        }
        var close = new RoundedButton { Text = "Close", AutoSize = true, Height = 34, DialogResult = DialogResult.OK };
        close.ApplySecondaryStyle();
        actions.Controls.Add(close);
        dialog.Controls.Add(actions);
        dialog.Controls.Add(panel);
        ApplyDialogTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Read-only, wrapped text in a fixed-width font; Escape closes it through CancelButton.
    /// </summary>
    private void ShowScrollableTextDialog(string title, string text)
    {
        using var dialog = new Form { Text = title, Size = new Size(760, 540), MinimumSize = new Size(560, 360), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = true };
        var textBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Font = new Font("Consolas", 9.5F), Text = text, BackColor = Color.White, ForeColor = Color.FromArgb(15, 23, 42) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 4) };
        var close = new RoundedButton { Text = "Close", AutoSize = true, Height = 34, DialogResult = DialogResult.OK };
        close.ApplySecondaryStyle();
        actions.Controls.Add(close);
        dialog.Controls.Add(actions);
        dialog.Controls.Add(textBox);
        ApplyDialogTheme(dialog);
        dialog.CancelButton = close;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Decryption or format failures are logged and leave the password box empty, so the password
    /// has to be entered again before signing in.
    /// </summary>
    private void LoadCredentials()
    {
        _serverIdTextBox.Text = _settings.ServerId;
        try { _passwordTextBox.Text = SettingsStore.UnprotectPassword(_settings.ProtectedPassword); }
        catch (CryptographicException exception) { _logger.Error("Saved password could not be decrypted. Enter it again. " + exception.Message); }
        catch (FormatException exception) { _logger.Error("Saved password data is invalid. Enter it again. " + exception.Message); }
    }

    /// <summary>
    /// Rebuilds the grid from the installed printers and marks those named in the saved shared
    /// list, comparing names without regard to case. The shared count on the card is the size of
    /// the saved list, including names that match no installed printer.
    /// </summary>
    private void RefreshPrinterList()
    {
        var previouslyShared = new HashSet<string>(_settings.SharedPrinters, StringComparer.OrdinalIgnoreCase);
        var printers = _printerCatalog.GetInstalledPrinters();
        _printerGrid.Rows.Clear();
        foreach (var printer in printers)
        {
            var displayName = printer.IsDefault ? printer.Name + " (Default)" : printer.Name;
            var isShared = previouslyShared.Contains(printer.Name);
            // The row holds the visible name, the status text and the button caption. The default
            // printer's visible name gets " (Default)", while the Tag keeps the real name.
            var rowIndex = _printerGrid.Rows.Add(displayName, isShared ? "Shared" : "Available", isShared ? "Unshare" : "Share");
            _printerGrid.Rows[rowIndex].Tag = new PrinterListItem(displayName, printer.Name);
            UpdatePrinterRow(rowIndex);
        }
        // An empty list is logged as a warning, leaving the grid empty and the card at 0.
        if (printers.Count == 0) _logger.Warning("No Windows printers were found. Install a Windows printer driver and refresh the list.");
        _printerMetric.Text = printers.Count.ToString();
        _printerSubtext.Text = $"{previouslyShared.Count} shared";
    }

    /// <summary>
    /// Signs in with the held credentials and the device ID. The trimmed ID, the protected password
    /// and the shared selection are saved only after LoginAsync succeeds; then the stats timer
    /// starts, stats load, and a worker starts if none is running. The button is re-enabled in
    /// every case.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(_serverIdTextBox.Text) || string.IsNullOrWhiteSpace(_passwordTextBox.Text))
        {
            MessageBox.Show(this, "Enter the Server ID and password from your RemotePrint account.", "RemotePrint Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _connectButton.Enabled = false;
        _statusLabel.Text = "🟡 Connecting...";
        _statusLabel.ForeColor = Color.FromArgb(245, 158, 11);
        try
        {
            // The ID is trimmed, but the password is sent exactly as held.
            await _api.LoginAsync(_serverIdTextBox.Text.Trim(), _passwordTextBox.Text, _settings.DeviceId);
            _settings.ServerId = _serverIdTextBox.Text.Trim();
            _settings.ProtectedPassword = SettingsStore.ProtectPassword(_passwordTextBox.Text);
            SaveSharedPrinterSelection();
            _settingsStore.Save(_settings);
            _connected = true;
            _connectButton.Text = "⏻ Disconnect";
            _connectButton.ApplyDangerStyle();
            _startButton.Enabled = true;
            _statusLabel.Text = "🖨 Printing Active";
            _statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
            _serverInfoLabel.Text = "Server ID: " + _settings.ServerId;
            _serverInfoLabel.ForeColor = Color.FromArgb(71, 85, 105);
            _logger.Info("Server login succeeded.");
            UpdateAccountMenu();
            _statsTimer.Start();
            await RefreshServerStatsAsync();
            // Skipped when a worker already exists, because StartOrStopAsync would stop it.
            if (_workerCancellation is null) await StartOrStopAsync();
        }
        catch (RemoteApiException exception)
        {
            _connected = false;
            _connectButton.Text = "🔑 Login";
            _connectButton.ApplyPrimaryStyle();
            _startButton.Enabled = false;
            _statusLabel.Text = "🔴 Server Offline";
            _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
            _logger.Error("Server login failed: " + exception.Message);
            UpdateAccountMenu();
            // This code opens the conflict dialog, which can sign out all sessions; any other API
            // error is shown as a message.
            if (exception.Code == "SESSION_ALREADY_ACTIVE")
                ShowSessionConflict();
            else
                MessageBox.Show(this, exception.Message, "RemotePrint Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            _connected = false;
            _connectButton.Text = "🔑 Login";
            _connectButton.ApplyPrimaryStyle();
            _startButton.Enabled = false;
            _statusLabel.Text = "🔴 Server Offline";
            _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
            _logger.Error("Could not connect to RemotePrint: " + exception.Message);
            UpdateAccountMenu();
            MessageBox.Show(this, exception.Message, "RemotePrint Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _connectButton.Enabled = true; }
    }

    /// <summary>
    /// Toggles printing: it stops a running worker, otherwise starts one if connected. The
    /// selection method is passed as a delegate, so the worker can ask for the current choice
    /// later, while the poll interval and fallback printer are fixed when the worker is built. The
    /// task goes to ObserveWorkerAsync without being awaited.
    /// </summary>
    private async Task StartOrStopAsync()
    {
        if (_workerCancellation is not null) { await StopWorkerAsync(); return; }
        if (!_connected) return;

        SaveSharedPrinterSelection();
        _settingsStore.Save(_settings);
        // A non-null token source is what marks printing as active for the rest of the form.
        _workerCancellation = new CancellationTokenSource();
        var worker = new RemotePrintWorker(_settings.ServerId, _passwordTextBox.Text, _settings.DeviceId, GetSelectedPrinterNames, _api, _printerCatalog, _pdfPrintService, _receiptStore, _logger, _settings.JobPollSeconds, RecordHistory, _settings.DefaultPrinter);
        _workerTask = worker.RunAsync(_workerCancellation.Token);
        _ = ObserveWorkerAsync(_workerTask);
        _startButton.Text = "⏹ Stop printing";
        _startButton.ApplyDangerStyle();
        _statusLabel.Text = "🖨 Printing Active";
        _statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
    }

    /// <summary>
    /// Stops the worker first, then resets the timer, flags, buttons and header to offline.
    /// StopWorkerAsync re-enables the start button while _connected is still true, so it is
    /// disabled again here.
    /// </summary>
    private async Task DisconnectAsync()
    {
        await StopWorkerAsync();
        _statsTimer.Stop();
        _connected = false;
        _connectButton.Text = "🔑 Login";
        _connectButton.ApplyPrimaryStyle();
        _startButton.Text = "▶ Start printing";
        _startButton.ApplyPrimaryStyle();
        _startButton.Enabled = false;
        _statusLabel.Text = "🔴 Server Offline";
        _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
        _serverInfoLabel.Text = "Server ID: Not Connected";
        _serverInfoLabel.ForeColor = Color.FromArgb(148, 163, 184);
        _logger.Info("Disconnected from RemotePrint.");
        UpdateAccountMenu();
    }

    /// <summary>
    /// Watches one worker task. Cancellation is expected, and any other exception is logged. A
    /// RemoteApiException with code SESSION_REVOKED switches the window to a signed-out state and
    /// offers the session-conflict dialog on the UI thread.
    /// </summary>
    private async Task ObserveWorkerAsync(Task workerTask)
    {
        try { await workerTask; }
        catch (OperationCanceledException) { /* Expected when stopped. */ }
        catch (Exception exception)
        {
            _logger.Error("RemotePrint Server stopped: " + exception.Message);
            if (exception is RemoteApiException { Code: "SESSION_REVOKED" } && !IsDisposed && IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    _connected = false;
                    _statsTimer.Stop();
                    _connectButton.Text = "🔑 Login";
                    _connectButton.ApplyPrimaryStyle();
                    _startButton.Enabled = false;
                    _statusLabel.Text = "🔴 Session ended";
                    _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                    UpdateAccountMenu();
                    ShowSessionConflict();
                }));
            }
        }
        finally
        {
            // Cleanup is posted to the UI thread. A worker that ends by itself while still current
            // is torn down here, and the start button is re-enabled only while connected. A task
            // already cleared by StopWorkerAsync gets no further cleanup.
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    // Ignore observers of a worker that has already been replaced.
                    if (!ReferenceEquals(_workerTask, workerTask)) return;
                    if (_workerCancellation is not null)
                    {
                        _workerCancellation.Dispose();
                        _workerCancellation = null;
                    }
                    _workerTask = null;
                    _startButton.Text = "▶ Start printing";
                    _startButton.ApplyPrimaryStyle();
                    _startButton.Enabled = _connected;
                    UpdateStatusDisplay();
                }));
            }
        }
    }

    /// <summary>
    /// Cancels the current worker and waits for it, ignoring cancellation and logging any other
    /// error, then disposes the token source and clears both fields. The source is copied to a
    /// local first, so the same object is disposed even if the fields change during the await.
    /// Nothing happens when no worker is running.
    /// </summary>
    private async Task StopWorkerAsync()
    {
        var cancellation = _workerCancellation;
        if (cancellation is null) return;
        _startButton.Enabled = false;
        _statusLabel.Text = "🟡 Stopping...";
        _statusLabel.ForeColor = Color.FromArgb(245, 158, 11);
        cancellation.Cancel();
        if (_workerTask is not null)
        {
            try { await _workerTask; }
            catch (OperationCanceledException) { }
            catch (Exception exception) { _logger.Error("Error while stopping RemotePrint Server: " + exception.Message); }
        }
        cancellation.Dispose();
        _workerCancellation = null;
        _workerTask = null;
        _startButton.Text = "▶ Start printing";
        _startButton.ApplyPrimaryStyle();
        _startButton.Enabled = _connected;
        UpdateStatusDisplay();
    }

    /// <summary>
    /// Returns the real printer names of rows whose status text is "Shared", in grid order; rows
    /// without a PrinterListItem tag are skipped.
    /// </summary>
    private IReadOnlyCollection<string> GetSelectedPrinterNames()
    {
        return _printerGrid.Rows.Cast<DataGridViewRow>()
            .Where(row => string.Equals(row.Cells["status"].Value?.ToString(), "Shared", StringComparison.OrdinalIgnoreCase))
            .Select(row => row.Tag as PrinterListItem)
            .Where(printer => printer is not null)
            .Select(printer => printer!.Name)
            .ToList();
    }

    /// <summary>
    /// Replaces the saved list with the grid's current selection; callers save the settings
    /// afterwards.
    /// </summary>
    private void SaveSharedPrinterSelection()
    {
        _settings.SharedPrinters = GetSelectedPrinterNames().ToList();
    }

    /// <summary>
    /// Receives lines from the logger's event on any thread and posts itself to the UI thread. The
    /// list keeps the newest 500 lines, so the 501st removes the oldest, and it scrolls to the last
    /// line.
    /// </summary>
    private void AddLogMessage(string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => AddLogMessage(message))); return; }
        _logList.Items.Add(message);
        while (_logList.Items.Count > 500) _logList.Items.RemoveAt(0);
        _logList.TopIndex = _logList.Items.Count - 1;
    }

    /// <summary>
    /// Closing happens in two passes. A close that the user did not start, such as Windows ending
    /// the session, sets the exit flag. Without the exit flag, closing is cancelled and the window
    /// hides with a 1.5-second tray balloon. With the flag, the first pass cancels the close,
    /// because an async void handler cannot hold it open. It then sets _closing, waits for the
    /// worker, releases the logger subscription, timers, API client and tray, shuts the PDF service
    /// down and calls Close again. That second pass sees _closing and lets the window close.
    /// </summary>
    private async void HandleFormClosing(object? sender, FormClosingEventArgs args)
    {
        if (args.CloseReason != CloseReason.UserClosing) _exitRequested = true;
        if (!_exitRequested)
        {
            args.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(1500, "RemotePrint", "RemotePrint is still running in the system tray.", ToolTipIcon.Info);
            return;
        }
        if (_closing) return;
        args.Cancel = true;
        _closing = true;
        await StopWorkerAsync();
        _logger.MessageWritten -= AddLogMessage;
        _statsTimer.Stop();
        _statsTimer.Dispose();
        _clockTimer.Stop();
        _clockTimer.Dispose();
        _api.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayMenu.Dispose();
        // Runs only after StopWorkerAsync has finished, so the worker is no longer running when
        // the PDF service shuts down.
        PdfPrintService.Shutdown();
        Close();
    }

    /// <summary>
    /// Row Tag that pairs the visible name with the Windows printer name; ToString returns the
    /// visible name.
    /// </summary>
    private sealed record PrinterListItem(string DisplayName, string Name)
    {
        public override string ToString() => DisplayName;
    }
}
