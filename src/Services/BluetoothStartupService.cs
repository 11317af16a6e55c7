// SKELETON (issue 8 replaces this file)
namespace PishuVsluh.Services;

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

public sealed record BluetoothBackup(int? Delay, bool ServiceRunning);

public sealed record BluetoothStartupState(bool Enabled, bool Pending, string Message);

public static class BluetoothStartupService
{
    public static BluetoothStartupState State() => throw new NotImplementedException();
    public static Task<string> Enable(string deviceId, Action<string> progress) => throw new NotImplementedException();
    public static Task<string> Restore() => throw new NotImplementedException();
    public static Task<int> RunHelper(string[] args) => throw new NotImplementedException();
}
