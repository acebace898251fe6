using System.Runtime.InteropServices;

namespace MivaTo.InterviewRunner
{
    /// <summary>
    /// Base of the objects that WebViewFormBase hands to page script. WebView2 reaches them over
    /// COM, so they must be COM-visible.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class HostObject
    {
    }
}
