/*
 * Hosts the cloud site in a WebView2 control and remembers the window's placement per form type.
 * The constructor builds a start URL from the base address, an optional template identifier and an
 * optional company. It passes that URL, together with a host object whose callback closes this
 * form, to the base class loader. Every move or resize while the form is visible and not minimized
 * writes the bounds as JSON to the registry. The Shown event reads them back and applies them only
 * when more than half the window would fall on one screen.
 */
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Web;

namespace MivaTo.InterviewRunner
{
    public class InterviewRunnerForm : WebViewFormBase
    {
        private IContainer components = null!;
        private WebView2 webView = null!;

        /// <summary>
        /// Gives the base class the designer-created control, which InitWebView reads through this
        /// property.
        /// </summary>
        protected override WebView2 WebView => this.webView;

        protected const string FORMS_SETTINGS_REGISTRY_PATH = @"HKEY_CURRENT_USER\Software\MivaTo\InterviewRunner";

        public string CloudBaseUrl { get; }
        public string TemplateIdentifier { get;  }
        public string Company { get; }

        public InterviewRunnerForm(string cloudBaseUrl, string templateIdentifier = null, string company = null)
        {
            // These handlers are attached at Shown, so the placement made while showing the window
            // (which Mono raises with Visible already true) is not saved over the stored bounds.
            this.Shown += (sender, e) =>
            {
                this.SizeChanged += new EventHandler(OnSizeOrPositionChanged);
                this.LocationChanged += new EventHandler(OnSizeOrPositionChanged);
                RestoreWindowPositioning();
            };

            InitializeComponent();

            string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MivaTo", "InterviewRunner", "WebView2");

            // InitializeComponent sets CreationProperties to null, so the per-user data folder
            // under roaming AppData is assigned afterwards. It must be set before InitWebView
            // assigns Source, which starts the browser initialization that reads it.
            webView.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = userDataFolder,
            };

            this.CloudBaseUrl = cloudBaseUrl;
            this.TemplateIdentifier = templateIdentifier;
            this.Company = company;

            // The close callback is how page script shuts this window.
            InitWebView(this.GetInitUrl(), new InterviewRunnerHostObject { CloseWindowCallback = () => this.Close() });
        }

        private string GetInitUrl()
        {
            // A non-blank template identifier opens that template's interview, e.g. "A B" becomes
            // templateIdentifier=A+B; otherwise the reduced explorer view opens. Both URLs already
            // carry a query string, so the company is appended with an ampersand.
            var url = !string.IsNullOrWhiteSpace(this.TemplateIdentifier)
                ? $"{this.CloudBaseUrl}/Interview/RunByTemplateIdentifier?templateIdentifier={HttpUtility.UrlEncode(this.TemplateIdentifier)}"
                : this.CloudBaseUrl + "/Explorer?forceReducedView=true";

            if (!string.IsNullOrWhiteSpace(this.Company))
            {
                url += $"&company={HttpUtility.UrlEncode(this.Company)}";
            }

            return url;
        }

        /// <summary>
        /// Returns true when at least one single screen shows more than half the rectangle;
        /// overlaps on different screens are not added together. Example: for a 1000x800 rectangle,
        /// a 600x800 overlap gives 480000*100/800000 = 60 and passes, while a 400x800 overlap gives
        /// 40 and fails. A zero-area rectangle counts as 0 and returns false.
        /// </summary>
        protected bool IsRectangleVisible(Rectangle rectangle)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.Bounds.IntersectsWith(rectangle))
                {
                    Rectangle intersection = Rectangle.Intersect(screen.Bounds, rectangle);
                    int intersectionArea = intersection.Width * intersection.Height;
                    int rectangleArea = rectangle.Width * rectangle.Height;
                    int visiblePercentage = (rectangleArea == 0) ? 0 : ((intersectionArea * 100) / rectangleArea);

                    if (visiblePercentage > 50)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected virtual void OnSizeOrPositionChanged(object? sender, EventArgs e)
        {
            // Skipping the minimized or hidden state keeps the last normal bounds in the registry
            // instead of the minimized placement.
            if (this.WindowState == FormWindowState.Minimized || !this.Visible)
            {
                return;
            }

            var formSettings = GetFormSettings();
            SaveFormSettings(formSettings);
        }

        /// <summary>
        /// The key depends on the runtime type, so subclasses keep separate settings.
        /// </summary>
        protected virtual string GetSettingsRegistryKey() => FORMS_SETTINGS_REGISTRY_PATH + this.GetType().FullName;

        protected virtual InterviewRunnerFormSettings GetFormSettings()
        {
            return new InterviewRunnerFormSettings
            {
                Height = this.Height,
                Width = this.Width,
                X = this.Location.X,
                Y = this.Location.Y
            };
        }

        protected virtual void SaveFormSettings(InterviewRunnerFormSettings formSettings)
        {
            // Stores the whole object as one JSON string under the value name "settings",
            // replacing the previous one.
            RegistryHelper.GetRegistryKey(GetSettingsRegistryKey(), false, false)
                .SetValue("settings", JsonConvert.SerializeObject(formSettings));
        }

        protected virtual InterviewRunnerFormSettings? LoadFormSettings()
        {
            InterviewRunnerFormSettings? loadedSettings = null;

            // An absent value, or any failure while reading, casting or parsing, leaves the result
            // null, so callers only check for null.
            try
            {
                string serializedSettings = (string)RegistryHelper.GetRegistryKey(GetSettingsRegistryKey(), false, false).GetValue("settings");
                if (serializedSettings != null)
                {
                    loadedSettings = JsonConvert.DeserializeObject<InterviewRunnerFormSettings>(serializedSettings);
                }
            }
            catch { }

            return loadedSettings;
        }

        protected virtual void RestoreWindowPositioning()
        {
            var loadedSettings = LoadFormSettings();
            // With no stored settings nothing changes; rejected bounds centre the window instead.
            // The window is already placed at Shown, so it is moved rather than given a StartPosition.
            if (loadedSettings != null)
            {
                var desiredFormRectangle = new Rectangle(loadedSettings.X, loadedSettings.Y, loadedSettings.Width, loadedSettings.Height);
                if (IsRectangleVisible(desiredFormRectangle))
                {
                    this.Location = new Point(loadedSettings.X, loadedSettings.Y);
                    this.Width = loadedSettings.Width;
                    this.Height = loadedSettings.Height;
                    this.StartPosition = FormStartPosition.Manual;
                }
                else
                {
                    this.CenterToScreen();
                }
            }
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
            webView = new WebView2();
            ((System.ComponentModel.ISupportInitialize)webView).BeginInit();
            SuspendLayout();
            // 
            // webView
            // 
            webView.AllowExternalDrop = true;
            webView.CreationProperties = null;
            webView.DefaultBackgroundColor = System.Drawing.Color.White;
            webView.Dock = DockStyle.Fill;
            webView.Location = new System.Drawing.Point(0, 0);
            webView.Name = "webView";
            webView.Size = new System.Drawing.Size(998, 777);
            webView.TabIndex = 0;
            webView.ZoomFactor = 1D;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(998, 777);
            Controls.Add(webView);
            Name = "MainForm";
            Text = "Interview Runner";
            ((System.ComponentModel.ISupportInitialize)webView).EndInit();
            ResumeLayout(false);
        }
    }
}
