/*
 * Tests the Bluetooth startup helper through BluetoothStartupService.RunHelper against an
 * in-memory Tuning that stands in for the system. The fake holds the delay, the backup and the
 * service state, and records every restart. The tests check return codes, that the first backup is
 * kept, that restore writes the original value back, and that a failed write changes nothing.
 */
using PishuVsluh.Services;

namespace PishuVsluh.Tests;

public class BluetoothTests
{
    sealed class Tuning : IBluetoothTuningSystem
    {
        /// <summary>
        /// Starts with a delay of 2000 and the service running.
        /// </summary>
        public int? Delay = 2000;
        public BluetoothBackup? Backup;
        public bool Running = true, FailWrite;
        public List<bool> Restarts = [];
        public int? ReadDelay() => Delay;
        /// <summary>
        /// A failing write throws before Delay changes, so the old value stays.
        /// </summary>
        public void WriteDelay(int? value) { if (FailWrite) throw new UnauthorizedAccessException(); Delay = value; }
        public BluetoothBackup? ReadBackup() => Backup;
        public void SaveBackup(BluetoothBackup backup) => Backup = backup;
        public void DeleteBackup() => Backup = null;
        public bool ServiceRunning => Running;
        /// <summary>
        /// Each restart records the requested running state.
        /// </summary>
        public void RestartService(bool running) { Restarts.Add(running); Running = running; }
    }

    /// <summary>
    /// Passes the arguments the way a helper launch would receive them.
    /// </summary>
    static int Run(Tuning system, string operation) => BluetoothStartupService.RunHelper(["--bluetooth-startup-helper", operation], system);

    [Fact]
    public void EnableBacksUpOnceWritesDelayAndRestartsRunningService()
    {
        var system = new Tuning();
        Assert.Equal(BluetoothStartupService.Success, Run(system, "enable"));
        Assert.Equal(new BluetoothBackup(2000, true), system.Backup);
        Assert.Equal(BluetoothStartupService.ShortDelayMs, system.Delay);
        Assert.Equal([true], system.Restarts);

        Assert.Equal(BluetoothStartupService.Success, Run(system, "enable"));
        // The second enable keeps the first backup (2000, running) and does not overwrite it with
        // the short delay.
        Assert.Equal(new BluetoothBackup(2000, true), system.Backup);
    }

    [Theory]
    [InlineData(2000)]
    [InlineData(null)]
    public void RestoreWritesOriginalBackAndRemovesBackup(int? original)
    {
        var system = new Tuning { Delay = BluetoothStartupService.ShortDelayMs, Backup = new(original, true) };
        Assert.Equal(BluetoothStartupService.Success, Run(system, "restore"));
        Assert.Equal(original, system.Delay);
        Assert.Null(system.Backup);
        Assert.Equal([true], system.Restarts);
    }

    [Fact]
    public void RestoreWithoutBackupFails()
    {
        var system = new Tuning();
        // With no backup there is nothing to restore, so the delay stays 2000 and the service is
        // not restarted.
        Assert.Equal(BluetoothStartupService.NoBackup, Run(system, "restore"));
        Assert.Equal(2000, system.Delay);
        Assert.Empty(system.Restarts);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailingWriteReturnsItsCodeAndKeepsBackupAsItWas(bool hadBackup)
    {
        BluetoothBackup? before = hadBackup ? new(500, true) : null;
        var system = new Tuning { Backup = before, FailWrite = true };
        Assert.Equal(BluetoothStartupService.WriteFailed, Run(system, "enable"));
        // After a failed write the backup is as it was: none remains if there was none, and an
        // existing one is unchanged.
        Assert.Equal(before, system.Backup);
        Assert.Equal(2000, system.Delay);
        Assert.Empty(system.Restarts);
    }
}
