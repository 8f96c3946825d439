namespace MallDrivers;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args) { ApplicationConfiguration.Initialize(); Application.Run(new MainForm()); }
}
