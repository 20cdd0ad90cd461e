/*
 * Computes once the per-user data folder under roaming application data, using a fallback folder
 * beside the current directory when none is reported.
 */
namespace VelviNex.Shared;

public static class AppConfig
{
    public static string BaseDir { get; }

    static AppConfig()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        if (string.IsNullOrWhiteSpace(appData))
            appData = Path.Combine(Environment.CurrentDirectory, "AppDataFallback");

        BaseDir = Path.Combine(appData, "example_studio", "velvinex");
    }
}
