/*
 * Shared test plumbing: unique pseudo-terminal names, a polling wait, and a host that runs the
 * plugin's Init and End inside a fresh working directory. HostedPlugin changes the process-wide
 * current directory, so the assembly attribute below makes the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SimHub.Plugins;
using VectorM5Homing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VectorM5Homing.Tests
{
    static class Ports
    {
        /// <summary>
        /// Starts at 60, so the first name handed out is 61 and 59 is never created; bus and box
        /// names share one counter, so no two names ever collide.
        /// </summary>
        private static int _n = 60;
        public static string Bus() => "/dev/ttyUSB" + Interlocked.Increment(ref _n);
        public static string Box() => "/dev/ttyACM" + Interlocked.Increment(ref _n);
    }

    static class Wait
    {
        public static bool Until(Func<bool> cond, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            // Checks once more after the deadline, so a condition that becomes true during the
            // last 20 ms sleep still counts.
            while (sw.ElapsedMilliseconds < timeoutMs) { if (cond()) return true; Thread.Sleep(20); }
            return cond();
        }
    }

    /// <summary>Le plugin démarré par l'hôte stand-in, dans un répertoire de travail neuf.</summary>
    sealed class HostedPlugin : IDisposable
    {
        public readonly VectorM5HomingPlugin Plugin = new VectorM5HomingPlugin();
        public readonly PluginManager Manager = new PluginManager();
        public readonly string Dir = Directory.CreateTempSubdirectory("vtrax").FullName;

        public HostedPlugin(string busPort, string boxPort, Action<VectorM5HomingSettings> configure = null)
        {
            Environment.CurrentDirectory = Dir;
            var s = new VectorM5HomingSettings { DriverPort = busPort, BoxPort = boxPort };
            configure?.Invoke(s);
            // The settings are saved under the new directory before Init, so the plugin starts on
            // these ports and with these options.
            Plugin.SaveCommonSettings("GeneralSettings", s);
            Plugin.PluginManager = Manager;
            Plugin.Init(Manager);
        }

        public string Events => File.ReadAllText(Plugin.EventLogger.FilePath);
        public string Diag => File.Exists(DiagPath) ? File.ReadAllText(DiagPath) : "";
        private string DiagPath => Path.Combine(Dir, "PluginsData", "V-TRAX", "diag.log");

        /// <summary>Attend la fin de l'envoi des flags de début de session (il partage le port de la box).</summary>
        public bool SessionFlagsDone() => Wait.Until(() => Diag.Contains("[flags]"));

        public void Dispose() => Plugin.End(Manager);
    }
}
