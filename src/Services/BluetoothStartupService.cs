using System.Diagnostics;
using PishuVsluh.Controls;

namespace PishuVsluh.Services;

/// <summary>What WindowsBluetoothTuning does to Windows, so the helper's steps can run against a test's own system.</summary>
public interface IBluetoothTuningSystem
{
    int? ReadDelay();
    void WriteDelay(int? value);
    BluetoothBackup? ReadBackup();
    void SaveBackup(BluetoothBackup backup);
    void DeleteBackup();
    bool ServiceRunning { get; }
    void RestartService(bool running);
}

/// <summary>The state before the change: the original delay (null when the value was absent) and whether BTAGService ran.</summary>
public sealed record BluetoothBackup(int? Delay, bool ServiceRunning);

public sealed record BluetoothStartupState(bool Enabled, bool Pending, string Message);

/// <summary>
/// Shortens the delay with which Windows opens a Bluetooth headset's microphone. Writing needs
/// administrator rights, so the program starts itself elevated as a helper for each change.
/// </summary>
public static class BluetoothStartupService
{
    const string HelperSwitch = "--bluetooth-startup-helper";
    // Long enough for the headset to open its voice channel, short enough that the first words
    // of a dictation are not lost while the microphone starts.
    internal const int ShortDelayMs = 100;
    internal const int Success = 0, BadArguments = 2, ReadFailed = 3, WriteFailed = 4, ServiceFailed = 5, NoBackup = 6;

    public static BluetoothStartupState State()
    {
        try
        {
            var tuning = new WindowsBluetoothTuning();
            bool enabled = tuning.ReadBackup() is not null, pending = !tuning.ServiceRunning;
            return new(enabled, pending, (enabled, pending) switch
            {
                (true, false) => "Быстрый запуск микрофона Bluetooth-наушников включён.",
                (true, true) => "Настройка записана и заработает, когда Windows запустит службу Bluetooth-аудио.",
                (false, true) => "Служба Bluetooth-аудио Windows не запущена. Подключите наушники, чтобы изменить настройку.",
                _ => "Микрофон Bluetooth-наушников может включаться с задержкой, и первые слова теряются. Для исправления нужны права администратора.",
            });
        }
        catch (Exception exception)
        {
            AppLog.Error("bluetooth-state", exception);
            return new(false, false, "Не удалось прочитать настройку Bluetooth.");
        }
    }

    public static async Task<string> Enable(string deviceId, Action<string> progress)
    {
        progress("Подтвердите изменение в окне Windows…");
        int code = await RunElevated("enable");
        await WaitForInputs([deviceId], progress);
        return code == Success ? "Готово: микрофон Bluetooth-наушников теперь включается быстрее." : FailureText(code);
    }

    public static async Task<string> Restore()
    {
        // Restore has no device of its own, so it waits for the Bluetooth inputs listed before.
        string[] inputs = AudioInputs.Snapshot().Inputs.Where(input => input.IsBluetooth).Select(input => input.Id).ToArray();
        int code = await RunElevated("restore");
        await WaitForInputs(inputs, null);
        return code == Success ? "Готово: прежняя настройка Bluetooth восстановлена." : FailureText(code);
    }

    public static Task<int> RunHelper(string[] args) => Task.FromResult(RunHelper(args, new WindowsBluetoothTuning()));

    internal static int RunHelper(string[] args, IBluetoothTuningSystem system)
    {
        // Each step sets the code that a failure from there on is reported with.
        int failure = ReadFailed;
        try
        {
            switch (args.ElementAtOrDefault(1))
            {
                case "enable":
                    var saved = system.ReadBackup();
                    var backup = saved ?? new BluetoothBackup(system.ReadDelay(), system.ServiceRunning);
                    failure = WriteFailed;
                    // An existing backup holds the true original, so it is never overwritten.
                    if (saved is null) system.SaveBackup(backup);
                    try { system.WriteDelay(ShortDelayMs); }
                    catch
                    {
                        // Nothing was changed, so a backup made just now would wrongly show the fix as on.
                        if (saved is null) system.DeleteBackup();
                        throw;
                    }
                    failure = ServiceFailed;
                    if (system.ServiceRunning) system.RestartService(true);
                    return Success;
                case "restore":
                    var original = system.ReadBackup();
                    if (original is null) return NoBackup;
                    failure = WriteFailed;
                    system.WriteDelay(original.Delay);
                    failure = ServiceFailed;
                    system.RestartService(original.ServiceRunning);
                    failure = WriteFailed;
                    system.DeleteBackup();
                    return Success;
                default:
                    return BadArguments;
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("bluetooth-helper", exception);
            return failure;
        }
    }

    // A cancelled UAC prompt throws Win32Exception 1223 from Process.Start; the card shows it.
    // Start and wait run off the UI thread, since the start blocks while the prompt is open.
    static Task<int> RunElevated(string operation) => Task.Run(() =>
    {
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{HelperSwitch} {operation}")
        { UseShellExecute = true, Verb = "runas" })!;
        process.WaitForExit();
        return process.ExitCode;
    });

    /// <summary>
    /// The service restart drops the headset for a moment, and the card re-reads the inputs right
    /// after, so this waits up to ten seconds for the inputs to be listed again.
    /// </summary>
    static async Task WaitForInputs(string[] ids, Action<string>? progress)
    {
        for (int tries = 0; tries < 20 && ids.Except(AudioInputs.Snapshot().Inputs.Select(input => input.Id)).Any(); tries++)
        {
            if (tries == 0) progress?.Invoke("Ждём, пока Windows снова подключит наушники…");
            await Task.Delay(500);
        }
    }

    static string FailureText(int code) => code switch
    {
        ReadFailed => "Не удалось прочитать настройку Bluetooth. Изменения не внесены.",
        WriteFailed => "Не удалось записать настройку Bluetooth.",
        ServiceFailed => "Настройка записана, но службу Bluetooth не удалось перезапустить. Перезагрузите компьютер.",
        NoBackup => "Резервная копия не найдена: восстанавливать нечего.",
        _ => $"Не удалось изменить настройку Bluetooth (код {code}).",
    };
}
