/*
 * Runs StudioForm as the main window; exactly "--self-test" plus one argument runs SelfTest.Run
 * instead.
 */
namespace Renretor.PhotoStudio;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--self-test") { SelfTest.Run(args[1]); return; }
        Application.Run(new StudioForm());
    }
}
