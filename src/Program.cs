/// <summary>
/// Starts Windows Forms on a single-threaded apartment thread and runs MainForm until it closes.
/// </summary>
internal static class Program {
    [STAThread]
    static void Main() {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
