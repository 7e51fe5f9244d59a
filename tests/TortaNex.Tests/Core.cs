using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using TortaNex.Server;
using TortaNex.Ui;

namespace TortaNex.Tests
{
    /// <summary>
    /// Starts the core the way a user does, through Program.Main, on one UI thread that all tests
    /// share (Main's mutex belongs to the thread that first touched Program), and stops it again.
    /// </summary>
    internal sealed class Core : IDisposable
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();
        private static Thread s_uiThread;

        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string SimSettings = Path.GetDirectoryName(FileHelper.JsonConfigPath);

        private readonly ManualResetEventSlim _mainReturned = new ManualResetEventSlim();
        private Exception _mainFailure;

        public Form Form { get; private set; }
        public MainForm MainForm => (MainForm)Form;
        public FormLite FormLite => (FormLite)Form;
        public IFullSystemInterface Fsi { get; private set; }
        public IServiceProvider Services { get; private set; }

        /// <summary>
        /// Writes the shipped example settings with the given devices, and no imsettings.json, so
        /// the program writes its defaults.
        /// </summary>
        public static void WriteSettings(string trackingDevice = "test", string ionDevice = "test", Action<Newtonsoft.Json.Linq.JObject> change = null)
        {
            Directory.CreateDirectory(SimSettings);
            var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(RepoRoot, "001_TortaNex", "settings", "fsToolBoxSavedData.json")));
            settings["Interface"] = trackingDevice;
            settings["IonVersion"] = ionDevice;
            change?.Invoke(settings);
            File.WriteAllText(Path.Combine(SimSettings, "fsToolBoxSavedData.json"), settings.ToString());
            File.Delete(FileHelper.JsonConfigPath);
        }

        /// <summary>
        /// Runs Program.Main with these command-line keys and waits for its window.
        /// </summary>
        public static Core Start(params string[] args)
        {
            lock (UiWork)
            {
                s_uiThread ??= StartUiThread();
            }

            var core = new Core();
            var previous = Program.ServiceProvider;
            UiWork.Add(() =>
            {
                try
                {
                    // The user starts the program from its folder, where appsettings.json is.
                    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                    Program.Main(args);
                }
                catch (Exception ex)
                {
                    core._mainFailure = ex;
                }
                finally
                {
                    core._mainReturned.Set();
                }
            });

            Wait.Until(() => core._mainFailure != null || (Program.ServiceProvider != null && Program.ServiceProvider != previous), "Program.Main to build its host");
            core.ThrowIfMainFailed();
            core.Services = Program.ServiceProvider;
            var lite = args.Contains("RuntimeMode=Lite");
            core.Form = lite ? core.Services.GetRequiredService<FormLite>() : (Form)core.Services.GetRequiredService<MainForm>();
            Wait.Until(() => core._mainFailure != null || (core.Form.IsHandleCreated && core.Form.Visible && (lite ? core.FormLite.Fsi : core.MainForm.Fsi) != null), "the window");
            core.ThrowIfMainFailed();

            core.Fsi = lite ? core.FormLite.Fsi : core.MainForm.Fsi;
            return core;
        }

        private void ThrowIfMainFailed()
        {
            if (_mainFailure != null)
            {
                throw new InvalidOperationException("Program.Main failed", _mainFailure);
            }
        }

        public T OnUi<T>(Func<T> read) => (T)Form.Invoke(read);

        public void OnUi(Action action) => Form.Invoke(action);

        public void Dispose()
        {
            try
            {
                Fsi.DisconnectSystem(true, false);
                // Lite mode's disconnect leaves its server up; the next test needs the port.
                Services.GetRequiredService<ISocketServer>().StopServer();
                var fileServer = Services.GetRequiredService<IFileTransferServer>();
                if (fileServer.ServerIsRunning)
                {
                    fileServer.StopServer();
                }
            }
            finally
            {
                OnUi(() => Form.Close());
            }
            _mainReturned.Wait(TimeSpan.FromSeconds(20));
        }

        private static Thread StartUiThread()
        {
            // The core blocks pool threads in many places (polling devices, delays); give the pool
            // room at once, as a machine with more cores would.
            ThreadPool.SetMinThreads(64, 64);
            var programReady = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Program's mutex is owned by the thread that runs its type initializer.
                RuntimeHelpers.RunClassConstructor(typeof(Program).TypeHandle);
                programReady.Set();
                foreach (var work in UiWork.GetConsumingEnumerable())
                {
                    work();
                }
            })
            { IsBackground = true, Name = "Test UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            programReady.Wait();
            return thread;
        }
    }

    internal static class Wait
    {
        public static void Until(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(25);
            }
        }
    }
}
