/*
 * Stands where the .NET 6+ Windows Forms generator writes its ApplicationConfiguration class: on
 * net48 Initialize applies the startup settings that framework has, visual styles and GDI+ text
 * rendering off by default.
 */
namespace Vox4u;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
