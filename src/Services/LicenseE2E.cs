/*
 * Runs a scripted license check against a LicenseStore kept in a temp folder: a trial sync, then,
 * when a key follows --license-e2e, activation, refresh and a bad-key activation, logging each
 * outcome to the app log and test report.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace PishuVsluh.Services;
public static class LicenseE2E
{
    public static async Task Run(string[] args)
    {
        var index = Array.IndexOf(args, "--license-e2e");
        var key = args.Length > index + 1 ? args[index + 1] : "";
        // Reports only whether a key was given, never the key itself.
        TestReport.Line("license-e2e key-present=" + (key.Length > 0));
        var store = new LicenseStore(null, Path.Combine(Path.GetTempPath(), "pishu-license-e2e"), null, null, null);
        AppLog.Info("license-e2e: deviceId=" + store.DeviceId);
        await store.SyncTrial();
        AppLog.Info("license-e2e: trial sync mayDictate=" + store.MayDictate);
        TestReport.Line("license-e2e trial summary='" + store.TrialSummary + "'");
        if (key.Length > 0)
        {
            await store.Activate(key);
            AppLog.Info("license-e2e: activate active=" + store.Active);
            TestReport.Line("license-e2e activate message='" + store.Message + "'");
            if (store.Active)
            {
                await store.Refresh();
                AppLog.Info("license-e2e: refresh ok active=" + store.Active);
                // Runs only after a successful activation and refresh, so the report shows the
                // bad-key message on an already active store.
                await store.Activate("wrong-key-1234567890");
                AppLog.Info("license-e2e: wrong key active=" + store.Active);
                TestReport.Line("license-e2e wrong-key message='" + store.Message + "'");
            }
        }
        AppLog.Info("license-e2e: done");
    }
}
