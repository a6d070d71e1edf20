/*
 * Runs the plugin inside SimHub. Init loads the settings, opens the event log and starts the
 * driver poller with its session statistics. It then sends the feature flags to the box and starts
 * the conformity check, both in the background. End undoes this in reverse order. Box motion goes
 * through one TeensyFxSession, created on first use. Scans, address changes, manual parameter
 * access and the setup plan reach the driver bus through ModbusPortManager. The poller's fast
 * readings drive the automatic switch between rest and drive stiffness, and _silenceSync
 * serializes those writes with SetSilenceAuto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using SimHub.Plugins;
using VectorM5Homing.Conformity;
using VectorM5Homing.EventLog;
using VectorM5Homing.Modbus;
using VectorM5Homing.SessionStatistics;
using VectorM5Homing.UI;

namespace VectorM5Homing
{
    /// <summary>
    /// IPlugin lets SimHub load the plugin. IWPFSettingsV2 supplies the settings control, the icon
    /// and the left menu title declared below.
    /// </summary>
    [PluginName("V-TRAX")]
    [PluginAuthor("V-TRAX")]
    [PluginDescription("Vérins Vector M5 : polling Modbus, statistiques de session, box Teensy")]
    public class VectorM5HomingPlugin : IPlugin, IWPFSettingsV2
    {
        // Paramètre C0A.00 : adresse esclave Modbus du driver (groupe communication).
        public const ushort ModbusAddressParam = 0x0A00;
        // Paramètre C00.05 : rigidité, commutée par le mode silence.
        public const ushort StiffnessParam = 0x0005;
        // En dessous de cette vitesse (rpm), un vérin est considéré à l'arrêt.
        private const double SilenceSpeedThresholdRpm = 5;
        // Hauteur de maintien du mode maintenance, en cm.
        public const double MaintenanceHeightCm = 3.0;

        /// <summary>
        /// Copied from Settings in Init. Being static, it is shared by every instance in the
        /// process.
        /// </summary>
        public static bool SimulationMode;
        /// <summary>
        /// The poller's Diagnostic handler reads this when each message arrives, not once at
        /// subscription.
        /// </summary>
        public static bool VerboseLog;

        /// <summary>
        /// Serializes appends to diag.log between the poller callbacks and the background tasks
        /// that all log here.
        /// </summary>
        private static readonly object DiagSync = new object();

        /// <summary>Dossier de données du plugin (journaux).</summary>
        public static string DataFolder => Path.Combine(Environment.CurrentDirectory, "PluginsData", "V-TRAX");

        /// <summary>Ajoute une ligne horodatée au log de diagnostic du plugin.</summary>
        public static void DiagLog(string msg)
        {
            // Every I/O error is swallowed, so a logging failure never reaches the caller, the
            // poller thread included.
            try
            {
                lock (DiagSync)
                {
                    // Created on each call, so logging resumes even if the folder is removed while
                    // running.
                    Directory.CreateDirectory(DataFolder);
                    File.AppendAllText(Path.Combine(DataFolder, "diag.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
                }
            }
            catch { }
        }

        /// <summary>Une écriture de paramètre de l'assistant de configuration.</summary>
        public class DriverSetupItem
        {
            public byte Slave;
            public ushort Register;
            /// <summary>
            /// Written as unchecked 16 bits, so -1 goes out as 0xFFFF.
            /// </summary>
            public int Value;
            public string Label;
            /// <summary>
            /// RunDriverSetup sets this to true and clears Error on success. A failed write only
            /// sets Error.
            /// </summary>
            public bool Ok;
            public string Error;
        }

        public PluginManager PluginManager { get; set; }
        /// <summary>
        /// Null until Init runs, so Bus and every method that reads settings need Init first.
        /// </summary>
        public VectorM5HomingSettings Settings { get; private set; }
        public EventLogger EventLogger { get; private set; }
        public MultiDriverPoller Poller { get; private set; }
        /// <summary>
        /// Rebuilt by each StartPolling and bound to that poller and its driver list.
        /// </summary>
        public SessionStatsManager SessionStats { get; private set; }

        /// <summary>
        /// Null until the first check completes. It is replaced as a whole list, never edited in
        /// place.
        /// </summary>
        public List<DriverConformityResult> LastConformityResults { get; private set; }
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so only one conformity check runs at a
        /// time.
        /// </summary>
        private int _conformityRunning;
        public bool ConformityCheckInProgress => _conformityRunning != 0;

        /// <summary>
        /// Created lazily through Fx, then disposed and cleared in End.
        /// </summary>
        private TeensyFxSession _fx;
        public bool FxSessionActive => _fx != null && _fx.IsActive;

        /// <summary>
        /// Time of the last reading above the speed threshold, or of the last SetSilenceAuto call.
        /// The idle delay counts from here.
        /// </summary>
        private DateTime _lastMotionUtc = DateTime.UtcNow;
        /// <summary>
        /// True while rest stiffness is applied. This prevents rewriting the same value on every
        /// reading.
        /// </summary>
        private bool _silenceResting;
        // Sérialise la commutation de rigidité (poller) et la coupure du mode silence.
        private readonly object _silenceSync = new object();

        /// <summary>
        /// The port name is read from Settings on each access.
        /// </summary>
        private ModbusPortManager Bus => ModbusPortManager.Get(Settings.DriverPort);

        // ── SimHub ───────────────────────────────────────────────────────────

        public void Init(PluginManager pluginManager)
        {
            // SaveSettings uses the same key. The factory supplies the defaults when nothing is
            // stored yet.
            Settings = this.ReadCommonSettings("GeneralSettings", () => new VectorM5HomingSettings());
            SimulationMode = Settings.SimulationMode;
            VerboseLog = Settings.VerboseLogging;
            // An empty URL makes PluginOta.Check report an error instead of fetching.
            PluginOta.ManifestUrl = Settings.PluginUpdateUrl;
            // Must exist before StartPolling, which hands it to SessionStatsManager.
            EventLogger = new EventLogger(DataFolder) { Verbose = VerboseLog };
            EventLogger.Log(EventLevel.Info, EventCategory.System, "System", "Démarrage du plugin V-TRAX v" + PluginOta.DisplayVersion);
            StartPolling();
            // Début de session : flags envoyés à la box (derrière l'authentification).
            Task.Run(() => ApplyFeatureFlags());
            // Not awaited, so Init returns at once. Results appear later in LastConformityResults.
            RunLaunchConformityCheck();
        }

        public void End(PluginManager pluginManager)
        {
            // Heaves are lowered and the servo switched off before the session is disposed. A
            // failure is only logged, so shutdown continues.
            if (FxSessionActive)
            {
                try { DeactivateMotion(); } catch (Exception ex) { DiagLog("[fx] arrêt : " + ex.Message); }
            }
            _fx?.Dispose();
            _fx = null;
            // The poller stops before DisposeAll closes the Modbus ports it reads from.
            StopPolling();
            ModbusPortManager.DisposeAll();
            EventLogger.Log(EventLevel.Info, EventCategory.System, "System", "Arrêt du plugin");
            // Persists settings changed at runtime, such as the silence mode switch.
            SaveSettings();
        }

        /// <summary>
        /// Returns a new control on each call, and each one holds a reference to this plugin.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager) => new SettingsControl(this);
        public ImageSource PictureIcon => null;
        public string LeftMenuTitle => "V-TRAX";

        public void SaveSettings()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // ── Polling ──────────────────────────────────────────────────────────

        public void StartPolling()
        {
            // Stops the old poller and disposes the old statistics first, so calling this twice
            // leaves a single running poller.
            StopPolling();
            Poller = new MultiDriverPoller(Bus, Settings.Drivers);
            // VerboseLog is checked per message, so it can change without restarting polling.
            Poller.Diagnostic += msg => { if (VerboseLog) DiagLog("[poller] " + msg); };
            // The lock keeps silence state changes and stiffness writes from interleaving with the
            // reset done by SetSilenceAuto.
            Poller.FastReadingReceived += r => { lock (_silenceSync) OnFastReadingForSilence(r); };
            SessionStats = new SessionStatsManager(Poller, Settings, EventLogger, Poller.Drivers);
            Poller.Start();
        }

        public void StopPolling()
        {
            // The null checks let this run before any poller exists, as on the first StartPolling.
            Poller?.Stop();
            SessionStats?.Dispose();
        }

        // ── Box : flags, Motion, maintenance ─────────────────────────────────

        /// <summary>
        /// Mot de flags de la box ('C' flags_hi flags_lo) :
        /// bits 0-1 = profil pneus (0 désactivé, 1 souple, 2 sport), bit 2 = surge adaptatif.
        /// </summary>
        public ushort FeatureFlags => (ushort)((Settings.TyreProfile & 0x3) | (Settings.SurgeAdaptiveEnabled ? 0x4 : 0));

        /// <summary>
        /// Authentifie la box puis lui envoie les flags. Faux si la box est injoignable,
        /// refuse l'authentification ou ne confirme pas (FLAGS_SET).
        /// </summary>
        public bool ApplyFeatureFlags()
        {
            // Read once, so the logged value matches the one sent. Example: TyreProfile 2 with
            // surge on gives (2 & 3) | 4 = 0x0006. TyreProfile 5 keeps only bits 0-1 and gives 1.
            ushort flags = FeatureFlags;
            try
            {
                // Authentication uses its own port, which closes at the end of this using block.
                // TeensyHomingClient then opens the same port name to send the flags.
                using (var port = new SerialPort(Settings.BoxPort, TeensyHomingClient.DefaultBaud, Parity.None, 8, StopBits.One))
                {
                    port.ReadTimeout = 50;
                    port.WriteTimeout = 1000;
                    port.Open();
                    if (!BoxAuth.Authenticate(port))
                    {
                        DiagLog("[flags] authentification box refusée — flags non envoyés.");
                        return false;
                    }
                    DiagLog("[flags] " + (BoxAuth.QueryInfoLine(port) ?? "ligne I absente"));
                }
                string resp = new TeensyHomingClient(Settings.BoxPort).SendFeatureFlags(flags);
                DiagLog($"[flags] 0x{flags:X4} → {resp ?? "pas de réponse"}");
                // Only a reply containing FLAGS_SET counts as success. A null or any other reply
                // gives false.
                return resp != null && resp.Contains("FLAGS_SET");
            }
            catch (Exception ex)
            {
                // Port errors and timeouts end here, so the method returns false instead of
                // throwing out of its Task.Run.
                DiagLog("[flags] box injoignable : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Created with the box port as set at first use. Later port changes are not picked up
        /// until End clears the session.
        /// </summary>
        private TeensyFxSession Fx => _fx ?? (_fx = new TeensyFxSession(Settings.BoxPort));

        /// <summary>Motion ON : servo ON, heaves centrés, keep-alive.</summary>
        public void ActivateMotion()
        {
            Fx.Activate(DiagLog);
        }

        /// <summary>Motion OFF : heaves au sol, servo OFF.</summary>
        public void DeactivateMotion()
        {
            // Does nothing if no session was ever created.
            _fx?.Deactivate(DiagLog);
        }

        /// <summary>Mode maintenance : heaves montés à 3 cm et tenus.</summary>
        public void StartMaintenance()
        {
            // Uses the same session as Motion ON, with the heaves sent to 3 cm. With the default
            // 100 mm stroke that is 30/100*65535 = 19660.5, which rounds to 19660.
            Fx.Activate(DiagLog, HeightToPos(MaintenanceHeightCm));
        }

        /// <summary>Change la hauteur tenue (cm) pendant le mode maintenance.</summary>
        public void SetMaintenanceHeight(double cm)
        {
            // Ignored unless a session is active, so it cannot start motion by itself.
            if (FxSessionActive) _fx.MoveHeavesTo(HeightToPos(cm));
        }

        public void StopMaintenance()
        {
            DeactivateMotion();
        }

        private int HeightToPos(double cm)
        {
            // Multiplying by 10 turns cm into mm, which is divided by HeaveStrokeMm, scaled to
            // 0..65535 and clamped. Example: 5 cm on a 100 mm stroke gives 32767.5, which rounds
            // to even as 32768. A height beyond the stroke gives 65535, and a negative one gives
            // 0.
            return Math.Max(0, Math.Min(65535, (int)Math.Round(cm * 10.0 / Settings.HeaveStrokeMm * 65535)));
        }

        // ── Bus des drivers ──────────────────────────────────────────────────

        /// <summary>Adresses qui répondent entre from et to (inclus).</summary>
        public Task<List<byte>> ScanForDrivers(byte from, byte to)
        {
            // Runs off the caller's thread and probes one address at a time. Each silent address
            // costs up to 150 ms, so scanning 1..247 can take about 37 s.
            return Task.Run(() =>
            {
                var found = new List<byte>();
                // The int counter lets a range ending at 255 terminate, where a byte counter would
                // wrap to 0.
                for (int a = from; a <= to; a++)
                {
                    // Any answer counts as present, and every exception counts as absent. The baud
                    // rate is fixed at 115200, whatever the settings say.
                    try { ModbusRtuClient.ReadU4016(Settings.DriverPort, (byte)a, 115200, 150); found.Add((byte)a); }
                    catch { }
                }
                DiagLog($"[scan] {from}..{to} : [{string.Join(", ", found)}]");
                return found;
            });
        }

        /// <summary>Écrit la nouvelle adresse Modbus du driver puis vérifie qu'il y répond.</summary>
        public Task<bool> SetDriverModbusAddress(byte from, byte to)
        {
            return Task.Run(() =>
            {
                try
                {
                    // L'écho peut manquer si le driver change d'adresse avant de répondre : seule la vérification compte.
                    try { Bus.WriteSingleRegister(from, ModbusAddressParam, to); }
                    catch (ModbusException ex) { DiagLog($"[adresse] {from} → {to} : pas d'écho ({ex.Message})"); }
                    // Pauses before probing the new address.
                    Thread.Sleep(100);
                    // If the driver does not answer at the new address, this throws into the outer
                    // catch and the task gives false.
                    ModbusRtuClient.ReadU4016(Settings.DriverPort, to, 115200, 400);
                    DiagLog($"[adresse] driver {from} → {to}");
                    return true;
                }
                catch (Exception ex)
                {
                    DiagLog($"[adresse] {from} → {to} : échec ({ex.Message})");
                    return false;
                }
            });
        }

        /// <summary>Lit un paramètre (sup = groupe constructeur R22.xx, même accès Modbus).</summary>
        public Task<(bool ok, int value, string err)> ManualReadParam(byte slave, ushort addr, bool sup)
        {
            return Task.Run(() =>
            {
                // sup changes nothing for the read. The 16-bit register widens to int without
                // sign, so 0xFFFF reads as 65535.
                try { return (true, (int)Bus.ReadHoldingRegisters(slave, addr, 1)[0], (string)null); }
                catch (Exception ex) { return (false, 0, ex.Message); }
            });
        }

        public Task<(bool ok, string err)> ManualWriteParam(byte slave, ushort addr, int value, bool sup)
        {
            return Task.Run(() =>
            {
                try
                {
                    // unchecked keeps the low 16 bits, so -1 goes out as 0xFFFF and 65536 as 0.
                    Bus.WriteSingleRegister(slave, addr, unchecked((ushort)value));
                    // sup only adds the (R22) tag to this log line.
                    DiagLog($"[param] #{slave} 0x{addr:X4}{(sup ? " (R22)" : "")} = {value}");
                    return (true, (string)null);
                }
                catch (Exception ex) { return (false, ex.Message); }
            });
        }

        /// <summary>
        /// Each write is awaited before the next, so this call never has two bus writes in flight.
        /// </summary>
        public async Task<(int n, int fail, string lastErr)> ManualWriteParamAll(ushort addr, int value, bool sup)
        {
            int n = 0, fail = 0;
            string lastErr = null;
            // Only enabled, non-null entries take part. Disabled drivers count neither as written
            // nor as failed.
            foreach (var d in Settings.Drivers.Where(d => d != null && d.Enabled))
            {
                var (ok, err) = await ManualWriteParam(d.SlaveAddress, addr, value, sup);
                // lastErr keeps only the message from the last failing driver.
                if (ok) n++; else { fail++; lastErr = err; }
            }
            return (n, fail, lastErr);
        }

        /// <summary>Active / coupe le mode silence auto ; coupé, la rigidité de jeu est remise partout.</summary>
        public void SetSilenceAuto(bool on)
        {
            Settings.SilenceAutoEnabled = on;
            SaveSettings();
            // Restarts the idle timer, so enabling the mode does not drop to rest on the first
            // still reading.
            _lastMotionUtc = DateTime.UtcNow;
            if (!on)
            {
                // The bus writes run in the background. The lock waits for any reading still being
                // handled.
                Task.Run(() =>
                {
                    lock (_silenceSync)
                    {
                        _silenceResting = false;
                        WriteStiffnessAll(Settings.SilenceDriveStiffness);
                    }
                });
            }
        }

        // Rigidité de repos quand tous les vérins sont immobiles depuis SilenceIdleSeconds,
        // rigidité de jeu dès que l'un d'eux bouge (lectures du poller).
        private void OnFastReadingForSilence(FastReading r)
        {
            // Readings with failed communication are ignored: they neither restart the timer nor
            // count as stillness.
            if (!Settings.SilenceAutoEnabled || !r.CommunicationOk) return;
            DateTime now = DateTime.UtcNow;
            // One moving driver is enough. Against the 5 rpm threshold, -12 rpm counts as motion
            // and 4 rpm does not.
            if (Math.Abs(r.SpeedFeedbackRpm) > SilenceSpeedThresholdRpm)
            {
                _lastMotionUtc = now;
                if (_silenceResting)
                {
                    _silenceResting = false;
                    WriteStiffnessAll(Settings.SilenceDriveStiffness);
                }
            }
            else if (!_silenceResting && (now - _lastMotionUtc).TotalSeconds >= Settings.SilenceIdleSeconds)
            {
                // With the default 2 s, rest stiffness is written on the first still reading at
                // least 2 s after the last motion. It is written only once until motion returns.
                _silenceResting = true;
                WriteStiffnessAll(Settings.SilenceRestStiffness);
            }
        }

        private void WriteStiffnessAll(int value)
        {
            foreach (var d in Settings.Drivers.Where(d => d != null && d.Enabled))
            {
                // Each enabled driver is tried even after an earlier one fails.
                try { Bus.WriteSingleRegister(d.SlaveAddress, StiffnessParam, (ushort)value); }
                catch (Exception ex) { DiagLog($"[silence] #{d.SlaveAddress} C00.05 : {ex.Message}"); }
            }
            // Logged even when some drivers failed.
            DiagLog($"[silence] rigidité C00.05 = {value}");
        }

        /// <summary>Écrit chaque paramètre du plan, marque Ok, rapporte la progression.</summary>
        public Task RunDriverSetup(List<DriverSetupItem> items, Action<int, int> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                int done = 0;
                foreach (var it in items)
                {
                    // Cancellation is checked only between writes. Items after the break keep
                    // their earlier Ok and Error.
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        Bus.WriteSingleRegister(it.Slave, it.Register, unchecked((ushort)it.Value));
                        it.Ok = true;
                        it.Error = null;
                    }
                    catch (Exception ex)
                    {
                        it.Error = ex.Message;
                        DiagLog($"[setup] #{it.Slave} {it.Label} : {ex.Message}");
                    }
                    // Reported after each item, success or not, as (done, total). After a cancel
                    // the last report stays below total.
                    progress?.Invoke(++done, items.Count);
                }
            });
        }

        // ── Conformité ───────────────────────────────────────────────────────

        /// <summary>Vérifie en tâche de fond chaque driver activé contre le profil produit.</summary>
        public Task RunLaunchConformityCheck()
        {
            // A call made while a check is running returns a completed task at once, without
            // waiting for or repeating the check.
            if (Interlocked.Exchange(ref _conformityRunning, 1) == 1) return Task.CompletedTask;
            return Task.Run(() =>
            {
                try
                {
                    DateTime at = DateTime.Now;
                    // Drivers are checked one after another, all stamped with the same time.
                    var results = Settings.Drivers.Where(d => d != null && d.Enabled)
                        .Select(d => ConformityChecker.Check(Bus, d, at)).ToList();
                    // Only drivers that are not fully conform are logged, as warnings.
                    foreach (var r in results.Where(r => !r.IsFullyConform))
                        EventLogger.Log(EventLevel.Warning, EventCategory.Conformity, "#" + r.SlaveAddress,
                            r.DriverReachable ? $"{r.NonConformeCriticalCount} critique(s), {r.NonConformeWarningCount} warning(s)" : "driver inaccessible");
                    // Assigned only when the whole check succeeds. An exception keeps the previous
                    // results.
                    LastConformityResults = results;
                }
                catch (Exception ex) { DiagLog("[conformité] " + ex.Message); }
                finally { Interlocked.Exchange(ref _conformityRunning, 0); }
            });
        }
    }
}
