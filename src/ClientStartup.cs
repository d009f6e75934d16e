/*
 * Loads a loader executable from the application folder, creates its main window class without
 * showing it, and triggers that class's own start routine through reflection. Completion of the
 * class's background worker decides the outcome. On failure the message is logged to
 * launcher-startup.log, shown in a box, and the exit code is set to 1. On success the game's
 * process id is written to a ready file, and the WPF loop runs until the game exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Drives the client's own update and launch routine by loading ConquerLoader and running its
/// start worker without showing its window.
/// </summary>
internal static class ClientStartup
{
    /// <summary>
    /// Covers private members too, since the worker field, its handlers and the click method are
    /// reached by name on the instance.
    /// </summary>
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    static void Call(object target, string method, params object[] args)
    {
        MethodInfo info = target.GetType().GetMethod(method, Members);
        // GetMethod returns null for an unknown name, so this turns that into a named error before
        // Invoke.
        if (info == null) throw new MissingMethodException(target.GetType().FullName, method);
        info.Invoke(target, args);
    }

    public static void Run()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Relative paths used by the loaded code then resolve against the application folder.
        Directory.SetCurrentDirectory(root);
        try
        {
            // No window is shown, so the loop must run until Shutdown is called explicitly.
            Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Assembly loader = Assembly.LoadFrom(Path.Combine(root, "ConquerLoader.exe"));
            Type logic = loader.GetType("ConquerLoader.Forms.WPF.MainLite", true);
            object backend = Activator.CreateInstance(logic);
            BackgroundWorker worker = (BackgroundWorker)logic.GetField("worker", Members).GetValue(backend);
            ProgressChangedEventHandler progress = (ProgressChangedEventHandler)Delegate.CreateDelegate(
                typeof(ProgressChangedEventHandler), backend, logic.GetMethod("Worker_ProgressChanged", Members));
            // Detaching the instance's progress handler keeps progress events from reaching the
            // hidden window.
            worker.ProgressChanged -= progress;
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                Process gameProcess = (Process)logic.GetField("CurrentConquerProcess", Members).GetValue(backend);
                // A worker that ends without error still counts as failure if no game process was
                // recorded or it has already exited.
                if (e.Error != null || (gameProcess == null) || gameProcess.HasExited)
                {
                    string failure = e.Error == null
                        ? "O cliente não foi iniciado. Consulte conquerloader.log."
                        : e.Error.GetBaseException().Message;
                    File.AppendAllText(Path.Combine(root, "launcher-startup.log"),
                        DateTime.Now + " " + failure + Environment.NewLine);
                    MessageBox.Show(failure, "Não foi possível abrir o cliente", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.ExitCode = 1;
                    application.Shutdown(1);
                    return;
                }
                File.AppendAllText(Path.Combine(root, "launcher-startup.log"),
                    DateTime.Now + " Startup concluido; PID=" + gameProcess.Id + Environment.NewLine);

                // The name is keyed by this launcher's process id, and the file holds the game's
                // id.
                string ready = Path.Combine(root, "tools/launcher/startup-" + Process.GetCurrentProcess().Id + ".ready");
                File.WriteAllText(ready, gameProcess.Id.ToString());
                // Exited fires on a pool thread, so shutdown is posted to the dispatcher.
                gameProcess.Exited += delegate { try { File.Delete(ready); } catch { } application.Dispatcher.BeginInvoke(new Action(() => application.Shutdown())); };
                gameProcess.EnableRaisingEvents = true;
            };

            // The worker captures this context when started, so its completion runs on the
            // dispatcher thread during application.Run.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            Call(backend, "LoadConfigInForm");
            Call(backend, "BtnStart_Click", null, new RoutedEventArgs());
            // If the click handler did not start the worker, completion would never fire and Run
            // would never return.
            if (!worker.IsBusy) throw new InvalidOperationException("A rotina de abertura não iniciou. Confira o servidor em config.json.");
            application.Run();
            // Keeps the instance reachable while the loop runs.
            GC.KeepAlive(backend);
        }
        catch (Exception error)
        {
            // Shows only the innermost message but logs the full exception.
            string message = error.GetBaseException().Message;
            File.AppendAllText(Path.Combine(root, "launcher-startup.log"),
                DateTime.Now + " " + error + Environment.NewLine);
            MessageBox.Show(message, "Não foi possível abrir o cliente", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.ExitCode = 1;
        }
    }
}
