using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VectorM5HomingPlugin;

namespace VectorM5Homing.UI
{
    public partial class SettingsControl : UserControl
    {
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

        private static readonly string[] SlotRoles = new string[]
        {
            "Heave Avant Gauche",
            "Heave Avant Droit",
            "Heave Arrière Gauche",
            "Heave Arrière Droit",
            "Surge",
            "Traction Loss",
        };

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

        private static readonly Color[] _chartPalette = new Color[]
        {
            Color.FromRgb(0xE1, 0x06, 0x00), // #e10600
            Color.FromRgb(0x5B, 0xB7, 0xFF), // #5bb7ff
            Color.FromRgb(0x34, 0xD3, 0x99), // #34d399
            Color.FromRgb(0xFF, 0xB0, 0x20), // #ffb020
            Color.FromRgb(0xB0, 0x7C, 0xFF), // #b07cff
            Color.FromRgb(0x22, 0xD3, 0xEE), // #22d3ee
        };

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

        private void OnOtaBlockProgress(int done, int total)
        {
            this.Dispatcher.Invoke(new Action(() => {
                SetOtaProgress(done, total,
                    string.Format("{0}/{1} blocs", done, total));
            }));
        }

        private void OnOtaStatus(string s)
        {
            this.Dispatcher.Invoke(new Action(() =>
                SetFwStatusText(s, "Txt1", 0)));
        }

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
            if (Plugin == null || _addrDetected == 0) return;

            byte target = (byte)(_wizAddressed.Count + 2);
            var selected = CmbWizAxis?.SelectedItem as ComboBoxItem;
            string roleLabel = selected?.Content?.ToString();
            if (string.IsNullOrEmpty(roleLabel)) {
                if (LblAddrStatus != null) {
                    LblAddrStatus.Text = "Choisis d'abord l'axe de ce driver (menu déroulant).";
                    LblAddrStatus.Foreground = (Brush)FindResource("Amber");
                }
                return;
            }

            var option = WizAxisOptions.FirstOrDefault(o => o.Label == roleLabel);
            string label = roleLabel;
            if (LblAddrStatus != null) {
                LblAddrStatus.Text = "Enregistrement de « " + label + " »…";
                LblAddrStatus.Foreground = (Brush)FindResource("Txt2");
            }
            if (BtnAddrWrite != null) {
                BtnAddrWrite.IsEnabled = false;
            }

            try {
                bool ok = await Plugin.SetDriverModbusAddress(_addrDetected, target);
                if (ok) {
                    _addrDetected = 0;
                    _wizAddressed.Add(target);
                    _wizRolesUsed.Add(roleLabel);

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

                    bool allDone = _wizAddrTarget > 0 && _wizAddressed.Count >= _wizAddrTarget;
                    if (LblAddrStatus != null) {
                        LblAddrStatus.Text = allDone
                            ? "✓ « " + label + " » enregistré. Tous les vérins sont faits."
                            : "✓ « " + label + " » enregistré.";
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
        }

        // Mode maintien : monte les verins a la hauteur de maintenance ou les redescend.
        private async void ToggleMaintenanceMode()
        {
            if (_toolsFilling || Plugin == null) return;

            bool want = ChkMaintenance != null && ChkMaintenance.IsChecked.GetValueOrDefault();
            if (ChkMaintenance != null) {
                ChkMaintenance.IsEnabled = false;
            }
            LogLine(want
                ? string.Format("Mode maintien : montée à {0:F0} cm…", 3.0)
                : "Mode maintien coupé : descente des vérins…", true);

            try {
                await Task.Run(() => {
                    if (want) {
                        Plugin.StartMaintenance();
                        return;
                    }
                    Plugin.StopMaintenance();
                });

                if (want && SldMaintenanceHeight != null) {
                    _toolsFilling = true;
                    try {
                        SldMaintenanceHeight.Value = 3.0;
                    } finally {
                        _toolsFilling = false;
                    }
                }
                LogLine(want ? "✓ Vérins tenus. Montez au curseur ou aux flèches." : "✓ Vérins au sol.", true);
            } catch (Exception ex) {
                LogLine("✗ Mode maintien : " + ex.Message, true);
                _toolsFilling = true;
                try {
                    if (ChkMaintenance != null) {
                        ChkMaintenance.IsChecked = false;
                    }
                } finally {
                    _toolsFilling = false;
                }
            }
            UpdateToolsPanel();
        }
    }
}
