namespace MivaTo.InterviewRunner
{
    /// <summary>
    /// Window bounds that InterviewRunnerForm stores as JSON in the registry.
    /// </summary>
    public class InterviewRunnerFormSettings
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
