/*
 * Settings panel for the plugin: on each Loaded it fills the tyre and surge controls from
 * Plugin.Settings, builds the driver table, chart legend and other sections, then starts a 500 ms
 * timer. Each tick refreshes the driver table, the temperature chart, the poll status and the
 * conformity list. Driver table rows are keyed by slave address. The legend and the chart walk the
 * enabled drivers in the same order, so a palette index picks matching colours in both. An
 * addressing wizard writes the next Modbus address to a detected driver and assigns it an axis in
 * the settings. Motion and maintenance commands run plugin calls on a background task, then resync
 * the checkboxes with the FX session state under a guard flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VectorM5Homing.SessionStatistics;

namespace VectorM5Homing.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Static brushes shared by every instance. In the code below, LinkOk/LinkLost colour the
        /// link dot, Amber and Red colour the anomaly and health cells, Txt3 the grid headers, Txt1
        /// the legend names and Txt0 the default cell text.
        /// </summary>
        private static readonly Brush BrushLinkOk    = new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99)); // #34d399
        private static readonly Brush BrushLinkLost  = new SolidColorBrush(Color.FromRgb(0x33, 0x3B, 0x4B)); // #333b4b
        private static readonly Brush BrushTxt0      = new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF6)); // #eef1f6
        private static readonly Brush BrushTxt1      = new SolidColorBrush(Color.FromRgb(0xB4, 0xBC, 0xCB)); // #b4bccb
        private static readonly Brush BrushTxt2      = new SolidColorBrush(Color.FromRgb(0x7C, 0x85, 0x98)); // #7c8598
        private static readonly Brush BrushTxt3      = new SolidColorBrush(Color.FromRgb(0x4E, 0x57, 0x68)); // #4e5768
        private static readonly Brush BrushAmber      = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x20)); // #FFB020
        private static readonly Brush BrushOrange     = new SolidColorBrush(Color.FromRgb(0xFF, 0xC2, 0x4D)); // #FFC24D
        private static readonly Brush BrushRed        = new SolidColorBrush(Color.FromRgb(0xFF, 0x2B, 0x1D)); // #FF2B1D
        private static readonly Brush BrushComboInk   = new SolidColorBrush(Color.FromRgb(0x0B, 0x12, 0x20)); // #0b1220

        /// <summary>
        /// Six role names in the same order as WizRoleLabels and the DriverName column of
        /// WizAxisOptions.
        /// </summary>
        private static readonly string[] SlotRoles = new string[]
        {
            "Heave Avant Gauche",
            "Heave Avant Droit",
            "Heave Arrière Gauche",
            "Heave Arrière Droit",
            "Surge",
            "Traction Loss",
        };

        /// <summary>
        /// Each entry pairs a display label with a 16-bit register address and a Baseline text,
        /// with "—" where no baseline number is given. Sup is true only for the five R22 entries at
        /// the end. Ro is set on five entries: the three first-set gains and the two adaptive
        /// detection readings.
        /// </summary>
        private static readonly TuningParam[] _tuningParams = new TuningParam[]
        {
            new TuningParam { Label = "Rigidité (C00.05)", Addr = 0x0005, Sup = false, Baseline = "12" },
            new TuningParam { Label = "Inertie ratio (C00.06)", Addr = 0x0006, Sup = false, Baseline = "100" },
            new TuningParam { Label = "Mode auto-tuning (C00.04)", Addr = 0x0004, Sup = false, Baseline = "1" },
            new TuningParam { Label = "Gain position 1er jeu (C01.00)", Addr = 0x0100, Sup = false, Baseline = "—", Ro = true },
            new TuningParam { Label = "Gain vitesse 1er jeu (C01.01)", Addr = 0x0101, Sup = false, Baseline = "—", Ro = true },
            new TuningParam { Label = "Intégrale vitesse 1er jeu (C01.02)", Addr = 0x0102, Sup = false, Baseline = "—", Ro = true },
            new TuningParam { Label = "2e jeu · gain position (C01.08)", Addr = 0x0108, Sup = false, Baseline = "—" },
            new TuningParam { Label = "2e jeu · gain vitesse (C01.09)", Addr = 0x0109, Sup = false, Baseline = "—" },
            new TuningParam { Label = "2e jeu · intégrale vitesse (C01.0A)", Addr = 0x010A, Sup = false, Baseline = "—" },
            new TuningParam { Label = "2e jeu · filtre couple (C01.0B)", Addr = 0x010B, Sup = false, Baseline = "—" },
            new TuningParam { Label = "Commut. gain · MODE (C01.38) [8=pulses]", Addr = 0x0138, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Commut. gain · délai (C01.39)", Addr = 0x0139, Sup = false, Baseline = "—" },
            new TuningParam { Label = "Notch adaptatif (C01.30)", Addr = 0x0130, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Adaptatif · fréq détectée (C01.32)", Addr = 0x0132, Sup = false, Baseline = "—", Ro = true },
            new TuningParam { Label = "Adaptatif · niveau détecté (C01.33)", Addr = 0x0133, Sup = false, Baseline = "—", Ro = true },
            new TuningParam { Label = "Notch 1 [adapt.] · fréq (C01.40)", Addr = 0x0140, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Notch 1 [adapt.] · largeur (C01.41)", Addr = 0x0141, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Notch 1 [adapt.] · prof. (C01.42)", Addr = 0x0142, Sup = false, Baseline = "1000" },
            new TuningParam { Label = "Notch 2 [adapt.] · fréq (C01.43)", Addr = 0x0143, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Notch 2 [adapt.] · largeur (C01.44)", Addr = 0x0144, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Notch 2 [adapt.] · prof. (C01.45)", Addr = 0x0145, Sup = false, Baseline = "1000" },
            new TuningParam { Label = "Notch 3 [manuel] · fréq (C01.46)", Addr = 0x0146, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Notch 3 [manuel] · largeur (C01.47)", Addr = 0x0147, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Notch 3 [manuel] · prof. (C01.48)", Addr = 0x0148, Sup = false, Baseline = "1000" },
            new TuningParam { Label = "Notch 4 [manuel] · fréq (C01.49)", Addr = 0x0149, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Notch 4 [manuel] · largeur (C01.4A)", Addr = 0x014A, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Notch 4 [manuel] · prof. (C01.4B)", Addr = 0x014B, Sup = false, Baseline = "1000" },
            new TuningParam { Label = "Notch 5 [manuel] · fréq (C01.4C)", Addr = 0x014C, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Notch 5 [manuel] · largeur (C01.4D)", Addr = 0x014D, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Notch 5 [manuel] · prof. (C01.4E)", Addr = 0x014E, Sup = false, Baseline = "1000" },
            new TuningParam { Label = "Filtre vitesse · MODE (C01.10) [1=PB 2=moy 3=observ 4=off]", Addr = 0x0110, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Filtre vitesse · cutoff Hz (C01.11)", Addr = 0x0111, Sup = false, Baseline = "8000" },
            new TuningParam { Label = "Filtre vitesse · moy.glissante (C01.12) [0-6]", Addr = 0x0112, Sup = false, Baseline = "0" },
            new TuningParam { Label = "Filtre couple (C01.03)", Addr = 0x0103, Sup = false, Baseline = "200" },
            new TuningParam { Label = "Boucle courant · mode (R22.00) [0=silencieux]", Addr = 0x2200, Sup = true, Baseline = "0" },
            new TuningParam { Label = "Boucle courant · réponse (R22.01) [acous.→100]", Addr = 0x2201, Sup = true, Baseline = "0" },
            new TuningParam { Label = "D-axis passe-bas Hz (R22.24) [acous.→2000]", Addr = 0x2224, Sup = true, Baseline = "0" },
            new TuningParam { Label = "Surmodulation (R22.28) [acous.→1000]", Addr = 0x2228, Sup = true, Baseline = "1155" },
            new TuningParam { Label = "Zone morte comp. (R22.30) [acous.→500]", Addr = 0x2230, Sup = true, Baseline = "1000" },
        };

        /// <summary>
        /// Six chart colours picked by index modulo the array length, so a seventh enabled driver
        /// reuses the first colour.
        /// </summary>
        private static readonly Color[] _chartPalette = new Color[]
        {
            Color.FromRgb(0xE1, 0x06, 0x00), // #e10600
            Color.FromRgb(0x5B, 0xB7, 0xFF), // #5bb7ff
            Color.FromRgb(0x34, 0xD3, 0x99), // #34d399
            Color.FromRgb(0xFF, 0xB0, 0x20), // #ffb020
            Color.FromRgb(0xB0, 0x7C, 0xFF), // #b07cff
            Color.FromRgb(0x22, 0xD3, 0xEE), // #22d3ee
        };

        /// <summary>
        /// Holds the same texts as the Label column of WizAxisOptions.
        /// </summary>
        private static readonly string[] WizRoleLabels = new string[]
        {
            "Heave avant gauche",
            "Heave avant droit",
            "Heave arrière gauche",
            "Heave arrière droit",
            "Surge",
            "Traction Loss",
        };

        // (libelle du menu, type de verin, nom du driver)
        private static readonly (string Label, string VerinType, string DriverName)[] WizAxisOptions = new (string, string, string)[]
        {
            ("Heave avant gauche", "Heave", "Heave Avant Gauche"),
            ("Heave avant droit", "Heave", "Heave Avant Droit"),
            ("Heave arrière gauche", "Heave", "Heave Arrière Gauche"),
            ("Heave arrière droit", "Heave", "Heave Arrière Droit"),
            ("Surge", "Surge", "Surge"),
            ("Traction Loss", "Traction Loss", "Traction Loss"),
        };

        /// <summary>
        /// Monospaced font for every driver grid cell, so the columns of digits line up from row to
        /// row.
        /// </summary>
        private static readonly FontFamily MonoFont = new FontFamily("Consolas");

        /// <summary>
        /// Seventeen headers whose order must match the order of the Cell() calls in
        /// BuildDriversGrid, since column indexes are handed out in that order.
        /// </summary>
        private static readonly string[] DriverGridHeaders = new string[]
        {
            "RÔLE", "LIEN", "POS mm", "VIT mm/s", "VIT max", "COUPLE %", "COUPLE max", "COURANT A", "BUS V",
            "CHARGE %", "T IGBT", "T MOTEUR", "DÉVIATION", "INVERSIONS", "COURSE m", "ANOMALIES", "SANTÉ",
        };

        public VectorM5HomingPlugin Plugin { get; }

        /// <summary>
        /// True while OnLoaded copies settings into the controls; the finally there clears it even
        /// if a build step throws.
        /// </summary>
        private bool _suspendUiEvents;
        /// <summary>
        /// Raised while code sets the Motion/maintenance checkboxes or the slider itself, so their
        /// change handlers return instead of sending commands.
        /// </summary>
        private bool _toolsFilling;
        /// <summary>
        /// Allows only one height move at a time; slider changes made meanwhile are picked up by
        /// the running loop.
        /// </summary>
        private bool _heightMoving;
        /// <summary>
        /// Created once on the first Loaded and then only stopped and restarted, so the Tick
        /// handler is never attached twice.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Cell handles per slave address. A duplicate address overwrites the earlier entry, whose
        /// grid row then stays on screen but is no longer refreshed.
        /// </summary>
        private readonly Dictionary<byte, DriverRowCells> _driverRows = new Dictionary<byte, DriverRowCells>();

        public SettingsControl(VectorM5HomingPlugin plugin)
        {
            // Plugin is set before InitializeComponent, so it is available from the start.
            Plugin = plugin;
            InitializeComponent();
            Loaded += OnLoaded;
            // Stopping on Unloaded pairs with the Start in OnLoaded; reloading the control resumes
            // the same timer.
            Unloaded += (s, e) => _timer?.Stop();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Raised before the IsChecked assignments so anything those assignments trigger can
            // tell that the change came from loading.
            _suspendUiEvents = true;
            try
            {
                var st = Plugin.Settings;
                // TyreProfile 0, 1 and 2 select Off, Soft and Sport; any other value leaves all
                // three unchecked.
                RbTyreOff.IsChecked = st.TyreProfile == 0;
                RbTyreSoft.IsChecked = st.TyreProfile == 1;
                RbTyreSport.IsChecked = st.TyreProfile == 2;
                ChkSurgeAdaptive.IsChecked = st.SurgeAdaptiveEnabled;
                // Every Loaded rebuilds these sections from the current settings, so drivers
                // enabled since the last load appear.
                BuildDriversGrid();
                BuildChartLegend();
                BuildDriverConfigSection();
                BuildTuningBench();
                RebuildConformityList();
                UpdateToolsPanel();
            }
            finally
            {
                _suspendUiEvents = false;
            }
            AutoCheckPluginOtaOnce();
            // The null test keeps a second Loaded from creating a new timer with a second Tick
            // handler.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                // Ticks run on the UI thread, so the handlers can touch controls directly.
                _timer.Tick += (s, ev) => { RefreshDriversGrid(); DrawTempChart(); UpdatePollStatus(); RefreshConformityIfNeeded(); };
            }
            _timer.Start();
        }

        /// <summary>Ajoute une ligne horodatée au journal du panneau (et au log de diagnostic si diag).</summary>
        private void LogLine(string msg, bool diag)
        {
            // With no TxtLog the panel text is skipped, but a diag message is still forwarded.
            if (TxtLog != null)
            {
                TxtLog.AppendText($"{DateTime.Now:HH:mm:ss} {msg}{Environment.NewLine}");
                TxtLog.ScrollToEnd();
            }
            if (diag) VectorM5HomingPlugin.DiagLog("[ui] " + msg);
        }

        private void UpdatePollStatus()
        {
            if (LblPollStatus == null) return;
            var p = Plugin?.Poller;
            // For example, a running poller shows its cycle count and its mean and max fast-cycle
            // times in ms; a null or stopped poller shows "Polling arrêté".
            LblPollStatus.Text = p != null && p.IsRunning
                ? $"Polling actif — {p.FastCyclesCompleted} cycles, moy. {p.FastCycleAvgMs} ms, max {p.FastCycleMaxMs} ms"
                : "Polling arrêté";
        }

        private void OnResetStats(object sender, RoutedEventArgs e)
        {
            Plugin?.SessionStats?.ResetAll();
            LogLine("Statistiques de session remises à zéro.", true);
        }

        /// <summary>Une ligne par driver activé : en-têtes puis cellules rafraîchies par le timer.</summary>
        private void BuildDriversGrid()
        {
            // Children, rows, columns and the row map are all cleared first, so a rebuild replaces
            // the table instead of stacking rows under the old ones.
            if (GridDrivers == null || Plugin?.Settings?.Drivers == null) return;
            GridDrivers.Children.Clear();
            GridDrivers.RowDefinitions.Clear();
            GridDrivers.ColumnDefinitions.Clear();
            _driverRows.Clear();
            // One auto-width column per header; the header text itself goes in row 0.
            foreach (var h in DriverGridHeaders) GridDrivers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GridDrivers.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < DriverGridHeaders.Length; c++) AddDriverTextCell(0, c, DriverGridHeaders[c], BrushTxt3);

            // Driver rows start at 1 because row 0 holds the headers; disabled or null drivers get
            // no row.
            int row = 1;
            foreach (var d in Plugin.Settings.Drivers.Where(x => x != null && x.Enabled))
            {
                GridDrivers.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int col = 0;
                // The local function captures row and col and post-increments col on each call.
                // The initializer's field order therefore sets the column order, from Role at 0 to
                // Health at 16.
                TextBlock Cell(string text = "—") => AddDriverTextCell(row, col++, text, null, TextAlignment.Right);
                _driverRows[d.SlaveAddress] = new DriverRowCells
                {
                    Role = Cell((d.Name ?? "?") + " · @" + d.SlaveAddress), Link = Cell(), Position = Cell(), Speed = Cell(),
                    SpeedPeak = Cell(), Torque = Cell(), TorquePeak = Cell(), Current = Cell(), BusV = Cell(), Load = Cell(),
                    TempIgbt = Cell(), TempMotor = Cell(), Deviation = Cell(), Cycles = Cell(), TravelM = Cell(),
                    Anomalies = Cell(), Health = Cell(),
                };
                row++;
            }
            // Filled at once so values show without waiting for the first tick.
            RefreshDriversGrid();
        }

        private void RefreshDriversGrid()
        {
            foreach (var kv in _driverRows)
            {
                // A snapshot is read per driver. If there are no stats, the row is skipped and
                // keeps its placeholders or last values.
                var s = Plugin.SessionStats?.GetStats(kv.Key)?.Snapshot();
                var c = kv.Value;
                if (s == null) continue;
                c.Link.Text = s.IsCommunicating ? "●" : "○";
                c.Link.Foreground = s.IsCommunicating ? BrushLinkOk : BrushLinkLost;
                c.Position.Text = s.PositionCurrentMm.ToString("F1");
                c.Speed.Text = s.SpeedCurrentMmPerSec.ToString("F0");
                c.SpeedPeak.Text = s.SpeedMaxMmPerSec.ToString("F0");
                c.Torque.Text = s.TorqueCurrentPct.ToString("F1");
                c.TorquePeak.Text = s.TorqueMaxPct.ToString("F1");
                c.Current.Text = s.CurrentRmsAmps.ToString("F1");
                c.BusV.Text = s.BusVoltageCurrent.ToString("F0");
                c.Load.Text = s.LoadRatioCurrent.ToString("F0");
                c.TempIgbt.Text = s.TempDriverCurrent.ToString("F1");
                c.TempMotor.Text = s.TempMotorCurrent.ToString("F1");
                // Deviation, Cycles and Anomalies are written without a format string; the other
                // figures use fixed decimals.
                c.Deviation.Text = s.DeviationCurrent.ToString();
                c.Cycles.Text = s.DirectionChangeCount.ToString();
                // Travel is kept in mm and shown in m with two decimals, e.g. 2500 mm gives
                // "2.50".
                c.TravelM.Text = (s.CumulativeTravelMm / 1000.0).ToString("F2");
                c.Anomalies.Text = s.AnomalyCount.ToString();
                c.Anomalies.Foreground = s.AnomalyCount > 0 ? BrushAmber : BrushTxt0;
                c.Health.Text = $"{s.HealthStatus} ({s.HealthScore:F0})";
                // Score at or above 75 is green, 40 to below 75 amber, below 40 red; e.g. 80
                // green, 50 amber, 39 red.
                c.Health.Foreground = s.HealthScore >= 75 ? BrushLinkOk : s.HealthScore >= 40 ? BrushAmber : BrushRed;
            }
        }

        /// <summary>Légende du graphe de température : une couleur de _chartPalette par driver activé.</summary>
        private void BuildChartLegend()
        {
            // Legend order follows the enabled drivers in the same order as DrawTempChart, with i
            // starting at 0 in both.
            if (ChartLegend == null || Plugin?.Settings?.Drivers == null) return;
            ChartLegend.Children.Clear();
            int i = 0;
            foreach (var d in Plugin.Settings.Drivers.Where(x => x != null && x.Enabled))
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
                item.Children.Add(new Rectangle { Width = 10, Height = 10, Margin = new Thickness(0, 0, 5, 0),
                    Fill = new SolidColorBrush(_chartPalette[i++ % _chartPalette.Length]) });
                // A driver with no name is shown as "#" followed by its slave address.
                item.Children.Add(new TextBlock { Text = d.Name ?? "#" + d.SlaveAddress, Foreground = BrushTxt1, FontSize = 11 });
                ChartLegend.Children.Add(item);
            }
        }

        /// <summary>Courbes de TempDriverHistory (0–100 °C), mêmes couleurs que la légende.</summary>
        private void DrawTempChart()
        {
            if (TempChart == null || Plugin?.SessionStats == null) return;
            TempChart.Children.Clear();
            // Before layout these sizes are zero, and all points collapse onto the origin until a
            // later tick redraws.
            double w = TempChart.ActualWidth, h = TempChart.ActualHeight;
            int i = 0;
            foreach (var d in Plugin.Settings.Drivers.Where(x => x != null && x.Enabled))
            {
                var color = _chartPalette[i++ % _chartPalette.Length];
                var stats = Plugin.SessionStats.GetStats(d.SlaveAddress);
                if (stats == null) continue;
                List<TemperatureSample> pts;
                // The history is copied under SyncRoot so other writers cannot change it during
                // enumeration; drawing then works on the copy outside the lock.
                lock (stats.SyncRoot) pts = stats.TempDriverHistory.ToList();
                var line = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 1.5 };
                // Points are spread evenly across the width. A single point sits at x 0. Values
                // are clamped to 0–100 and inverted for screen y, e.g. 25 with height 200 gives y
                // = 150.
                for (int k = 0; k < pts.Count; k++)
                    line.Points.Add(new Point(pts.Count > 1 ? k * w / (pts.Count - 1) : 0,
                        h - Math.Max(0, Math.Min(100, pts[k].Value)) / 100.0 * h));
                TempChart.Children.Add(line);
            }
        }

        private void GoToDiag()
        {
            // Switches the main tab control to TabPlugin.
            if (MainTabs != null) MainTabs.SelectedItem = TabPlugin;
        }

        private void SetOtaProgress(int done, int total, string text)
        {
            // Maximum is kept at least 1, so a total of zero still gives a valid range.
            FwProgress.Maximum = Math.Max(1, total);
            FwProgress.Value = done;
            LblFwStatus.Text = text;
        }

        private void SetFwStatusText(string text, string brushKey, int progress)
        {
            LblFwStatus.Text = text;
            // The brush comes from the resources by key; FindResource throws if the key is not
            // found.
            LblFwStatus.Foreground = (Brush)FindResource(brushKey);
            FwProgress.Value = progress;
        }

        private void OnOtaBlockProgress(int done, int total)
        {
            // Invoke runs the update on the UI thread and blocks the calling thread until it is
            // done, so progress callbacks can come from a background thread.
            this.Dispatcher.Invoke(new Action(() => {
                SetOtaProgress(done, total,
                    string.Format("{0}/{1} blocs", done, total));
            }));
        }

        private void OnOtaStatus(string s)
        {
            // Every status message also resets the progress bar to 0.
            this.Dispatcher.Invoke(new Action(() =>
                SetFwStatusText(s, "Txt1", 0)));
        }

        /// <summary>
        /// Adds a cell to GridDrivers at the given row and column and returns it so the caller can
        /// keep the handle for later refreshes.
        /// </summary>
        private TextBlock AddDriverTextCell(int rowIdx, int col, string text, Brush fg = null, TextAlignment align = TextAlignment.Left)
        {
            var tb = new TextBlock {
                Text = text,
                FontFamily = MonoFont,
                FontSize = 12,
                Foreground = fg ?? BrushTxt0,
                Padding = new Thickness(10, 7, 6, 7),
                TextAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(tb, rowIdx);
            Grid.SetColumn(tb, col);
            GridDrivers.Children.Add(tb);
            return tb;
        }

        private class DriverBlockCells {
            public Border Root;
            public Border HealthBox;
            public Border ConfBox;
            public Border IconBox;
            public Path Icon;
            public Rectangle CornerTL;
            public Rectangle CornerTR;
            public Rectangle CornerBL;
            public Rectangle CornerBR;
            public TextBlock Link;
            public TextBlock Name;
            public TextBlock Value;
            public TextBlock HealthLbl;
            public TextBlock Temp;
            public TextBlock Conf;
            public Ellipse HealthLed;
            public Ellipse ConfLed;
            public Rectangle GaugeFill;
            public Border GaugeHost;
        }

        /// <summary>
        /// One TextBlock per driver grid column, in header order.
        /// </summary>
        private class DriverRowCells {
            public TextBlock Role;
            public TextBlock Link;
            public TextBlock Position;
            public TextBlock Speed;
            public TextBlock SpeedPeak;
            public TextBlock Torque;
            public TextBlock TorquePeak;
            public TextBlock Current;
            public TextBlock BusV;
            public TextBlock Load;
            public TextBlock TempIgbt;
            public TextBlock TempMotor;
            public TextBlock Deviation;
            public TextBlock Cycles;
            public TextBlock TravelM;
            public TextBlock Anomalies;
            public TextBlock Health;
        }

        /// <summary>
        /// One entry of the tuning table, holding a label, a register address, the Sup and Ro flags
        /// and a Baseline text.
        /// </summary>
        private class TuningParam {
            public string Label;
            public ushort Addr;
            public bool Sup;
            public string Baseline;
            public bool Ro;
        }

        // Assistant d'adressage : ecrit l'adresse suivante dans le driver detecte
        // et lui attribue l'axe choisi dans le menu deroulant.
        private async void WizardWriteAddress()
        {
            // Does nothing unless a detected driver address (non-zero) is held.
            if (Plugin == null || _addrDetected == 0) return;

            // Targets are handed out in sequence from 2: the first driver written gets 2, and
            // after two drivers the next gets 4.
            byte target = (byte)(_wizAddressed.Count + 2);
            // The axis comes from the combo text, which must match a Label of WizAxisOptions.
            var selected = CmbWizAxis?.SelectedItem as ComboBoxItem;
            string roleLabel = selected?.Content?.ToString();
            if (string.IsNullOrEmpty(roleLabel)) {
                if (LblAddrStatus != null) {
                    LblAddrStatus.Text = "Choisis d'abord l'axe de ce driver (menu déroulant).";
                    LblAddrStatus.Foreground = (Brush)FindResource("Amber");
                }
                return;
            }

            // With no matching label, FirstOrDefault gives the default tuple, whose VerinType and
            // DriverName are null.
            var option = WizAxisOptions.FirstOrDefault(o => o.Label == roleLabel);
            if (LblAddrStatus != null) {
                LblAddrStatus.Text = "Enregistrement de « " + roleLabel + " »…";
                LblAddrStatus.Foreground = (Brush)FindResource("Txt2");
            }
            if (BtnAddrWrite != null) {
                // Disabled during the write so a second click cannot start another write for the
                // same driver.
                BtnAddrWrite.IsEnabled = false;
            }

            try {
                bool ok = await Plugin.SetDriverModbusAddress(_addrDetected, target);
                if (ok) {
                    // Clearing the detection is what disables the write button again at the end.
                    _addrDetected = 0;
                    _wizAddressed.Add(target);
                    _wizRolesUsed.Add(roleLabel);

                    // The axis is recorded on the settings entry that already has the new address.
                    // If there is none, nothing is assigned, but the settings are still saved.
                    DriverEntry entry = Plugin.Settings?.Drivers?.FirstOrDefault(d => d.SlaveAddress == target);
                    if (entry != null) {
                        entry.VerinType = option.VerinType;
                        entry.Name = option.DriverName;
                        entry.Enabled = true;
                    }
                    Plugin.SaveSettings();
                    PopulateAxisCombo();
                    UpdateAddrProgress();
                    UpdateNextRoleLabel();

                    // Finished only when a target count is set (above zero) and reached; otherwise
                    // the wizard goes back to stage 1 for the next driver.
                    bool allDone = _wizAddrTarget > 0 && _wizAddressed.Count >= _wizAddrTarget;
                    if (LblAddrStatus != null) {
                        LblAddrStatus.Text = allDone
                            ? "✓ « " + roleLabel + " » enregistré. Tous les vérins sont faits."
                            : "✓ « " + roleLabel + " » enregistré.";
                        LblAddrStatus.Foreground = (Brush)FindResource("Green");
                    }
                    if (LblAddrDetected != null) {
                        LblAddrDetected.Text = "";
                    }
                    if (!allDone) {
                        SetAddrStage(1);
                        UpdateAddrStep1Text();
                    }
                } else if (LblAddrStatus != null) {
                    LblAddrStatus.Text = "✗ Échec de l'écriture de l'adresse.";
                    LblAddrStatus.Foreground = (Brush)FindResource("Red");
                }
            } catch (Exception ex) {
                if (LblAddrStatus != null) {
                    LblAddrStatus.Text = "Erreur : " + ex.Message;
                    LblAddrStatus.Foreground = (Brush)FindResource("Red");
                }
            }
            // Re-enabled only if a detected address is still held, as after a failed write.
            if (BtnAddrWrite != null) {
                BtnAddrWrite.IsEnabled = _addrDetected != 0;
            }
        }

        private void OnAddrWrite(object sender, RoutedEventArgs e)
        {
            // async void call: the wizard catches its own exceptions and reports them in
            // LblAddrStatus.
            WizardWriteAddress();
        }

        private void OnMaintenanceToggle(object sender, RoutedEventArgs e)
        {
            ToggleMaintenanceMode();
        }

        /// <summary>Motion ON/OFF : session FX de la box.</summary>
        private async void OnMotionToggle(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in UpdateToolsPanel raises this handler too; the _toolsFilling
            // test keeps that from sending a command.
            if (_toolsFilling || Plugin == null) return;
            bool want = ChkMotion.IsChecked == true;
            // Stays disabled during the call; UpdateToolsPanel re-enables it according to the
            // session state.
            ChkMotion.IsEnabled = false;
            LogLine(want ? "Motion : activation…" : "Motion : désactivation…", true);
            try {
                // The plugin call runs on a worker thread so the UI stays responsive; the handler
                // resumes on the UI thread after the await.
                await Task.Run(() => {
                    if (want) {
                        Plugin.ActivateMotion();
                        return;
                    }
                    Plugin.DeactivateMotion();
                });
                LogLine(want ? "✓ Motion actif." : "✓ Motion coupé.", true);
            } catch (Exception ex) {
                LogLine("✗ Motion : " + ex.Message, true);
            }
            // Resyncs the checkbox with FxSessionActive, so the box reflects the real session
            // state after a failed activation.
            UpdateToolsPanel();
        }

        /// <summary>Curseur de hauteur : déplace les vérins tenus (un déplacement à la fois).</summary>
        private async void OnMaintenanceHeightChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Acts only while the FX session is active and no other move is running.
            if (_toolsFilling || _heightMoving || Plugin == null || !Plugin.FxSessionActive) return;
            _heightMoving = true;
            double cm;
            try {
                // Moves to the slider's current value, then repeats while the slider has changed
                // during the move. Drag from 40 to 55 during a move to 40: the events are ignored,
                // the loop sees 55 and moves there. Values in between are dropped.
                do {
                    cm = SldMaintenanceHeight.Value;
                    await Task.Run(() => Plugin.SetMaintenanceHeight(cm));
                } while (SldMaintenanceHeight.Value != cm && Plugin.FxSessionActive);
            } catch (Exception ex) {
                LogLine("✗ Mode maintien : " + ex.Message, true);
            }
            // Cleared after the loop and after any exception, so the next change can start a move.
            _heightMoving = false;
        }

        private void OnHeightUp(object sender, RoutedEventArgs e)
        {
            // Changes the value by SmallChange, which raises the slider's value-changed handler
            // and so moves the cylinders.
            SldMaintenanceHeight.Value += SldMaintenanceHeight.SmallChange;
        }

        private void OnHeightDown(object sender, RoutedEventArgs e)
        {
            SldMaintenanceHeight.Value -= SldMaintenanceHeight.SmallChange;
        }

        /// <summary>Active les commandes de Motion / maintien selon l'état de la session FX.</summary>
        private void UpdateToolsPanel()
        {
            if (Plugin == null || ChkMaintenance == null) return;
            // Maintenance counts only while checked and the session is active. Motion is the
            // active session without maintenance, so at most one of the two is on.
            bool maintenance = ChkMaintenance.IsChecked == true && Plugin.FxSessionActive;
            bool motion = Plugin.FxSessionActive && !maintenance;
            _toolsFilling = true;
            try {
                ChkMotion.IsChecked = motion;
                ChkMotion.IsEnabled = !maintenance;
                ChkMaintenance.IsChecked = maintenance;
                // Each checkbox is disabled while the other mode is on, so the two modes cannot be
                // requested together.
                ChkMaintenance.IsEnabled = !motion;
            } finally {
                _toolsFilling = false;
            }
            // The height slider and arrows work only in maintenance mode.
            SldMaintenanceHeight.IsEnabled = maintenance;
            BtnHeightUp.IsEnabled = maintenance;
            BtnHeightDown.IsEnabled = maintenance;
        }

        // Mode maintien : monte les verins a la hauteur de maintenance ou les redescend.
        private async void ToggleMaintenanceMode()
        {
            if (_toolsFilling || Plugin == null) return;

            // An unchecked or null-state checkbox both mean "stop maintenance".
            bool want = ChkMaintenance != null && ChkMaintenance.IsChecked.GetValueOrDefault();
            if (ChkMaintenance != null) {
                ChkMaintenance.IsEnabled = false;
            }
            LogLine(want
                ? string.Format("Mode maintien : montée à {0:F0} cm…", VectorM5HomingPlugin.MaintenanceHeightCm)
                : "Mode maintien coupé : descente des vérins…", true);

            try {
                await Task.Run(() => {
                    if (want) {
                        Plugin.StartMaintenance();
                        return;
                    }
                    Plugin.StopMaintenance();
                });

                // After a successful start the slider is set to MaintenanceHeightCm under the
                // guard, so this assignment does not send another move.
                if (want && SldMaintenanceHeight != null) {
                    _toolsFilling = true;
                    try {
                        SldMaintenanceHeight.Value = VectorM5HomingPlugin.MaintenanceHeightCm;
                    } finally {
                        _toolsFilling = false;
                    }
                }
                LogLine(want ? "✓ Vérins tenus. Montez au curseur ou aux flèches." : "✓ Vérins au sol.", true);
            } catch (Exception ex) {
                LogLine("✗ Mode maintien : " + ex.Message, true);
                // On failure the checkbox is unchecked under the guard, so the uncheck does not
                // call StopMaintenance.
                _toolsFilling = true;
                try {
                    if (ChkMaintenance != null) {
                        ChkMaintenance.IsChecked = false;
                    }
                } finally {
                    _toolsFilling = false;
                }
            }
            // Runs on success and failure alike and re-enables the controls for the resulting
            // state.
            UpdateToolsPanel();
        }
    }
}
