/*
 * Manages part of a WPF settings panel: conformity-check results, two feature toggles pushed to
 * the box, the driver address and enable mapping with a bus scan and duplicate detection, adding a
 * factory-fresh driver, and plugin update checks and installs. Driver edits follow one path:
 * mutate the DriverEntry, call SaveSettings, then RebuildAfterDriverConfigChange, which redraws
 * dependent views and restarts polling if it is running. The conformity list is redrawn only when
 * the first result's timestamp differs from _conformityLastBuiltCheckedAt, and a driver change
 * resets that field to force a redraw. Update checks store their result in _pluginOtaInfo through
 * RenderPluginOtaStatus, and OnUpdatePlugin reads it from there, while _pluginOtaChecking stops
 * checks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using VectorM5Homing.Conformity;

namespace VectorM5Homing.UI {
    public partial class SettingsControl : UserControl {

        /// <summary>
        /// CheckedAt of the first result in the batch last drawn by RebuildConformityList.
        /// Resetting it to DateTime.MinValue makes the next refresh see a different stamp and
        /// rebuild.
        /// </summary>
        private DateTime _conformityLastBuiltCheckedAt;
        /// <summary>
        /// Last update-check result, stored by RenderPluginOtaStatus even when null. OnUpdatePlugin
        /// relies on it to know whether an update is available and which version to offer.
        /// </summary>
        private PluginOtaInfo _pluginOtaInfo;
        /// <summary>
        /// True while CheckPluginOtaAsync is running, so a second call made during a check returns
        /// immediately.
        /// </summary>
        private bool _pluginOtaChecking;
        /// <summary>
        /// Set on the first AutoCheckPluginOtaOnce call so the silent check runs only once per
        /// control instance.
        /// </summary>
        private bool _pluginOtaAutoChecked;

        /// <summary>"↻ VÉRIFIER MAINTENANT" : relance le contrôle de conformité.</summary>
        private void OnRunConformity(object sender, RoutedEventArgs e) {
            if (Plugin == null) return;
            // The button stays disabled until RefreshConformityIfNeeded sees
            // ConformityCheckInProgress go false.
            BtnRunConformity.IsEnabled = false;
            LblConformityStatus.Text = "Vérification en cours…";
            // Only starts the sweep. New results are drawn later by RefreshConformityIfNeeded once
            // their timestamp differs from the one already shown.
            Plugin.RunLaunchConformityCheck();
        }

        /// <summary>
        /// Meant to be called repeatedly. It re-enables the Run button when no sweep is running,
        /// then rebuilds the list only for a new batch. If the batch stamped 14:02:10 is already
        /// drawn, every later call returns at the stamp comparison.
        /// </summary>
        private void RefreshConformityIfNeeded() {
            if (Plugin == null) return;

            // Restore the Run button after a sweep (success, AI failure, or no
            // driver found). Covers the paths too where no new results arrive.
            if (!Plugin.ConformityCheckInProgress && !BtnRunConformity.IsEnabled)
                BtnRunConformity.IsEnabled = true;

            var results = Plugin.LastConformityResults;
            if (results == null || results.Count == 0) return;
            // The whole batch is identified by the first result's CheckedAt, so the other results'
            // timestamps are never compared.
            var stamp = results[0].CheckedAt;
            if (stamp == _conformityLastBuiltCheckedAt) return;
            // The stamp is recorded before the rebuild, so the same batch is not drawn twice.
            _conformityLastBuiltCheckedAt = stamp;

            RebuildConformityList();
        }

        /// <summary>
        /// Show the reboot-required notice.
        /// </summary>
        private void ShowPowerCycleNotice() {
            // Named elements are null-checked because the handler may run before the XAML tree
            // exists.
            if (PowerCycleBanner != null)
                PowerCycleBanner.Visibility = Visibility.Visible;
        }

        private void OnPowerCycleOk(object sender, RoutedEventArgs e) {
            if (PowerCycleBanner != null)
                PowerCycleBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>Tyre profile radio changed -> persist + send to the box.</summary>
        private void OnTyreProfileChanged(object sender, RoutedEventArgs e) {
            if (_suspendUiEvents || Plugin == null) return;
            // Sport is checked first, so it wins if both radios read checked. Neither checked
            // encodes 0, which is labelled "Désactivé".
            int profile = (RbTyreSport?.IsChecked == true) ? 2
                        : (RbTyreSoft?.IsChecked == true) ? 1 : 0;
            string label = profile == 2 ? "Sport" : profile == 1 ? "Souple" : "Désactivé";
            // Settings are saved before the send, so the choice persists even when the box cannot
            // be reached. The amber message depends on that.
            Plugin.Settings.TyreProfile = profile;
            Plugin.SaveSettings();
            if (LblTyreStatus != null) { LblTyreStatus.Text = "Envoi à la box…"; LblTyreStatus.Foreground = BrushTxt2; }
            // ApplyFeatureFlags runs on a worker thread. The label is updated back on the UI
            // thread through Dispatcher.Invoke, using the label text computed before the task
            // started.
            System.Threading.Tasks.Task.Run(() => {
                // Sends the current feature flags as a whole, which include both the tyre profile
                // and the surge setting. A false result means not applied, not lost.
                bool ok = Plugin.ApplyFeatureFlags();
                Dispatcher.Invoke(() => {
                    if (LblTyreStatus == null) return;
                    if (ok) {
                        LblTyreStatus.Text = "✓ Mode « " + label + " » appliqué.";
                        LblTyreStatus.Foreground = (Brush)FindResource("Green");
                    } else {
                        LblTyreStatus.Text = "⚠ Réglage enregistré — box injoignable, il sera appliqué à la prochaine session.";
                        LblTyreStatus.Foreground = (Brush)FindResource("Amber");
                    }
                });
            });
        }

        /// <summary>Surge adaptive toggled -> persist + send to the box.</summary>
        private void OnSurgeAdaptiveChanged(object sender, RoutedEventArgs e) {
            if (_suspendUiEvents || Plugin == null) return;
            // Uses the same save-then-send flow as the tyre profile, with its own status label.
            bool on = ChkSurgeAdaptive.IsChecked == true;
            Plugin.Settings.SurgeAdaptiveEnabled = on;
            Plugin.SaveSettings();
            if (LblEffectsStatus != null) { LblEffectsStatus.Text = "Envoi à la box…"; LblEffectsStatus.Foreground = BrushTxt2; }
            System.Threading.Tasks.Task.Run(() => {
                bool ok = Plugin.ApplyFeatureFlags();
                Dispatcher.Invoke(() => {
                    if (LblEffectsStatus == null) return;
                    if (ok) {
                        LblEffectsStatus.Text = on ? "✓ Surge adaptatif activé sur la box." : "✓ Surge adaptatif désactivé.";
                        LblEffectsStatus.Foreground = (Brush)FindResource("Green");
                    } else {
                        LblEffectsStatus.Text = "⚠ Réglage enregistré — box injoignable, sera appliqué à la prochaine session (auth).";
                        LblEffectsStatus.Foreground = (Brush)FindResource("Amber");
                    }
                });
            });
        }

        /// <summary>
        /// Rebuild the per-driver conformity list — one card per driver with
        /// its readbacks vs profile, plus any firmware health issues.
        /// </summary>
        private void RebuildConformityList() {
            // Every call clears and redraws all cards. Callers decide when a rebuild is needed.
            if (ConformityDriverList == null) return;
            ConformityDriverList.Children.Clear();

            var results = Plugin?.LastConformityResults;
            // With no results, a hint that points to the Run button is shown in place of cards.
            if (results == null || results.Count == 0) {
                LblConformityStatus.Text = "(jamais vérifié)";
                var hint = new TextBlock {
                    Text       = "Clique sur ↻ VÉRIFIER MAINTENANT pour lancer un check sur tous les drivers activés.",
                    Foreground = BrushTxt2,
                    FontSize   = 12,
                    Margin     = new Thickness(2, 8, 2, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                ConformityDriverList.Children.Add(hint);
                return;
            }

            int total     = results.Count;
            // Example: with 4 results, 3 fully conforming and 1 with a critical non-conformity,
            // the status reads "3/4 conformes | 1 avec problème critique".
            int conformes = results.Count(r => r.IsFullyConform);
            int alerts    = results.Count(r => r.NonConformeCriticalCount > 0);
            // Only the first result's time is shown, as the time of the whole sweep.
            LblConformityStatus.Text =
                  $"Dernier check : {results[0].CheckedAt:HH:mm:ss}   |   " +
                  $"{conformes}/{total} conformes" +
                  (alerts > 0 ? $"   |   {alerts} avec problème critique" : "");

            // Match each result to its DriverEntry by SlaveAddress.
            foreach (var res in results) {
                // Results are matched to configured drivers by address, and the first match wins.
                // A result with no matching driver is skipped, so fewer cards than "total" can
                // appear.
                var entry = Plugin.Settings.Drivers
                    .FirstOrDefault(d => d.SlaveAddress == res.SlaveAddress);
                if (entry == null) continue;
                ConformityDriverList.Children.Add(BuildConformityCard(res, entry));
            }
        }

        /// <summary>
        /// Rebuild the "Affectation des drivers" rows from the configured drivers.
        ///
        /// Each row: Rôle (label) | Adresse Modbus (TextBox) | Type vérin (label)
        ///         | Activer (checkbox).
        ///
        /// Changes are validated on focus-lost — invalid addresses revert to
        /// the previous value with a log entry, duplicate-address detection
        /// surfaces in the amber banner under the list.
        /// </summary>
        private void BuildDriverConfigSection() {
            // Both the row container and the driver list must exist. Otherwise the existing rows
            // are left untouched.
            if (DriverConfigRows == null) return;
            if (Plugin?.Settings?.Drivers == null) return;
            DriverConfigRows.Children.Clear();

            for (int i = 0; i < Plugin.Settings.Drivers.Count; i++) {
                var entry = Plugin.Settings.Drivers[i];
                // An unnamed driver is labelled by its 1-based position, for example "Slot 3" for
                // index 2.
                var roleLabel = string.IsNullOrEmpty(entry.Name) ? $"Slot {i + 1}" : entry.Name;

                // Four columns: the role takes the remaining width, then the address (130), type
                // (120) and enable checkbox (90).
                var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

                var nameLabel = new TextBlock {
                    Text = roleLabel,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = BrushTxt0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameLabel, 0);
                grid.Children.Add(nameLabel);

                var txtAddr = new TextBox {
                    Text = entry.SlaveAddress.ToString(),
                    Margin = new Thickness(6, 0, 6, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                // Validation runs on focus loss. Non-numeric text or a value above 255 fails byte
                // parsing, and 0 or 248 to 255 fails the 1..247 Modbus unicast range. In either
                // case the box reverts to the stored address.
                txtAddr.LostFocus += (s, ev) => {
                    if (!byte.TryParse((txtAddr.Text ?? "").Trim(), out byte newAddr) || newAddr < 1 || newAddr > 247) {
                        // revert + log
                        txtAddr.Text = entry.SlaveAddress.ToString();
                        LogLine($"[Config] {roleLabel} : adresse Modbus invalide (doit être 1..247)", true);
                        return;
                    }
                    // An unchanged value returns early, so there is no save, no log line and no
                    // rebuild.
                    if (newAddr == entry.SlaveAddress) return;
                    var oldAddr = entry.SlaveAddress;
                    // The captured entry is changed in place. The closure holds this iteration's
                    // entry and roleLabel.
                    entry.SlaveAddress = newAddr;
                    Plugin.SaveSettings();
                    LogLine($"[Config] {roleLabel} : adresse Modbus {oldAddr} → {newAddr}", true);
                    // The duplicate check runs on the new address before dependent views are
                    // rebuilt.
                    RefreshDuplicateWarning();
                    // Other sections index by SlaveAddress too — rebuild them so
                    // the address change takes effect without a SimHub restart.
                    RebuildAfterDriverConfigChange();
                };
                Grid.SetColumn(txtAddr, 1);
                grid.Children.Add(txtAddr);

                // "Heave" is only what is displayed when VerinType is null. It is not written back
                // to the entry.
                var typeLabel = new TextBlock {
                    Text = entry.VerinType ?? "Heave",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    Foreground = BrushTxt2,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0)
                };
                Grid.SetColumn(typeLabel, 2);
                grid.Children.Add(typeLabel);

                var chkEnabled = new CheckBox {
                    IsChecked = entry.Enabled,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = BrushTxt1
                };
                // Click, unlike Checked or Unchecked, is not raised by setting IsChecked in the
                // initializer above. The equality check still skips clicks that leave the value as
                // it was.
                chkEnabled.Click += (s, ev) => {
                    bool newEnabled = chkEnabled.IsChecked == true;
                    if (newEnabled == entry.Enabled) return;
                    entry.Enabled = newEnabled;
                    Plugin.SaveSettings();
                    LogLine($"[Config] {roleLabel} : {(newEnabled ? "activé" : "désactivé")}", true);
                    // Rebuild so the displays reflect the new state without a
                    // SimHub restart.
                    RebuildAfterDriverConfigChange();
                };
                Grid.SetColumn(chkEnabled, 3);
                grid.Children.Add(chkEnabled);

                DriverConfigRows.Children.Add(grid);
            }

            // Run once after all rows are built, so the banner matches the configuration just
            // displayed.
            RefreshDuplicateWarning();
        }

        /// <summary>
        /// "MODIFIER →" (in the Mapping card header): reveals the editable
        /// mapping rows and scans the bus so the user sees which configured
        /// addresses actually talk back.
        /// </summary>
        private void OnMappingConfig(object sender, RoutedEventArgs e) {
            // Each click reveals the card and rescans, which is why the button is relabelled
            // "RE-SCANNER".
            if (MappingCard != null) MappingCard.Visibility = Visibility.Visible;
            if (BtnMappingConfig != null) BtnMappingConfig.Content = "↻  RE-SCANNER";
            ScanBusSummary();
        }

        /// <summary>"REPLIER ✕" — hides the edit UI again.</summary>
        private void OnMappingCollapse(object sender, RoutedEventArgs e) {
            if (MappingCard != null) MappingCard.Visibility = Visibility.Collapsed;
            if (BtnMappingConfig != null) BtnMappingConfig.Content = "MODIFIER  →";
        }

        /// <summary>
        /// Fast per-slot ping over the bus (400 ms each, sequential): verifies
        /// every enabled driver answers at its configured address and surfaces
        /// muets. Must not overlap an active motion session, hence the guard.
        /// </summary>
        private async void ScanBusSummary() {
            if (Plugin == null || LblMappingScan == null) return;
            // The scan is refused during a motion session and reports why in amber.
            if (Plugin.FxSessionActive) {
                LblMappingScan.Text = "Motion actif — coupe Motion pour scanner le bus.";
                LblMappingScan.Foreground = (Brush)FindResource("Amber");
                return;
            }
            // The port and the driver list are read on the UI thread before the scan moves to a
            // worker thread.
            string port = Plugin.Settings.DriverPort;
            var drivers = Plugin.Settings.Drivers;
            LblMappingScan.Text = "Scan du bus en cours…";
            LblMappingScan.Foreground = BrushTxt3;
            // These locals are captured by the worker lambda and read only after the await returns
            // on the UI thread.
            int ok = 0, ko = 0;
            var muets = new List<string>();
            await System.Threading.Tasks.Task.Run(() => {
                foreach (var d in drivers) {
                    if (!d.Enabled) continue;
                    bool alive = false;
                    // A driver counts as alive only if the read returns without throwing. Any
                    // exception is swallowed and counts it as mute.
                    try { ModbusRtuClient.ReadU4016(port, d.SlaveAddress, 115200, 400); alive = true; }
                    catch { }
                    if (alive) ok++; else { ko++; muets.Add("#" + d.SlaveAddress); }
                }
            });
            // Example: 4 enabled drivers with #3 and #5 silent gives "⚠ 2 OK, 2 muet(s) —
            // adresse(s) #3, #5". With no enabled drivers, ok and ko are both 0, so the green line
            // reads "✓ 0 driver(s)".
            if (ko == 0) {
                LblMappingScan.Text = $"✓ {ok} driver(s) répondent sur le bus.";
                LblMappingScan.Foreground = (Brush)FindResource("Green");
            } else {
                LblMappingScan.Text = $"⚠ {ok} OK, {ko} muet(s) — adresse(s) {string.Join(", ", muets)} : vérifie câblage / adresse.";
                LblMappingScan.Foreground = (Brush)FindResource("Amber");
            }
        }

        /// <summary>
        /// Show/hide the duplicate-address warning banner based on current config.
        /// </summary>
        private void RefreshDuplicateWarning() {
            if (LblConfigWarning == null) return;
            if (Plugin?.Settings?.Drivers == null) return;
            // Only enabled, non-null drivers are counted, so two disabled drivers, or one disabled
            // and one enabled, sharing an address trigger no warning.
            var duplicates = Plugin.Settings.Drivers
                .Where(d => d != null && d.Enabled)
                .GroupBy(d => d.SlaveAddress)
                .Where(g => g.Count() > 1)
                .ToList();
            if (duplicates.Count == 0) {
                LblConfigWarning.Visibility = Visibility.Collapsed;
                return;
            }
            // Each clash lists the names of the drivers involved, such as "adresse 2 ↔ Avant /
            // Arrière". Unnamed drivers appear as "?".
            var msgs = duplicates.Select(g =>
                $"adresse {g.Key} ↔ {string.Join(" / ", g.Select(d => GetRoleForEntry(d)))}");
            LblConfigWarning.Text = "⚠ Doublons d'adresses Modbus détectés : " +
                string.Join(" ; ", msgs) +
                ". Le polling échouera sur les slots concernés. Corrige les valeurs avant de démarrer.";
            LblConfigWarning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Falls back to "?" rather than the "Slot n" label used in the rows, because only the
        /// entry is known here and not its index.
        /// </summary>
        private string GetRoleForEntry(DriverEntry entry) {
            if (entry != null && !string.IsNullOrEmpty(entry.Name)) return entry.Name;
            return "?";
        }

        /// <summary>
        /// Rebuild the derived UI after a driver config change (address edit,
        /// enable/disable toggle). If polling is running, stop and restart
        /// it so the new mapping is used immediately.
        /// </summary>
        private void RebuildAfterDriverConfigChange() {
            // Redraws every view that depends on the driver set. BuildDriverConfigSection itself
            // is not rebuilt here.
            BuildDriversGrid();

            // Chart legend follows the current driver set too.
            try { BuildChartLegend(); } catch { }

            // Conformity cards index by SlaveAddress — force a rebuild.
            _conformityLastBuiltCheckedAt = DateTime.MinValue;

            // If polling was already running, restart it so the new mapping
            // takes effect immediately.
            if (Plugin?.Poller != null && Plugin.Poller.IsRunning) {
                LogLine("[Config] Redémarrage du polling pour appliquer le nouveau mapping…", true);
                // Stop then start, so the poller picks up the changed addresses and enable flags.
                Plugin.StopPolling();
                Plugin.StartPolling();
                UpdatePollStatus();
            }
        }

        /// <summary>
        /// "+ Ajouter un driver" flow: detect a single driver at the default
        /// address (1), assign it the next free one, enable and add it to the
        /// configured drivers.
        /// </summary>
        private async void OnAddDriver(object sender, RoutedEventArgs e) {
            if (Plugin == null) return;

            // Next free Modbus address among the enabled drivers, starting at 2.
            var used = new HashSet<byte>((Plugin.Settings.Drivers ?? new List<DriverEntry>())
                .Where(d => d != null && d.Enabled).Select(d => d.SlaveAddress));
            // The search starts at 2 because the new driver arrives at 1. Example: enabled drivers
            // at 1, 2 and 3 give 4. The loop stops at 247, so 247 is returned once 2..246 are all
            // taken.
            byte free = 2;
            while (free < 247 && used.Contains(free)) free++;

            var ok = MessageBox.Show(
                "Branche et ALIMENTE le nouveau driver (il doit être à l'adresse 1, sortie d'usine). " +
                "Tu peux laisser les autres drivers branchés.\n\n" +
                $"Il sera détecté puis adressé en {free} (prochaine adresse libre).\n\nContinuer ?",
                "Ajouter un driver", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (ok != MessageBoxResult.OK) return;

            try {
                if (BtnAddDriver != null) BtnAddDriver.IsEnabled = false;
                // The button is disabled above before the scan. The new driver must show up at
                // address 1 in the returned list.
                var found = await Plugin.ScanForDrivers(1, 8);
                // When other drivers answer but none at 1, their addresses are listed to show that
                // no factory-fresh driver was found.
                if (!found.Contains(1)) {
                    MessageBox.Show(
                        found.Count == 0
                            ? "Aucun driver détecté. Vérifie le câblage et l'alimentation du nouveau driver."
                            : "Aucun driver à l'adresse 1. Le nouveau driver doit être neuf (adresse 1 par défaut).\n\nDétectés : " + string.Join(", ", found) + ".",
                        "Ajouter un driver", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The hardware readdress must succeed before the configuration changes. On
                // failure, nothing is saved.
                if (!await Plugin.SetDriverModbusAddress(1, free)) {
                    MessageBox.Show("Échec de l'écriture de l'adresse sur le nouveau driver.",
                        "Ajouter un driver", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A missing list is created so that the first driver can be added.
                if (Plugin.Settings.Drivers == null) Plugin.Settings.Drivers = new List<DriverEntry>();
                // The new entry is enabled, gets type "Spare" and a placeholder name, and the user
                // is asked to set its role afterwards.
                Plugin.Settings.Drivers.Add(new DriverEntry {
                    SlaveAddress = free,
                    Name = $"Driver {free} - (à nommer)",
                    VerinType = "Spare",
                    Enabled = true
                });
                Plugin.SaveSettings();
                RebuildAfterDriverConfigChange();
                LogLine($"[Config] Nouveau driver ajouté à l'adresse {free}.", true);

                MessageBox.Show(
                    $"✓ Nouveau driver adressé en {free} et ajouté à la liste.\n\n" +
                    "Définis son rôle (vérin) et son nom dans « Affectation des drivers », puis applique la config (Corriger).",
                    "Ajouter un driver", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception ex) {
                MessageBox.Show("Erreur : " + ex.Message, "Ajouter un driver",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                // Runs on every exit path, including the early returns, so the button is always
                // re-enabled.
                if (BtnAddDriver != null) BtnAddDriver.IsEnabled = true;
            }
        }

        /// <summary>Renders the plugin OTA status in the header and the Plugin tab.</summary>
        private void RenderPluginOtaStatus(PluginOtaInfo info, bool userInitiated) {
            // The result is cached even when null, but a null result leaves the UI unchanged.
            _pluginOtaInfo = info;
            if (info == null) return;

            if (HdrPluginVer != null) {
                // Header: amber when an update exists. Otherwise it shows the version, in Txt2
                // after a clean check or Txt3 after a failed one.
                if (info.Available) {
                    HdrPluginVer.Text = "⬆ Mise à jour dispo";
                    HdrPluginVer.Foreground = (Brush)FindResource("Amber");
                } else {
                    HdrPluginVer.Text = "v" + PluginOta.DisplayVersion;
                    HdrPluginVer.Foreground = (Brush)FindResource(
                        string.IsNullOrEmpty(info.Error) ? "Txt2" : "Txt3");
                }
            }

            if (HdrPluginUpd != null) {
                // This handler always keeps the separate header update element hidden.
                HdrPluginUpd.Visibility = Visibility.Collapsed;
            }

            // Plugin-tab status line.
            if (LblPluginOtaStatus == null) return;

            // Three exclusive states: error, update available, or up to date. An error is spelled
            // out only for user-initiated checks. A silent check shows just the version.
            if (!string.IsNullOrEmpty(info.Error)) {
                LblPluginOtaStatus.Text = userInitiated ? "v" + PluginOta.DisplayVersion + " · vérif. impossible" : "v" + PluginOta.DisplayVersion;
                LblPluginOtaStatus.Foreground = (Brush)FindResource(userInitiated ? "Amber" : "Txt2");
                if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = false;
                if (LblPluginOtaNotes != null) {
                    LblPluginOtaNotes.Text = userInitiated ? "⚠ " + info.Error : "";
                    LblPluginOtaNotes.Visibility = userInitiated ? Visibility.Visible : Visibility.Collapsed;
                }
            } else if (info.Available) {
                // Shows the installed and latest versions side by side, and enables the update
                // button only in this state.
                LblPluginOtaStatus.Text = "v" + PluginOta.DisplayVersion + " → v" + info.LatestVersion + " dispo";
                LblPluginOtaStatus.Foreground = (Brush)FindResource("Amber");
                if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = true;
                if (LblPluginOtaNotes != null) {
                    bool hasNotes = !string.IsNullOrEmpty(info.Notes);
                    LblPluginOtaNotes.Text = hasNotes ? "Nouveautés : " + info.Notes : "";
                    LblPluginOtaNotes.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
                }
            } else {
                // With no update and no error, a dev build is flagged in amber rather than
                // reported as up to date.
                LblPluginOtaStatus.Text = PluginOta.IsDevBuild
                    ? "v" + PluginOta.DisplayVersion + " (build de dev — non publié)"
                    : "v" + PluginOta.DisplayVersion + " (à jour)";
                LblPluginOtaStatus.Foreground = (Brush)FindResource(PluginOta.IsDevBuild ? "Amber" : "Green");
                if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = false;
                if (LblPluginOtaNotes != null) LblPluginOtaNotes.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A click in the header jumps to the diagnostics view.
        /// </summary>
        private void OnHdrGoToAdvanced(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            GoToDiag();
        }

        /// <summary>Check for a plugin update. Safe to call repeatedly.</summary>
        private async System.Threading.Tasks.Task CheckPluginOtaAsync(bool userInitiated) {
            // If a check is already in flight, this returns without rendering anything. The caller
            // then sees whatever that check leaves behind.
            if (_pluginOtaChecking) return;
            _pluginOtaChecking = true;
            try {
                // Replaces the "—" placeholder with the current version so the header isn't blank
                // while the check runs.
                if (HdrPluginVer != null && HdrPluginVer.Text == "—") {
                    HdrPluginVer.Text = "v" + PluginOta.CurrentVersion;
                    HdrPluginVer.Foreground = (Brush)FindResource("Txt2");
                }
                if (userInitiated && LblPluginOtaStatus != null) {
                    LblPluginOtaStatus.Text = "vérification…";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Txt2");
                }

                // Check runs on a worker thread. The await resumes on the UI thread, so rendering
                // needs no dispatcher.
                var info = await System.Threading.Tasks.Task.Run(() => PluginOta.Check());
                RenderPluginOtaStatus(info, userInitiated);
            } catch (Exception ex) {
                VectorM5HomingPlugin.DiagLog("[plugin-ota] check: " + ex.Message);
                if (userInitiated && LblPluginOtaStatus != null) {
                    LblPluginOtaStatus.Text = "vérif. impossible";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Txt3");
                }
            } finally {
                // Cleared in finally so that a failed check does not block later ones.
                _pluginOtaChecking = false;
            }
        }

        /// <summary>
        /// User-initiated, so errors and the "vérification…" state are shown.
        /// </summary>
        private async void OnCheckPluginUpdate(object sender, RoutedEventArgs e) {
            await CheckPluginOtaAsync(true);
        }

        /// <summary>
        /// One silent check, so a plugin update is visible even if the user
        /// never opens the Plugin tab.
        /// </summary>
        private async void AutoCheckPluginOtaOnce() {
            // The flag is set before the await, so a second call made while the first check runs
            // still returns.
            if (_pluginOtaAutoChecked) return;
            _pluginOtaAutoChecked = true;
            await CheckPluginOtaAsync(false);
        }

        private async void OnUpdatePlugin(object sender, RoutedEventArgs e) {
            // Uses the cached result. If it is missing or shows no update, a visible check runs
            // first. If there is still no update, the handler returns and the status line shows
            // the outcome.
            var info = _pluginOtaInfo;
            if (info == null || !info.Available) {
                await CheckPluginOtaAsync(true);
                info = _pluginOtaInfo;
            }
            if (info == null || !info.Available) return;

            var ok = MessageBox.Show(
                "Mettre à jour le plugin V-TRAX en v" + info.LatestVersion + " ?\n\n" +
                "SimHub va se FERMER, le plugin sera remplacé, puis SimHub redémarrera automatiquement.\n" +
                "Windows peut demander une autorisation (UAC) — clique « Oui ».\n\n" +
                "⚠ Assure-toi que Motion est OFF et qu'aucune session n'est en cours.",
                "Mise à jour du plugin",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (ok != MessageBoxResult.OK) return;

            // The button stays disabled on success because SimHub is expected to close. Only the
            // failure paths re-enable it.
            if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = false;
            try {
                if (LblPluginOtaStatus != null) {
                    LblPluginOtaStatus.Text = "téléchargement…";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Txt2");
                }
                // Download and staging run on a worker thread. The returned string is passed
                // unchanged to LaunchUpdaterAndRestart.
                string script = await System.Threading.Tasks.Task.Run(
                    () => PluginOta.DownloadAndStage(info));

                if (LblPluginOtaStatus != null) {
                    LblPluginOtaStatus.Text = "SimHub va redémarrer…";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Amber");
                }
                PluginOta.LaunchUpdaterAndRestart(script);   // exits SimHub on success
            } catch (Win32Exception) {
                // user clicked "Non" on the UAC dialog
                if (LblPluginOtaStatus != null) {
                    // A refused elevation is reported in the status line only, and the button is
                    // re-enabled for another attempt.
                    LblPluginOtaStatus.Text = "MAJ annulée (autorisation refusée)";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Red");
                }
                if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = true;
            } catch (Exception ex) {
                // An UnauthorizedAccessException, or a message containing "denied" or "refusé" in
                // any case, adds advice to delete PluginOta.UpdateFolder. Other errors show only
                // the message.
                var msg = (ex is UnauthorizedAccessException
                        || (ex.Message ?? "").IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0
                        || (ex.Message ?? "").IndexOf("refusé", StringComparison.OrdinalIgnoreCase) >= 0)
                    ? "\n\nLe fichier de mise à jour n'a pas pu être écrit, probablement retenu par un antivirus ou par une tentative précédente.\n\n"
                      + "Fermez SimHub, supprimez ce dossier, puis réessayez :\n"
                      + PluginOta.UpdateFolder
                    : "";
                MessageBox.Show("Échec de la mise à jour : " + ex.Message + msg,
                    "Mise à jour du plugin", MessageBoxButton.OK, MessageBoxImage.Error);
                if (LblPluginOtaStatus != null) {
                    LblPluginOtaStatus.Text = "échec MAJ";
                    LblPluginOtaStatus.Foreground = (Brush)FindResource("Red");
                }
                if (BtnUpdatePlugin != null) BtnUpdatePlugin.IsEnabled = true;
            }
        }
    }
}
