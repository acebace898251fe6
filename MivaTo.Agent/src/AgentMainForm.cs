/*
 * Hidden tray window that owns the local HTTP server for the agent's whole lifetime. The
 * constructor builds the tray menu and icon and starts the server. OnLoad hides the form and
 * queues one delayed update check. Closing by the user only hides the form. The Exit menu item
 * sets _realClose before calling Application.Exit, so that close goes through; it also disposes
 * the server, which Dispose does again.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MivaTo.Agent;

public sealed class AgentMainForm : Form
{
    private readonly NotifyIcon _trayIcon;
    private readonly AgentHttpServer _server;
    private readonly int _port;
    /// <summary>
    /// Set only by RealExit, it lets OnFormClosing stop hiding the form and let the close proceed.
    /// </summary>
    private bool _realClose = false;

    private LoggingForm? _loggingForm;

    private static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";

    public AgentMainForm(int port)
    {
        _port = port;
        this.Text = "MivaTo Agent";
        WindowState = FormWindowState.Minimized;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Size = new Size(320, 160);

        ContextMenuStrip menu = new ContextMenuStrip();
        // A disabled first item that serves as a label showing the port.
        menu.Items.Add($"MivaTo Agent  (port {_port})").Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Show Status", StockBitmap(SystemIcons.Information), (_, _) => ShowStatus());
        menu.Items.Add("Show Logs", StockBitmap(SystemIcons.Application), (_, _) => ShowLogs());
        menu.Items.Add("Open Folder", StockBitmap(SystemIcons.WinLogo), (_, _) => OpenDownloadsFolder());
        menu.Items.Add("Check For Updates", StockBitmap(SystemIcons.Shield), async (_, _) =>
            {
                try
                {
                    // Passing the form and manual: true, unlike the silent startup check, which
                    // passes null and false.
                    await UpdateChecker.CheckAsync(this, manual: true);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Unexpected error during update check", ex);
                }
            });
        menu.Items.Add("Exit", StockBitmap(SystemIcons.Error), (_, _) => RealExit());

        _trayIcon = new NotifyIcon
        {
            Text = $"MivaTo Agent :{_port}",
            Icon = new Icon("InstallerIcon.ico"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowStatus();

        _server = new AgentHttpServer(_port);
        _server.Start();

        AppLogger.Info($"Agent started on port {_port}, version {AppVersion}");
        AppLogger.Info("Automatic update check will run once on startup");
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Hides the form even though it starts minimized, so only the tray icon shows.
        this.Hide();
        // Not awaited, so loading finishes first and the check runs five seconds later on its own.
        CheckForUpdateOnStartupAsync();
    }

    private async Task CheckForUpdateOnStartupAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        try
        {
            await UpdateChecker.CheckAsync(null, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Unexpected error during startup update check", ex);
        }
    }    

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is turned into Hide; other close reasons, and any close after
        // RealExit, go through.
        if (!_realClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnFormClosing(e);
        }
    }

    private void ShowLogs()
    {
        // Keeps a single log window and creates a new one only after the old one was closed and
        // disposed.
        if (_loggingForm == null || _loggingForm.IsDisposed)
        {
            _loggingForm = new LoggingForm();
            _loggingForm.Show(this);
        }
        else
        {
            _loggingForm.BringToFront();
            _loggingForm.Activate();
        }
    }

    private void ShowStatus()
    {
        MessageBox.Show($"MivaTo Agent is running.\nVersion: {AppVersion}\nListening on port {_port}.",
            "MivaTo Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static Bitmap StockBitmap(Icon icon)
    {
        return icon.ToBitmap();
    }

    private static void OpenDownloadsFolder()
    {
        string folder = FileHandler.DownloadsFolder;

        // Makes sure the folder exists before Explorer opens it; this does nothing if it is
        // already there.
        Directory.CreateDirectory(folder);
        Process.Start("explorer.exe", folder);
    }

    private void RealExit()
    {
        AppLogger.Info("Agent shutting down by user request");
        // Must be set before Application.Exit, or OnFormClosing could treat the exit as a user
        // close.
        _realClose = true;
        // Hiding the icon first stops it from staying in the tray after the process exits.
        _trayIcon.Visible = false;
        _server.Dispose();
        Application.Exit();
    }

    private void InitializeComponent()
    {

    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon.Dispose();
            _server.Dispose();
            _loggingForm?.Dispose();
        }

        base.Dispose(disposing);
    }
}
