/*
 * Runs the plugin's full start-up and shutdown through HostedPlugin and checks polling, session
 * statistics, settings saving and both logs.
 */
using System.IO;
using Rig;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Init_PollsTheDrivesIntoStatistics_End_StopsAndSavesSettings()
        {
            using var bus = new DriveBus(Ports.Bus(), 2, 3, 4, 5, 6, 7);
            // The value 262144 at 0x4016 on drive 5 must appear as 20.0 mm in the statistics.
            bus.Drive(5).SetI32(0x4016, 262144);
            // Not in a using block: host.Dispose is called mid-test to check that End stops the
            // poller and saves a setting changed after Init.
            var host = new HostedPlugin(bus.PortName, Ports.Box(), s => s.VerboseLogging = true);
            var plugin = host.Plugin;
            Assert.True(VectorM5HomingPlugin.VerboseLog);
            Assert.True(Wait.Until(() => plugin.SessionStats.GetStats(5).Snapshot().PositionCurrentMm == 20.0));
            Assert.Equal("Heave Arrière Droit", plugin.SessionStats.GetStats(5).VerinName);
            Assert.True(plugin.Poller.IsRunning);

            plugin.Settings.TyreProfile = 2;
            host.Dispose();
            Assert.False(plugin.Poller.IsRunning);
            string saved = File.ReadAllText(Path.Combine(host.Dir, "PluginsData", "Common", "VectorM5HomingPlugin.GeneralSettings.json"));
            Assert.Contains("\"TyreProfile\": 2", saved);
            Assert.Contains("Démarrage du plugin", host.Events);
            Assert.Contains("[poller] FastLoop démarré.", host.Diag);
        }
    }
}
