using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// The plug-in's own debug log: one line per step in a file of the plug-in's folder, written only while
/// "show debug info" is on.
/// </summary>
public class PluginLog(RedsysPaymentSettings redsysPaymentSettings, INopFileProvider fileProvider)
{
    public const string SystemName = "Payments.RedsysPayment";

    public const string Folder = "~/Plugins/";

    private static readonly SemaphoreSlim FileGate = new(1, 1);

    private string FilePath => fileProvider.MapPath(Folder + SystemName + "/Logs/debug.log");

    public Task LogMessageAsync(string message) => WriteAsync("INFO", message);

    public Task ErrorsAsync(string message) => WriteAsync("ERROR", message);

    private async Task WriteAsync(string level, string message)
    {
        if (!redsysPaymentSettings.showDebugInfo)
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        await FileGate.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(FilePath, $"{DateTime.UtcNow:O} {level} {message}{Environment.NewLine}");
        }
        finally
        {
            FileGate.Release();
        }
    }
}
