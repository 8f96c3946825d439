namespace MallDrivers;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args) { ApplicationConfiguration.Initialize(); Application.Run(new MainForm()); }
}

/// <summary>
/// What the Windows Forms generator writes on .NET 6 and later, for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
