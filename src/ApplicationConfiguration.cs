namespace AlnoRio.Inventario;

/// <summary>
/// The net48 form of what .NET generates for Windows Forms projects from version 6 on.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
