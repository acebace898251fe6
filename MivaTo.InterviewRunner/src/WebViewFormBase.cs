/*
 * Base form that owns the WebView2 loading step and the process-wide startup settings. A subclass
 * overrides WebView to supply its control and then calls InitWebView. InitWebView registers a
 * handler that publishes a host object to page script once the browser core is ready, and then
 * navigates to the URL.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;


namespace MivaTo.InterviewRunner
{
    public class WebViewFormBase : Form
    {
        private IContainer components = null!;

        /// <summary>
        /// Throws unless overridden, so only a subclass that supplies a control can call
        /// InitWebView.
        /// </summary>
        protected virtual WebView2 WebView => throw new NotSupportedException();

        public WebViewFormBase()
        {
            InitializeComponent();
        }

        public virtual Task InitWebView(string url, HostObject hostObject)
        {
            // Attached before Source is set, because setting Source starts the initialization that
            // raises this event. Page script reaches the object by the name
            // "InterviewRunnerHostObject".
            WebView.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                WebView.CoreWebView2.AddHostObjectToScript("InterviewRunnerHostObject", hostObject);
            };

            WebView.Source = new Uri(url);

            // Returns a task that is already complete; loading goes on after the method returns.
            return Task.CompletedTask;
        }

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(WebViewFormBase));
            SuspendLayout();
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(12F, 30F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1363, 856);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "WebViewFormBase";
            Text = "WebViewFormBase";
            ResumeLayout(false);
        }
    }

    public static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before any window is created.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
