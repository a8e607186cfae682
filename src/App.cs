/*
 * Keeps one launcher running at a time and hands focus to it when started again. Startup lets the
 * self-update service consume its arguments, then claims a named mutex; a process that fails to
 * claim it connects to a named pipe and exits. The first process serves that pipe on a background
 * loop, raising its main window per connection, and exit cancels the loop and releases the mutex.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CysaFen.Launcher
{
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = "CysaFenLauncher_SingleInstance_Mutex";
        private const string FocusPipeName           = "CysaFenLauncher_FocusPipe";

        private Mutex? _instanceMutex;
        private CancellationTokenSource? _focusPipeCts;

        protected override void OnStartup(StartupEventArgs e)
        {
            // A true result ends the process before any mutex or window exists.
            if (CysaFen.Launcher.Services.SelfUpdateService.HandleStartupArguments(e.Args))
            {
                Shutdown(0);
                return;
            }

            // Initial ownership plus firstInstance tells whether this process created the mutex;
            // the field keeps it held until exit.
            _instanceMutex = new Mutex(true, SingleInstanceMutexName, out bool firstInstance);
            if (!firstInstance)
            {
                SignalExistingInstanceToFocus();
                Shutdown(0);
                return;
            }

            base.OnStartup(e);

            _focusPipeCts = new CancellationTokenSource();
            StartFocusPipeServer(_focusPipeCts.Token);

            var wasUpdated = e.Args.Any(a => string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase));

            var win = new MainWindow(wasUpdated);
            MainWindow = win;
            win.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _focusPipeCts?.Cancel();
            _focusPipeCts?.Dispose();
            // Release errors are swallowed so disposal and base exit still run.
            try { _instanceMutex?.ReleaseMutex(); } catch { }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        private void StartFocusPipeServer(CancellationToken ct)
        {
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // With one server instance allowed, a fresh one is made per pass; sent
                        // bytes are never read, the connection alone is the signal.
                        using var server = new NamedPipeServerStream(
                            FocusPipeName, PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        await server.WaitForConnectionAsync(ct);
                        // The loop runs on a pool thread, so window work goes through the UI
                        // dispatcher.
                        Dispatcher.Invoke(() =>
                        {
                            if (MainWindow is MainWindow mw)
                                mw.BringToFront();
                        });
                    }
                    catch (OperationCanceledException) { break; }
                    catch
                    {
                        // Other failures pause 300 ms before retrying; cancellation during the
                        // pause ends the loop.
                        try { await Task.Delay(300, ct).ConfigureAwait(false); }
                        catch { break; }
                    }
                }
            }, ct);
        }

        private static void SignalExistingInstanceToFocus()
        {
            try
            {
                using var client = new NamedPipeClientStream(".", FocusPipeName, PipeDirection.Out);
                // Waits up to 1500 ms; any failure is ignored and the caller still shuts down.
                client.Connect(1500);
                var bytes = Encoding.UTF8.GetBytes("FOCUS");
                client.Write(bytes, 0, bytes.Length);
            }
            catch { }
        }
    }
}
