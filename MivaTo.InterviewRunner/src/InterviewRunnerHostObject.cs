using System.Runtime.InteropServices;

namespace MivaTo.InterviewRunner
{
    /// <summary>
    /// Published to page script as "InterviewRunnerHostObject"; the page calls CloseWindow when it is done.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InterviewRunnerHostObject : HostObject
    {
        public Action CloseWindowCallback { get; set; }

        public void CloseWindow() => CloseWindowCallback?.Invoke();
    }
}
