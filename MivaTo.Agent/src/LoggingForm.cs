/*
 * Shows the newest lines of today's log in an always-on-top, read-only text box. A file watcher on
 * the log directory raises change events on a background thread. Each event is marshalled to the
 * UI thread and restarts a 300 ms timer, so a burst of writes causes one reload. The first load
 * happens in OnLoad, and the watcher and timer are released when the form is disposed.
 */
namespace MivaTo.Agent;

public class LoggingForm : Form
{
    private readonly FileSystemWatcher _watcher;
    private readonly System.Windows.Forms.Timer _debounceTimer;
    private System.ComponentModel.IContainer? components;
    private TextBox textBoxLogging = null!;

    public LoggingForm()
    {
        InitializeComponent();
        TopMost = true;
        textBoxLogging.ReadOnly = true;
        textBoxLogging.ScrollBars = ScrollBars.Vertical;
        textBoxLogging.Font = new System.Drawing.Font("Consolas", 9f);

        // Each change restarts this timer, so it fires once, 300 ms after the last change in a
        // burst. The tick stops it, which makes it one-shot.
        _debounceTimer = new System.Windows.Forms.Timer { Interval = 300 };
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            RefreshLog();
        };

        // It watches every .log file in the directory, but a refresh reads only today's file.
        _watcher = new FileSystemWatcher(AppLogger.LogDir, "*.log")
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Changed += OnLogFileChanged;

        Disposed += (_, _) =>
        {
            // Events are turned off first, so no change callback reaches the timer after it is
            // disposed.
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _debounceTimer.Dispose();
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        RefreshLog();
    }

    private void OnLogFileChanged(object sender, FileSystemEventArgs e)
    {
        // Without a window handle, Invoke cannot marshal the call, so the change is ignored.
        if (IsDisposed || !IsHandleCreated)
            return;
        try
        {
            // The form can close between the check and this call. The caught exceptions then drop
            // the event.
            Invoke(() =>
            {
                _debounceTimer.Stop();
                _debounceTimer.Start();
            });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void RefreshLog()
    {
        var todayFile = Path.Combine(AppLogger.LogDir, $"{DateTime.Now:yyyy-MM-dd}.log");
        if (!File.Exists(todayFile))
        {
            textBoxLogging.Text = "(No log entries for today yet.)";
            return;
        }
        try
        {
            string[] lines;
            // FileShare.ReadWrite allows reading while the logger still has the file open for
            // writing. An IOException leaves the previous text on screen.
            using (var fs = new FileStream(todayFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length > 1000)
                lines = lines.Skip(lines.Length - 1000).ToArray();
            textBoxLogging.Text = string.Join(Environment.NewLine, lines);
            // Moving the caret to the end and scrolling keeps the newest line in view.
            textBoxLogging.SelectionStart = textBoxLogging.Text.Length;
            textBoxLogging.ScrollToCaret();
        }
        catch (IOException) { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoggingForm));
        textBoxLogging = new TextBox();
        SuspendLayout();
        // 
        // textBoxLogging
        // 
        textBoxLogging.Dock = DockStyle.Fill;
        textBoxLogging.Location = new System.Drawing.Point(0, 0);
        textBoxLogging.Multiline = true;
        textBoxLogging.Name = "textBoxLogging";
        textBoxLogging.Size = new System.Drawing.Size(1326, 858);
        textBoxLogging.TabIndex = 0;
        // 
        // LoggingForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(12F, 30F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1326, 858);
        Controls.Add(textBoxLogging);
        Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
        Name = "LoggingForm";
        Text = "Log";
        ResumeLayout(false);
        PerformLayout();
    }
}
