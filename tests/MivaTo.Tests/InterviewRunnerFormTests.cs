/*
 * Checks InterviewRunnerForm: the start URL it builds from template and company, the host object
 * it registers with WebView2, closing through that host object, and window bounds stored on close.
 * Stored bounds come back on the next instance, or the next instance is centred when they lie
 * mostly off screen. Nested subclasses record what the form passes to InitWebView and keep stored
 * bounds apart per test.
 */
using Microsoft.Web.WebView2.WinForms;
using MivaTo.InterviewRunner;
using Xunit;

namespace MivaTo.Tests;

public class InterviewRunnerFormTests
{
    [Theory]
    [InlineData("Offer Template", "ACME & Co", "https://cloud.example/Interview/RunByTemplateIdentifier?templateIdentifier=Offer+Template&company=ACME+%26+Co")]
    [InlineData(" ", null, "https://cloud.example/Explorer?forceReducedView=true")]
    public void Opens_the_start_url_and_hands_the_host_object_to_page_script(string? template, string? company, string expectedUrl)
    {
        using var form = new RecordingForm("https://cloud.example", template, company);
        WebView2 webView = form.Controls.OfType<WebView2>().Single();

        Assert.Equal(expectedUrl, form.Url);
        Assert.Equal(new Uri(expectedUrl), webView.Source);
        Assert.Same(form.HostObject, webView.CoreWebView2.HostObjects["InterviewRunnerHostObject"]);
    }

    [Fact]
    public void The_host_objects_close_method_closes_the_window()
    {
        // There is no using here because the test expects CloseWindow to dispose the shown form
        // itself.
        var form = new RecordingForm("https://cloud.example");
        form.Show();

        ((InterviewRunnerHostObject)form.HostObject).CloseWindow();

        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void Bounds_saved_by_a_move_come_back_on_the_next_forms_shown()
    {
        var placed = new Rectangle(120, 90, 640, 480);
        // The bounds are set while the first form is shown and are saved as it closes; a new
        // instance of the same type then reads them back.
        ShowAndClose(new PlacementForm(), placed);

        using var next = new PlacementForm();
        ShowNow(next);

        Assert.Equal(placed, next.Bounds);
    }

    [Fact]
    public void Bounds_mostly_off_every_screen_are_not_applied_and_the_form_is_centred()
    {
        ShowAndClose(new OffScreenForm(), new Rectangle(5000, 5000, 640, 480));

        using var next = new OffScreenForm();
        ShowNow(next);

        Rectangle screen = Screen.FromControl(next).WorkingArea;
        // With a working area of 0,0,1920,1040 and a 640×480 form, the expected location is (640,
        // 280).
        Assert.Equal(new Point(screen.X + (screen.Width - next.Width) / 2, screen.Y + (screen.Height - next.Height) / 2), next.Location);
    }

    private static void ShowAndClose(Form form, Rectangle bounds)
    {
        ShowNow(form);
        form.Bounds = bounds;
        Application.DoEvents();
        form.Close();
    }

    private static void ShowNow(Form form)
    {
        form.Show();
        // Several message-loop passes let the Shown handling run before the test inspects the
        // bounds.
        for (int i = 0; i < 10; i++)
            Application.DoEvents();
    }

    private class RecordingForm(string baseUrl, string? template = null, string? company = null) : InterviewRunnerForm(baseUrl, template, company)
    {
        public string Url { get; private set; } = null!;
        public HostObject HostObject { get; private set; } = null!;

        /// <summary>
        /// Records the arguments, then runs the real initialization so the WebView2 state can still
        /// be asserted.
        /// </summary>
        public override Task InitWebView(string url, HostObject hostObject)
        {
            Url = url;
            HostObject = hostObject;
            return base.InitWebView(url, hostObject);
        }
    }

    // Each type keeps its own stored bounds.
    private class PlacementForm() : InterviewRunnerForm("https://cloud.example");

    /// <summary>
    /// Being a separate type, it keeps its off-screen bounds from reaching the PlacementForm test.
    /// </summary>
    private class OffScreenForm : PlacementForm;
}
