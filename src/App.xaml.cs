/*
 * Starts the WPF app in stages: it optionally waits for an earlier process named on the command
 * line to exit, then uses a single-instance gate so that later launches hand off to the running
 * window. Only the first instance builds, attaches and shows the main window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Lorvotra;

public partial class App : Application
{
    private SingleInstanceGate? instance;

    protected override void OnExit(ExitEventArgs e)
    {
        // The gate is released on exit. It is null if startup returned before creating it.
        instance?.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var restartPidIndex = Array.IndexOf(e.Args, "--restart-after-pid");
        // With --restart-after-pid N, startup waits up to 15 seconds for process N to exit, and
        // exits with code 1 if it is still running. An ArgumentException from GetProcessById is
        // ignored, and startup carries on.
        if (restartPidIndex >= 0 && restartPidIndex + 1 < e.Args.Length && int.TryParse(e.Args[restartPidIndex + 1], out var processId))
        {
            try
            {
                using var previous = Process.GetProcessById(processId);
                if (!previous.WaitForExit(15000)) { Shutdown(1); return; }
            }
            catch (ArgumentException) { }
        }
        try { instance = new SingleInstanceGate(); }
        catch (UnauthorizedAccessException) { MessageBox.Show("CYVOVAN 已在运行，请从任务栏或托盘打开。", "CYVOVAN"); Shutdown(0); return; }
        // A later launch activates the running instance and exits with code 0.
        if (!instance.IsFirst) { SingleInstanceGate.ActivateExisting(); Shutdown(0); return; }
        var window = new MainWindow();
        MainWindow = window;
        // --smoke-test lays the window out at 900x620 without showing it or attaching the gate,
        // then exits.
        if (e.Args.Contains("--smoke-test"))
        {
            window.Measure(new Size(900, 620));
            window.Arrange(new Rect(0, 0, 900, 620));
            Shutdown(0);
            return;
        }
        // The gate gets the window and its restore method, so later launches can bring it back.
        instance.Attach(window, window.RestoreWindow);
        window.Show();
    }
}
