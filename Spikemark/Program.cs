using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Threading;
using Zenletix.SpikemarkCore;
using Zenletix.SpikemarkWeb;
using ZENLETIX.Logging;

namespace Zenletix.Spikemark
{
    /// <summary>
    /// The Spikemark program: loads the show, sets up the activity log and serves the pendant's
    /// web socket (SpikeService) on 127.0.0.1 until stdin closes or Ctrl-C.
    /// </summary>
    public static class Program
    {
        public class Settings
        {
            public int Port { get; set; }
            public String Show { get; set; }
            public String SelectedStageHand { get; set; }
        }

        public static int Main(string[] args)
        {
            String settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            if (OperatingSystem.IsWindows())
                StartWpfApplication();
            Settings settings = Start(settingsPath);
            Console.WriteLine("Spikemark: ws://127.0.0.1:" + settings.Port + SpikeService.Path + " (Ctrl-C or end of input stops it)");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();

            Stop();
            return 0;
        }

        /// <summary>
        /// Windows only: creates WPF's Application on a background STA thread and runs its dispatcher
        /// there (no window; it runs until the process ends), so that SpikeService.NewMovePlease,
        /// which goes through Application.Current.Dispatcher, makes the pendant's moves on it.
        /// </summary>
        static void StartWpfApplication()
        {
            var created = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                created.Set();
                app.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            created.Wait();
        }

        /// <summary>
        /// Reads the settings file, loads its show (a path relative to the settings file), sets up
        /// the log from the NLog.config beside the program and starts the web socket server.
        /// </summary>
        public static Settings Start(String settingsPath)
        {
            Settings settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsPath));

            ActivityLog.SetUp();
            LogManager.Setup().LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "NLog.config"));

            String showPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath)), settings.Show);
            Show.Load(showPath);
            ActivityLog.LogInfo("Spikemark", "Show loaded from " + showPath + ": " + Show.Instance.Stagehands.Count + " motors");

            WebServer.Instance.Pendant.SelectedStageHand = settings.SelectedStageHand ?? "0";
            WebServer.Instance.Start(settings.Port);
            ActivityLog.LogInfo("Spikemark", "Listening at ws://127.0.0.1:" + settings.Port + SpikeService.Path);
            return settings;
        }

        public static void Stop()
        {
            WebServer.Instance.Stop();
            ActivityLog.LogInfo("Spikemark", "Stopped");
            ActivityLog.Shutdown();
        }
    }
}
