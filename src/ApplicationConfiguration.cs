/*
 * Sets up Windows Forms before the first window is made: visual styles on and GDI+ text rendering
 * as the default for controls.
 */
namespace Renretor.PhotoStudio;

internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
