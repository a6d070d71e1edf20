/*
 * Builds and drives the tuning bench and silence options in the settings panel, and renders one
 * conformity card per driver. BuildTuningBench runs once: it fills the driver combo, loads the
 * silence fields, then adds one grid row per entry of _tuningParams and records each row's text
 * box and indicator in _tuningCells. The Read, Apply, All and reset buttons send their requests
 * through Plugin.ManualReadParam, ManualWriteParam and ManualWriteParamAll, using the Modbus
 * address from the combo's selected item. RefreshTuningValues walks _tuningCells to re-read every
 * parameter. BuildConformityCard turns a DriverConformityResult into a header, an encoder line and
 * a per-check table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VectorM5Homing.Conformity;

namespace VectorM5Homing.UI
{
    /// <summary>
    /// Plugin settings panel.
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Set before any rows are built, so later calls to BuildTuningBench return at once and the
        /// bench is never built twice; OnTuningDriverChanged also waits for it before refreshing.
        /// </summary>
        private bool _tuningBuilt;
        /// <summary>
        /// True only while FillTuningDrivers sets the combo's selection itself. It stops the
        /// SelectionChanged handler from starting a full re-read of every parameter.
        /// </summary>
        private bool _tuningFilling;
        /// <summary>
        /// One entry per built row, in _tuningParams order. RefreshTuningValues uses it to update
        /// every value box and indicator without walking the visual tree.
        /// </summary>
        private readonly List<(TuningParam param, TextBox valueBox, TextBlock indicator)> _tuningCells =
            new List<(TuningParam param, TextBox valueBox, TextBlock indicator)>();

        /// <summary>Build the tuning bench: one row per tunable parameter,
        /// with Read / Apply / → All / reset controls.</summary>
        private void BuildTuningBench()
        {
            // Building needs the row container and the driver list, so it returns when either is
            // missing. A later call can still build the bench because the flag is not set yet.
            if (TuningRows == null || _tuningBuilt || Plugin?.Settings?.Drivers == null) return;
            // The flag is already true when FillTuningDrivers selects the first driver, so only
            // _tuningFilling keeps that selection from starting a refresh.
            _tuningBuilt = true;

            // The combo is filled first so a target exists before any button can be clicked. The
            // silence fields are loaded next, in the same one-time pass.
            FillTuningDrivers();
            InitSilenceFields();

            // Each row is an eight-column grid: label (star), value box 84, baseline 56, indicator
            // 66, Read 48, Apply 74, All 60 and reset 34 pixels.
            foreach (var p in _tuningParams)
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

                var lblName = new TextBlock { Text = p.Label, FontFamily = MonoFont, FontSize = 11.5,
                    Foreground = BrushTxt1, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(lblName, 0);
                row.Children.Add(lblName);

                // The box starts at the baseline text rather than the driver's value, and it is
                // read-only for parameters marked Ro. A real value only appears after Read or a
                // refresh.
                var txt = new TextBox { Text = p.Baseline, Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(2, 2, 2, 2),
                    HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                    IsReadOnly = p.Ro };
                Grid.SetColumn(txt, 1);
                row.Children.Add(txt);

                // The baseline column stays fixed and shows the reference value that
                // UpdateTuningIndicator compares against.
                var lblBase = new TextBlock { Text = p.Baseline, FontFamily = MonoFont, FontSize = 11, Foreground = BrushTxt3,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(lblBase, 2);
                row.Children.Add(lblBase);

                // The indicator starts at "—" until a read or write gives it a value to compare
                // with the baseline.
                var ind = new TextBlock { Text = "—", FontFamily = MonoFont, FontSize = 10.5, Foreground = BrushTxt3,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(ind, 3);
                row.Children.Add(ind);

                // The cell is recorded before the buttons are added, so a row that is read-only
                // can still be refreshed by RefreshTuningValues.
                _tuningCells.Add((p, txt, ind));

                var btnRead = new Button { Content = "Lire", Style = (Style)FindResource("SecButton"),
                    Padding = new Thickness(4, 3, 4, 3), FontSize = 10.5, Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center };
                // Each handler captures this iteration's p, txt and ind, so each button acts only
                // on its own row.
                btnRead.Click += async (s, e) => await TuningRead(p, txt, ind);
                Grid.SetColumn(btnRead, 4);
                row.Children.Add(btnRead);

                // Read-only parameters get only the Read button. Columns 5 to 7 stay empty so
                // their rows still line up with the writable ones.
                if (!p.Ro)
                {
                    var btnApply = new Button { Content = "Appliquer", Style = (Style)FindResource("SecButton"),
                        Padding = new Thickness(4, 3, 4, 3), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "Appliquer au driver ciblé" };
                    btnApply.Click += async (s, e) => await TuningApply(p, txt, ind);
                    Grid.SetColumn(btnApply, 5);
                    row.Children.Add(btnApply);

                    var btnAll = new Button { Content = "→ Tous", Style = (Style)FindResource("SecButton"),
                        Padding = new Thickness(4, 3, 4, 3), FontSize = 10.5, Margin = new Thickness(4, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center, ToolTip = "Appliquer cette valeur à TOUS les drivers activés" };
                    btnAll.Click += async (s, e) => await TuningApplyAll(p, txt, ind);
                    Grid.SetColumn(btnAll, 6);
                    row.Children.Add(btnAll);

                    var btnReset = new Button { Content = "↺", Style = (Style)FindResource("SecButton"),
                        Padding = new Thickness(2, 3, 2, 3), FontSize = 12, Margin = new Thickness(4, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center, ToolTip = "Remettre la valeur usine (" + p.Baseline + ")" };
                    // Reset writes the baseline text into the box and then goes through the same
                    // TuningApply path. It therefore needs a selected target, and the text keeps
                    // the baseline even if the write fails.
                    btnReset.Click += async (s, e) => { txt.Text = p.Baseline; await TuningApply(p, txt, ind); };
                    Grid.SetColumn(btnReset, 7);
                    row.Children.Add(btnReset);
                }

                // Rows are appended in parameter order, so the screen order matches _tuningCells.
                TuningRows.Children.Add(row);
            }
        }

        /// <summary>Fill the bench driver combo box with the configured (enabled) drivers,
        /// then select the first one.</summary>
        private void FillTuningDrivers()
        {
            // Returns before touching the combo when it or the driver list is missing, so an
            // earlier list stays as it was.
            if (CmbTuningDriver == null || Plugin?.Settings?.Drivers == null) return;
            // The combo is cleared first so that calling this again does not duplicate entries.
            CmbTuningDriver.Items.Clear();
            var drivers = Plugin.Settings.Drivers;
            for (int i = 0; i < drivers.Count; i++)
            {
                var d = drivers[i];
                if (d == null || !d.Enabled) continue;
                // The fallback number uses the list index, so skipped or disabled slots still
                // count: an unnamed third entry shows as "Slot 3" even if the first two are
                // disabled.
                string name = string.IsNullOrEmpty(d.Name) ? "Slot " + (i + 1) : d.Name;
                CmbTuningDriver.Items.Add(new ComboBoxItem
                {
                    Content = name + " · @" + d.SlaveAddress,
                    Tag = d.SlaveAddress,
                    Foreground = BrushComboInk
                });
            }
            // Setting SelectedIndex raises SelectionChanged at once. The flag makes
            // OnTuningDriverChanged only update the label and skip the re-read.
            _tuningFilling = true;
            if (CmbTuningDriver.Items.Count > 0)
                CmbTuningDriver.SelectedIndex = 0;
            _tuningFilling = false;
            // Called directly because, with no enabled drivers, no selection event fires and the
            // label must still show "—".
            UpdateTuningDriverLabel();
        }

        /// <summary>When the target driver changes: update the 'applied to' label
        /// and re-read all parameters on the new target.</summary>
        private async void OnTuningDriverChanged(object sender, SelectionChangedEventArgs e)
        {
            // The label updates on every selection change, including the ones FillTuningDrivers
            // makes.
            UpdateTuningDriverLabel();
            // A full re-read only happens on a change the user makes after the bench exists.
            if (_tuningFilling || !_tuningBuilt) return;
            await RefreshTuningValues();
        }

        private void UpdateTuningDriverLabel()
        {
            if (LblTuningDriver == null) return;
            var it = CmbTuningDriver?.SelectedItem as ComboBoxItem;
            LblTuningDriver.Text = it?.Content?.ToString() ?? "—";
        }

        /// <summary>Modbus address of the driver selected in the tuning bench combo.</summary>
        private byte SelectedTuningSlave()
        {
            var it = CmbTuningDriver?.SelectedItem as ComboBoxItem;
            // Returns the address only when the item's Tag holds a boxed byte. Otherwise it
            // returns 0, which every caller treats as "no target selected".
            if (it?.Tag is byte b) return b;
            return 0;
        }

        private async Task TuningRead(TuningParam p, TextBox txt, TextBlock ind)
        {
            var slave = SelectedTuningSlave();
            // Stops before any Modbus call when no driver is selected.
            if (slave == 0) { SetTuningStatus("Choisis un driver cible.", false); return; }

            // p.Sup is passed along with the address. On success, the text box, the indicator and
            // a green status line all show the value read.
            var (ok, value, err) = await Plugin.ManualReadParam(slave, p.Addr, p.Sup);
            if (ok)
            {
                txt.Text = value.ToString();
                UpdateTuningIndicator(p, value, ind);
                SetTuningStatus($"#{slave} · {p.Label} = {value}", true);
            }
            else
            {
                SetTuningStatus("Lecture KO (" + p.Label + ") : " + err, false);
            }
        }

        private async Task TuningApply(TuningParam p, TextBox txt, TextBlock ind)
        {
            var slave = SelectedTuningSlave();
            if (slave == 0) { SetTuningStatus("Choisis un driver cible.", false); return; }

            int val;
            // Blank or non-integer text is rejected before any write, so " 12 " is accepted but
            // "12.5" or "" is not.
            if (!int.TryParse((txt.Text ?? "").Trim(), out val))
            {
                SetTuningStatus("Valeur invalide pour " + p.Label + ".", false);
                return;
            }

            // The indicator only changes after the driver confirms the write. On failure, the box
            // keeps the typed value and the status shows the error.
            var (ok, err) = await Plugin.ManualWriteParam(slave, p.Addr, val, p.Sup);
            if (ok)
            {
                UpdateTuningIndicator(p, val, ind);
                SetTuningStatus($"✓ #{slave} · {p.Label} = {val} appliqué", true);
            }
            else
            {
                SetTuningStatus("✗ " + p.Label + " : " + err, false);
            }
        }

        private async Task TuningApplyAll(TuningParam p, TextBox txt, TextBlock ind)
        {
            int val;
            if (!int.TryParse((txt.Text ?? "").Trim(), out val))
            {
                SetTuningStatus("Valeur invalide pour " + p.Label + ".", false);
                return;
            }

            // Writes to every driver the plugin targets, not to the combo selection, so no target
            // check is made. It returns the success count, the failure count and the last error.
            var (n, fail, lastErr) = await Plugin.ManualWriteParamAll(p.Addr, val, p.Sup);
            // The indicator is updated even when some drivers failed, so it shows the value sent,
            // not what each driver holds.
            UpdateTuningIndicator(p, val, ind);
            if (fail == 0)
                SetTuningStatus($"✓ {p.Label} = {val} → {n} driver(s)", true);
            else
                SetTuningStatus($"⚠ {p.Label} = {val} : {n} OK, {fail} échec ({lastErr})", false);
        }

        private void UpdateTuningIndicator(TuningParam p, int value, TextBlock ind)
        {
            if (ind == null) return;
            // A baseline that is not an integer blanks the indicator, because there is nothing to
            // compare. For example, with baseline "12", value 12 shows "standard" in green and 15
            // shows "modifié" in amber.
            if (!int.TryParse(p.Baseline, out int baseVal)) { ind.Text = ""; return; }
            if (value == baseVal) { ind.Text = "standard"; ind.Foreground = (Brush)FindResource("Green"); }
            else { ind.Text = "modifié"; ind.Foreground = (Brush)FindResource("Amber"); }
        }

        private void SetTuningStatus(string msg, bool ok)
        {
            if (LblTuningStatus == null) return;
            LblTuningStatus.Text = msg;
            // The brush resource is chosen from the ok flag: "Green" for success, "Red" otherwise.
            LblTuningStatus.Foreground = (Brush)FindResource(ok ? "Green" : "Red");
        }

        /// <summary>Checkbox 'Silence auto' toggled from the Réglages tab: enable/disable
        /// the automatic silence mode.</summary>
        private void OnSilenceToggle(object sender, RoutedEventArgs e)
        {
            if (Plugin?.Settings == null) return;
            // Before switching the mode, this handler writes fixed values into the settings: rest
            // stiffness 9, drive stiffness 12 and a 2.0 s idle delay. Anything typed in the
            // silence fields is replaced.
            Plugin.Settings.SilenceRestStiffness = 9;
            Plugin.Settings.SilenceDriveStiffness = 12;
            Plugin.Settings.SilenceIdleSeconds = 2.0;
            // Only an explicit check counts as on. Unchecked and indeterminate both switch the
            // mode off.
            Plugin.SetSilenceAuto(ChkSilence?.IsChecked == true);
        }

        /// <summary>Initialise les champs silence depuis les réglages + la case à cocher.</summary>
        private void InitSilenceFields()
        {
            if (Plugin?.Settings == null) return;
            // Both checkboxes show the same stored SilenceAutoEnabled flag.
            if (ChkSilence != null) ChkSilence.IsChecked = Plugin.Settings.SilenceAutoEnabled;
            if (ChkSilenceAuto != null) ChkSilenceAuto.IsChecked = Plugin.Settings.SilenceAutoEnabled;
            if (TxtRestStiff != null) TxtRestStiff.Text = Plugin.Settings.SilenceRestStiffness.ToString();
            if (TxtDriveStiff != null) TxtDriveStiff.Text = Plugin.Settings.SilenceDriveStiffness.ToString();
            // "0.#" with the invariant culture shows 2.0 as "2" and 1.5 as "1.5", matching the dot
            // form that ApplySilenceFields parses.
            if (TxtSilenceIdle != null) TxtSilenceIdle.Text = Plugin.Settings.SilenceIdleSeconds.ToString("0.#", CultureInfo.InvariantCulture);
            if (ChkVerboseLog != null) ChkVerboseLog.IsChecked = Plugin.Settings.VerboseLogging;
        }

        /// <summary>Active/désactive les logs verbeux. Appliqué
        /// immédiatement + persisté.</summary>
        private void OnVerboseLogToggle(object sender, RoutedEventArgs e)
        {
            if (Plugin?.Settings == null) return;
            // The new state goes to the settings, the static VerboseLog flag and the event logger
            // (when one exists), and is then saved, so it takes effect at once and persists.
            bool on = ChkVerboseLog?.IsChecked == true;
            Plugin.Settings.VerboseLogging = on;
            VectorM5HomingPlugin.VerboseLog = on;
            if (Plugin.EventLogger != null) Plugin.EventLogger.Verbose = on;
            Plugin.SaveSettings();
        }

        /// <summary>Lit et valide les raideurs + délai, les applique (persisté).</summary>
        private bool ApplySilenceFields()
        {
            if (Plugin?.Settings == null) return false;
            // Both stiffnesses must be integers from 1 to 31. If either fails, nothing is stored
            // and false is returned, so callers can tell the fields were rejected.
            if (!int.TryParse((TxtRestStiff.Text ?? "").Trim(), out int rest) || rest < 1 || rest > 31
                || !int.TryParse((TxtDriveStiff.Text ?? "").Trim(), out int drive) || drive < 1 || drive > 31)
            {
                SetRestSilence("Raideurs invalides (attendu 1-31).", false);
                return false;
            }
            double idle = 2.0;
            // A comma is turned into a dot before the invariant parse, so "1,5" becomes 1.5.
            // Unparseable text or a value outside 0.2 to 30 (for example "0.1") falls back to 2.0,
            // and the field is reset to "2" rather than rejected.
            if (!double.TryParse((TxtSilenceIdle.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out idle) || idle < 0.2 || idle > 30)
            {
                idle = 2.0; if (TxtSilenceIdle != null) TxtSilenceIdle.Text = "2";
            }
            // Values are stored and saved only after both stiffnesses have passed, so a bad entry
            // never partly overwrites the settings.
            Plugin.Settings.SilenceRestStiffness = rest;
            Plugin.Settings.SilenceDriveStiffness = drive;
            Plugin.Settings.SilenceIdleSeconds = idle;
            Plugin.SaveSettings();
            return true;
        }

        private void OnSilenceSettingsApply(object sender, RoutedEventArgs e)
        {
            if (ApplySilenceFields()) SetRestSilence("Réglages enregistrés.", true);
        }

        private void OnSilenceAutoToggle(object sender, RoutedEventArgs e)
        {
            if (Plugin?.Settings == null) return;
            // If the fields are rejected, the checkbox goes back to the stored state and
            // SetSilenceAuto is not called, so the mode never turns on with invalid stiffnesses.
            if (!ApplySilenceFields()) { if (ChkSilenceAuto != null) ChkSilenceAuto.IsChecked = Plugin.Settings.SilenceAutoEnabled; return; }
            // The mode changes only after the validated values are saved, so the status message
            // reports the values that were just stored.
            bool on = ChkSilenceAuto?.IsChecked == true;
            Plugin.SetSilenceAuto(on);
            SetRestSilence(on
                ? $"✓ Mode silence auto ACTIVÉ — repos={Plugin.Settings.SilenceRestStiffness}, jeu={Plugin.Settings.SilenceDriveStiffness}, délai={Plugin.Settings.SilenceIdleSeconds.ToString("0.#", CultureInfo.InvariantCulture)}s."
                : $"Mode silence auto désactivé — raideur remise à {Plugin.Settings.SilenceDriveStiffness} (ferme).", true);
        }

        private void SetRestSilence(string msg, bool ok)
        {
            if (LblRestSilence == null) return;
            LblRestSilence.Text = msg;
            LblRestSilence.Foreground = (Brush)FindResource(ok ? "Green" : "Red");
        }

        /// <summary>Read every tunable parameter on the selected target driver and
        /// refresh the table (values + modified/standard indicator).</summary>
        private async Task RefreshTuningValues()
        {
            var slave = SelectedTuningSlave();
            if (slave == 0) { SetTuningStatus("Choisis un driver cible.", false); return; }
            // The refresh button is disabled while reads are in progress, so a second click cannot
            // start an overlapping pass.
            if (BtnTuningRefresh != null) BtnTuningRefresh.IsEnabled = false;
            SetTuningStatus($"Lecture de tous les paramètres sur #{slave}…", true);
            int okc = 0, ko = 0;
            // Parameters are read one after another, each awaited before the next. On the UI
            // thread, each value box updates as soon as its read completes.
            foreach (var (param, valueBox, indicator) in _tuningCells)
            {
                // The error text is dropped here. A failed read only counts against the total and
                // resets the indicator.
                var (ok, value, _) = await Plugin.ManualReadParam(slave, param.Addr, param.Sup);
                if (ok)
                {
                    valueBox.Text = value.ToString();
                    UpdateTuningIndicator(param, value, indicator);
                    okc++;
                }
                else
                {
                    // On failure, only the indicator is cleared. The value box keeps its previous
                    // text, which may come from another driver or the baseline.
                    indicator.Text = "—";
                    ko++;
                }
            }
            // The status is green only when every read succeeded. For example, 10 parameters with
            // 2 failures shows "8 lus, 2 échec(s)." in red.
            SetTuningStatus($"#{slave} rafraîchi : {okc} lus" + (ko > 0 ? $", {ko} échec(s)." : "."), ko == 0);
            if (BtnTuningRefresh != null) BtnTuningRefresh.IsEnabled = true;
        }

        private async void OnTuningRefresh(object sender, RoutedEventArgs e)
        {
            await RefreshTuningValues();
        }

        /// <summary>
        /// Returns a bordered card with a header row, an encoder line, an optional note and, when
        /// there are checks, a table with one row per check. The caller decides where the card
        /// goes.
        /// </summary>
        private Border BuildConformityCard(DriverConformityResult res, DriverEntry entry)
        {
            var card = new Border
            {
                Background = (Brush)FindResource("Bg1"),
                BorderBrush = (Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var stack = new StackPanel();
            card.Child = stack;

            // Header : slave + nom + badge status
            var header = new Grid();
            // The header uses three columns: the address badge and the status take their natural
            // width, and the name fills the rest.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var slaveBadge = new Border
            {
                Background = (Brush)FindResource("Red"),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            slaveBadge.Child = new TextBlock
            {
                Text = "# " + entry.SlaveAddress,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            Grid.SetColumn(slaveBadge, 0);
            header.Children.Add(slaveBadge);

            var nameText = new TextBlock
            {
                Text = entry.Name,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = BrushTxt0,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            header.Children.Add(nameText);

            string statusText;
            Brush statusFg;
            // Only the most serious case sets the badge: unreachable first, then critical,
            // warning, info, and finally all OK. Lower counts are not shown once a higher one
            // applies.
            if (!res.DriverReachable)
            {
                statusText = "● INACCESSIBLE";
                statusFg = BrushLinkLost;
            }
            else if (res.NonConformeCriticalCount > 0)
            {
                statusText = $"● {res.NonConformeCriticalCount} critique(s) / {res.CheckedCount}";
                statusFg = BrushRed;
            }
            else if (res.NonConformeWarningCount > 0)
            {
                statusText = $"● {res.NonConformeWarningCount} warning(s) / {res.CheckedCount}";
                statusFg = BrushAmber;
            }
            else if (res.NonConformeInfoCount > 0)
            {
                statusText = $"● {res.ConformeCount}/{res.CheckedCount} OK ({res.NonConformeInfoCount} info)";
                statusFg = BrushLinkOk;
            }
            else
            {
                statusText = $"● {res.ConformeCount}/{res.CheckedCount} OK";
                statusFg = BrushLinkOk;
            }

            var statusBadge = new TextBlock
            {
                Text = statusText,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = statusFg,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusBadge, 2);
            header.Children.Add(statusBadge);

            stack.Children.Add(header);

            // Actual encoder type line
            var encInfo = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = BrushTxt2,
                TextWrapping = TextWrapping.Wrap
            };
            string encText;
            // The encoder mode value shows "?" when the result has no mode value, even if the
            // driver answered.
            if (!res.DriverReachable)
                encText = "Encodeur actuel : (driver inaccessible)";
            else
                encText = $"Encodeur actuel : {res.ActualEncoderModeLabel} (C00.07 = {(res.ActualEncoderMode?.ToString() ?? "?")})";
            encInfo.Text = encText;
            stack.Children.Add(encInfo);

            // The note is added for the two named actuator types, matched without regard to case.
            if (string.Equals(entry.VerinType, "Surge", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.VerinType, "Traction Loss", StringComparison.OrdinalIgnoreCase))
            {
                var info = new TextBlock
                {
                    Text = "(vérin Surge/Traction Loss : mode absolu multi-turn possible si câble data avec batterie installé)",
                    Foreground = BrushTxt3,
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                stack.Children.Add(info);
            }

            // Divider
            if (res.AllChecks.Count > 0)
            {
                // The divider and table are built only when the result has checks. An unreachable
                // driver with an empty check list shows just the header and encoder line.
                var divider = new Border
                {
                    Height = 1,
                    Background = (Brush)FindResource("Line"),
                    Margin = new Thickness(0, 12, 0, 10)
                };
                stack.Children.Add(divider);

                // Table grid : CODE | DESCRIPTION | EXPECTED | ACTUAL | STATUS
                var tbl = new Grid();
                tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
                tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                tbl.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                AddCell(tbl, 0, 0, "CODE", BrushTxt3, TextAlignment.Left, bold: true);
                AddCell(tbl, 0, 1, "DESCRIPTION", BrushTxt3, TextAlignment.Left, bold: true);
                AddCell(tbl, 0, 2, "ATTENDU", BrushTxt3, TextAlignment.Right, bold: true);
                AddCell(tbl, 0, 3, "LU", BrushTxt3, TextAlignment.Right, bold: true);
                AddCell(tbl, 0, 4, "STATUT", BrushTxt3, TextAlignment.Center, bold: true);

                // Row 0 holds the column headers, so check rows start at 1.
                int row = 1;
                foreach (var c in res.AllChecks)
                {
                    tbl.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    // Even rows (the 2nd, 4th and so on of the checks) get a faint white overlay
                    // across all five columns. It is added before the row's cells so it is drawn
                    // beneath them.
                    if (row % 2 == 0)
                    {
                        var overlay = new Border { Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)) };
                        Grid.SetRow(overlay, row);
                        Grid.SetColumnSpan(overlay, 5);
                        tbl.Children.Add(overlay);
                    }

                    // The read value is shown when there is one. Otherwise "ERR" is shown if a
                    // read error was recorded, and "—" if not.
                    string actualStr = c.ActualValue?.ToString() ?? (!string.IsNullOrEmpty(c.ReadError) ? "ERR" : "—");
                    AddCell(tbl, row, 0, c.Code, BrushTxt0, TextAlignment.Left);
                    AddCell(tbl, row, 1, c.Description, BrushTxt2, TextAlignment.Left);
                    // ExpectedDisplay takes priority when it is non-empty. Otherwise the raw
                    // expected value is printed.
                    AddCell(tbl, row, 2, string.IsNullOrEmpty(c.ExpectedDisplay) ? c.ExpectedValue.ToString() : c.ExpectedDisplay, BrushTxt2, TextAlignment.Right);
                    AddCell(tbl, row, 3, actualStr, BrushTxt0, TextAlignment.Right);

                    string statusTextCell;
                    Brush statusFgCell;
                    // A failed read decides the status whatever the conformity flags say. The
                    // other cases are checked in this order: conform, custom label, optional,
                    // critical, then warning.
                    if (!c.ReadSucceeded)
                    {
                        var err = c.ReadError ?? "";
                        // Looks for the phrase "exception 0x" so it can show the two characters
                        // that follow it. The search ignores case.
                        int idx = err.IndexOf("exception 0x", StringComparison.OrdinalIgnoreCase);
                        // "exception 0x" is 12 characters long, so idx + 14 must fit within the
                        // string to leave two characters. For example, in "Modbus exception 0x02",
                        // idx is 7, so Substring(19, 2) gives "02" and the cell shows "EXC 02".
                        if (idx >= 0 && idx + 14 <= err.Length)
                        {
                            statusTextCell = "EXC " + err.Substring(idx + 12, 2);
                            statusFgCell = BrushOrange;
                        }
                        else if (err.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            statusTextCell = "TIMEOUT";
                            statusFgCell = BrushLinkLost;
                        }
                        else
                        {
                            statusTextCell = "ERR";
                            statusFgCell = BrushLinkLost;
                        }
                    }
                    else if (c.IsConform)
                    {
                        statusTextCell = "✓ OK";
                        statusFgCell = BrushLinkOk;
                    }
                    else if (!string.IsNullOrEmpty(c.NonConformStatusLabel))
                    {
                        // A non-conform check with its own label shows that label in amber, before
                        // the optional, critical and warning cases are considered.
                        statusTextCell = c.NonConformStatusLabel;
                        statusFgCell = BrushAmber;
                    }
                    else if (c.IsOptional)
                    {
                        statusTextCell = "INFO";
                        statusFgCell = BrushTxt2;
                    }
                    else if (c.IsCritical)
                    {
                        statusTextCell = "✗ CRIT";
                        statusFgCell = BrushRed;
                    }
                    else
                    {
                        statusTextCell = "⚠ WARN";
                        statusFgCell = BrushAmber;
                    }

                    AddCell(tbl, row, 4, statusTextCell, statusFgCell, TextAlignment.Center, bold: true);

                    row++;
                }

                stack.Children.Add(tbl);
            }

            return card;
        }

        /// <summary>
        /// Places one bold or normal Consolas TextBlock at the given row and column. The caller
        /// must already have added the row definition.
        /// </summary>
        private static void AddCell(Grid grid, int row, int col, string text, Brush fg, TextAlignment align, bool bold = false)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = fg,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, col);
            grid.Children.Add(tb);
        }
    }
}
