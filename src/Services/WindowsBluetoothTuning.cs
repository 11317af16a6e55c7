/*
 * Reads and writes the BVRADelayPeriodMs DWORD under the Bluetooth hands-free audio gateway
 * registry key. It keeps a JSON backup of a BluetoothBackup in a separate HKLM key. It stops and
 * restarts BTAGService through the Win32 service control manager. Each registry method opens its
 * key for one call only. Each service method runs inside WithService, which opens the manager and
 * service handles and closes both after the action, even on failure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace PishuVsluh.Services;

internal sealed class WindowsBluetoothTuning : IBluetoothTuningSystem
{
    const string AudioKey = @"SYSTEM\CurrentControlSet\Control\Bluetooth\Audio\Hfp\AudioGateway";
    const string BackupKey = @"SOFTWARE\PishuVsluh\BluetoothStartupBackup";
    const string ValueName = "BVRADelayPeriodMs";
    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS layout field for field; only CurrentState is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ServiceStatus { public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint; }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint OpenService(nint manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool ControlService(nint service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool StartService(nint service, uint count, nint arguments);

    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(nint handle);

    public int? ReadDelay()
    {
        using var key = Registry.LocalMachine.OpenSubKey(AudioKey) ?? throw new InvalidOperationException("Служба Bluetooth-аудио Windows не найдена.");
        // A missing value yields null, which is kept apart from a stored zero so that
        // WriteDelay(null) can later remove the value again.
        if (key.GetValue(ValueName) is null) return null;
        // Other value kinds are refused before the cast below.
        if (key.GetValueKind(ValueName) != RegistryValueKind.DWord) throw new InvalidOperationException("Необычный тип настройки Bluetooth. Изменения не внесены.");
        return (int)key.GetValue(ValueName)!;
    }

    public void WriteDelay(int? value)
    {
        using var key = Registry.LocalMachine.OpenSubKey(AudioKey, true) ?? throw new InvalidOperationException("Настройка Bluetooth недоступна.");
        // Null removes the value; the false argument suppresses the error when it is already
        // absent.
        if (value is null) key.DeleteValue(ValueName, false);
        else key.SetValue(ValueName, value, RegistryValueKind.DWord);
        key.Flush();
    }

    public BluetoothBackup? ReadBackup()
    {
        using var key = Registry.LocalMachine.OpenSubKey(BackupKey);
        if (key is null) return null;
        // A missing key means no backup. A key without a string "Original" value, or JSON that
        // deserializes to null, is treated as corrupt.
        return JsonSerializer.Deserialize<BluetoothBackup>(key.GetValue("Original") as string ?? throw new InvalidOperationException("Резервная копия Bluetooth повреждена."))
               ?? throw new InvalidOperationException("Резервная копия Bluetooth повреждена.");
    }

    public void SaveBackup(BluetoothBackup backup)
    {
        // CreateSubKey also opens an existing key, so a later save overwrites the earlier backup.
        using var key = Registry.LocalMachine.CreateSubKey(BackupKey);
        key.SetValue("Original", JsonSerializer.Serialize(backup));
        key.Flush();
    }

    public void DeleteBackup() => Registry.LocalMachine.DeleteSubKey(BackupKey, false);

    /// <summary>
    /// 4 is SERVICE_RUNNING; pending states read as not running.
    /// </summary>
    public bool ServiceRunning => WithService(s => Status(s) == 4);

    public void RestartService(bool running)
    {
        WithService(s =>
        {
            var state = Status(s);
            // 1 is SERVICE_STOPPED. A stop (control 1) is sent unless the service is already
            // stop-pending (3), then the code waits for the stopped state, so a false running
            // leaves the service stopped.
            if (state != 1)
            {
                if (state != 3 && !ControlService(s, 1, out _)) ThrowLastError();
                WaitFor(s, 1);
            }
            if (running)
            {
                if (!StartService(s, 0, 0)) ThrowLastError();
                WaitFor(s, 4);
            }
            // The result only satisfies WithService's Func signature.
            return true;
        }, true);
    }

    static T WithService<T>(Func<nint, T> action, bool writable = false)
    {
        // Access 1 is SC_MANAGER_CONNECT.
        var manager = OpenSCManager(null, null, 1);
        if (manager == 0) ThrowLastError();
        try
        {
            // Writable access adds stop (0x20) and start (0x10) to query-status (0x4). The nested
            // finally blocks close the service handle before the manager handle.
            var service = OpenService(manager, "BTAGService", writable ? 0x20u | 0x10u | 0x0004u : 0x0004u);
            if (service == 0) ThrowLastError();
            try { return action(service); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    static uint Status(nint service)
    {
        var ok = QueryServiceStatus(service, out var status);
        if (!ok) ThrowLastError();
        return status.CurrentState;
    }

    static void WaitFor(nint service, uint state)
    {
        var timer = Stopwatch.StartNew();
        // Polls every 100 ms and throws once more than 15 s have passed, so there are roughly 150
        // polls at most.
        while (Status(service) != state)
        {
            if (timer.Elapsed.TotalSeconds > 15) throw new TimeoutException("Служба Bluetooth не ответила. Попробуйте восстановить настройку ещё раз.");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// This reads the error the imports saved through SetLastError, so it must follow the failed
    /// call directly.
    /// </summary>
    static void ThrowLastError() => throw new Win32Exception(Marshal.GetLastWin32Error());
}
