/*
 * Starts the WPF application. It first installs crash scrubbing and an exit hook, syncs native
 * environment variables and registers English display. It then turns the command-line arguments
 * into a sealed-mode switch, self-test environment variables, a snapshot path and a file to open.
 * After registering the self-test hooks, it decides whether the run is headless, migrates user
 * data only for windowed runs, and fixes the start-up language. Finally it checks core integrity
 * and shows the main window, whose closing ends the application.
 */
using System;
using System.Windows;

namespace HydroStudio
{
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            PrivacyTelemetryManager.RegisterGlobalCrashScrubHooks(this);
            // The swap script is tied to the Exit event, so it launches only once the application
            // is shutting down.
            Exit += (_, _) => UpdateCenter.LaunchPendingExitSwapScript();
            SealedModePolicyService.SyncNativeEnvironmentVariables();
            UiEnglishDisplay.Register();
            string? file = null;
            string? snapshotOut = null;
            string? ipcHandoffOut = null;
            string? ipcInstanceOut = null;
            var ipcServer = false;
            // Value-taking options consume the next argument by pre-incrementing i. If such an
            // option is the last argument and has no value, it falls through to the final branch
            // and becomes the file. For example, a lone "--snapshot" sets file to "--snapshot".
            // Every bare argument overwrites file, so the last one wins.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--sealed")
                    NetGuard.Enable();
                else if (e.Args[i] == "--snapshot" && i + 1 < e.Args.Length)
                    snapshotOut = e.Args[++i];
                else if (e.Args[i] == "--gen2-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_GEN2_ALL_SELFTEST", e.Args[++i]);
                else if (e.Args[i] == "--tactical3d-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_TACTICAL3D_SELFTEST", e.Args[++i]);
                else if (e.Args[i] == "--sealed-privacy-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_SEALED_PRIVACY_SELFTEST", e.Args[++i]);
                else if (e.Args[i] == "--wave1-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_GEN2_WAVE1_SELFTEST", e.Args[++i]);
                else if (e.Args[i] == "--wave2-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_GEN2_WAVE2_SELFTEST_OUT", e.Args[++i]);
                else if (e.Args[i] == "--wave3-selftest" && i + 1 < e.Args.Length)
                    Environment.SetEnvironmentVariable("HY_GEN2_WAVE3_SELFTEST", e.Args[++i]);
                else if ((e.Args[i] == "--param-selftest" || e.Args[i] == "--ux-selftest" || e.Args[i] == "--i18n-selftest"
                          || e.Args[i] == "--settings-dir" || e.Args[i] == "--appdata-root")
                         && i + 1 < e.Args.Length)
                {
                    i++; // 跳过参数值
                }
                else
                    file = e.Args[i];
            }

            // The self-test hooks read the variables set above, so they register once they are set.
            HydroStudio.MainWindow.RegisterGen2AllSelfTestHook();
            HydroStudio.MainWindow.RegisterGen2Wave2SelfTestHook();
            HydroStudio.MainWindow.RegisterTactical3dSelfTestHook();
            HydroStudio.MainWindow.RegisterSealedPrivacySelfTestHook();

            // A headless run skips the data migration below and is passed to the language
            // resolver.
            bool headless = snapshotOut != null || ipcHandoffOut != null || ipcInstanceOut != null;
            // SPEC v2.8：排除/覆盖数据目录自动迁移（离线抓图、IPC 无窗进程跳过）
            if (!headless && !ipcServer)
                UserDataPaths.StartupMigration = UserDataPaths.MigrateAtStartup();

            string startupUi = HydroStudio.MainWindow.ResolveStartupUiLanguage(headless);
            // The resolved language is stored on both MainWindow and UiI18n, so the window and the
            // translation layer start from the same value.
            HydroStudio.MainWindow.StartupUiLanguage = startupUi;
            UiI18n.CurrentLanguage = startupUi;
            // Startup integrity baseline: a missing, truncated or unlicensed core (or a refused UI
            // session) blocks the start before the window opens, in the start-up language.
            Native.VerifyCoreIntegrity();
            var w = new MainWindow(file, snapshotOut, ipcHandoffOut, ipcInstanceOut);
            MainWindow = w;
            // Closing w ends the application and raises Exit, which in turn runs the pending swap
            // script hook.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            w.Show();
        }
    }
}
