/*
 * STAND-IN for the Microsoft.Web.WebView2 package (WinForms control and core), compiled into the
 * InterviewRunner only when not building on Windows, where no WebView2 browser runtime exists. It
 * renders no page: setting Source creates the user-data folder, raises
 * CoreWebView2InitializationCompleted once with a CoreWebView2 that keeps each host object under its
 * name, and the control paints the address it was sent to.
 */
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri? _source;

        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        public CoreWebView2? CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1D;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

        public Uri? Source
        {
            get => _source;
            set
            {
                _source = value;
                Text = value?.ToString() ?? "";
                Invalidate();
                if (CoreWebView2 != null)
                    return;
                if (CreationProperties?.UserDataFolder != null)
                    Directory.CreateDirectory(CreationProperties.UserDataFolder);
                CoreWebView2 = new CoreWebView2();
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in (no browser runtime): " + Text, Font, ClientRectangle, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public Dictionary<string, object> HostObjects { get; } = new();

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
    }
}
