/*
 * Reads appsettings.json from beside the executable, falling back to a default PbxConfig when the
 * file is missing or deserializes to null. Then it builds the registry and network session and
 * shows the main window with them and the config path.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace HikariDenwaPbx;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 設定は exe と同じ場所の appsettings.json から読む。ファイルが無ければ既定値で動く。
        var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Case-insensitive, because RegistrarHostSettingsStore also matches keys regardless of case.
        var config = File.Exists(configPath)
            ? JsonSerializer.Deserialize<PbxConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new PbxConfig()
            : new PbxConfig();

        var registry = new KnownNumbersRegistry();
        // The session and the window share the same config instance.
        var session = new PbxNetworkSession(config);
        new MainWindow(config, session, registry, configPath).Show();
    }
}
