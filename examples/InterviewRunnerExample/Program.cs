using MivaTo.InterviewRunner;

namespace InterviewRunnerExample;

/// <summary>
/// A host program's part: opens the InterviewRunner window on the cloud site.
/// Usage: InterviewRunnerExample.exe cloudBaseUrl [templateIdentifier] [company]
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new InterviewRunnerForm(args[0], args.ElementAtOrDefault(1), args.ElementAtOrDefault(2)));
    }
}
