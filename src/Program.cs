namespace Id56Features.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(CreateMainForm());
    }

    /// <summary>The SELLEVIA server is ID56_SERVER_URL, else the local stand-in.</summary>
    internal static MainForm CreateMainForm() => new(new FeatureServer(new Uri(
        Environment.GetEnvironmentVariable("ID56_SERVER_URL") ?? "http://127.0.0.1:5080/")));
}
