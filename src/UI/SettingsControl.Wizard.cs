/*
 * Runs the driver correction wizard across six step panels. Starting replaces the driver list with
 * disabled placeholder entries and keeps the old list as a backup. Each driver is then detected by
 * a scan at address 1 and given an axis. The target slaves get a conformity check, which yields a
 * correction plan, and the plan is written with progress and retry. The handlers share the
 * addressed-slave list, the used-role list, the backup and the plan. A write needs a plan from the
 * planning step, and the backup is restored only when no driver was addressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VectorM5Homing.Conformity;

namespace VectorM5Homing.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Set to 1 only when the last scan found a driver answering at address 1; reset to 0
        /// before every scan and at start.
        /// </summary>
        private byte _addrDetected;
        /// <summary>
        /// Its count drives the progress label and the step-1 prompt. It also decides whether the
        /// backup is restored and which slaves the plan targets.
        /// </summary>
        private readonly List<byte> _wizAddressed = new List<byte>();
        /// <summary>
        /// Axis labels already taken; these are filtered out of the axis combo and the next-role
        /// suggestion.
        /// </summary>
        private readonly List<string> _wizRolesUsed = new List<string>();
        /// <summary>
        /// Combo index plus one, so index 2 means 3 drivers; here it is only displayed.
        /// </summary>
        private int _wizAddrTarget;
        /// <summary>
        /// Items whose Ok flag is read after writing to count failures and to choose what a retry
        /// resends.
        /// </summary>
        private List<VectorM5HomingPlugin.DriverSetupItem> _wizPlan;
        private CancellationTokenSource _wizCts;
        /// <summary>
        /// While true, opening resets to step 1. It is cleared on open, so reopening mid-run keeps
        /// the visible step, and finishing sets it again.
        /// </summary>
        private bool _wizFresh = true;
        private List<byte> _wizTargetSlaves;
        /// <summary>
        /// The previous driver list, restored only if nothing was addressed; null once handled.
        /// </summary>
        private List<DriverEntry> _wizDriversBackup;

        // "Corriger" : ouvre l'assistant (à l'étape 1 s'il a été terminé).
        private void OnWizOpen(object sender, RoutedEventArgs e)
        {
            WizardPanel.Visibility = Visibility.Visible;
            if (_wizFresh) ShowWizStep(1);
            _wizFresh = false;
        }

        private void CollapseWizard()
        {
            WizardPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowWizStep(int step)
        {
            // Steps are 1-based; a value outside 1..6 hides every panel.
            var steps = new[] { WizStep1, WizStep2, WizStep3, WizStep4, WizStep5, WizStep6 };
            for (int i = 0; i < steps.Length; i++)
                steps[i].Visibility = i + 1 == step ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnWizReady(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate box counts as unchecked.
            BtnWizStart.IsEnabled = WizChkReady.IsChecked == true;
        }

        // Début de l'adressage : les six emplacements aux adresses 2 à 7, désactivés
        // jusqu'à leur adressage ; la config actuelle est gardée pour la restaurer.
        private void OnWizStart(object sender, RoutedEventArgs e)
        {
            // With no selection, SelectedIndex is -1 and the target becomes 0.
            _wizAddrTarget = CmbWizCount.SelectedIndex + 1;
            // The list is replaced rather than mutated, so this reference still holds the previous
            // configuration.
            _wizDriversBackup = Plugin.Settings.Drivers;
            // Slot index 0 gets address 2 and index 5 gets address 7. WizAxisOptions is indexed in
            // parallel with SlotRoles, so it needs at least as many entries.
            Plugin.Settings.Drivers = SlotRoles.Select((role, i) => new DriverEntry {
                SlaveAddress = (byte)(i + 2), Name = role, VerinType = WizAxisOptions[i].VerinType, Enabled = false
            }).ToList();
            Plugin.SaveSettings();
            _wizAddressed.Clear();
            _wizRolesUsed.Clear();
            _addrDetected = 0;
            BuildDriverConfigSection();
            // Runs after the role list is cleared, so every axis option is offered again.
            PopulateAxisCombo();
            UpdateAddrProgress();
            UpdateNextRoleLabel();
            UpdateAddrStep1Text();
            LblAddrDetected.Text = "";
            LblAddrStatus.Text = "";
            SetAddrStage(1);
            ShowWizStep(2);
        }

        // Étape 1 : brancher le driver suivant puis Détecter ; étape 3 : driver reconnu, choisir l'axe.
        private void SetAddrStage(int stage)
        {
            // Stages below 3 hide the axis choice; it appears only once a driver is recognised.
            AddrAxisPanel.Visibility = stage >= 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateAddrStep1Text()
        {
            // After two drivers are addressed, this asks for driver no. 3.
            LblAddrStep1.Text = $"Branchez et alimentez UNIQUEMENT le driver n°{_wizAddressed.Count + 1} (neuf, adresse 1), puis Détecter.";
        }

        private void PopulateAxisCombo()
        {
            CmbWizAxis.Items.Clear();
            foreach (var o in WizAxisOptions.Where(o => !_wizRolesUsed.Contains(o.Label)))
                CmbWizAxis.Items.Add(new ComboBoxItem { Content = o.Label, Foreground = BrushComboInk });
            // When every role is used the combo stays empty with no selection, which keeps the
            // address write disabled after a scan.
            if (CmbWizAxis.Items.Count > 0) CmbWizAxis.SelectedIndex = 0;
        }

        private void UpdateAddrProgress()
        {
            LblAddrProgress.Text = $"{_wizAddressed.Count}/{_wizAddrTarget} vérin(s) adressé(s)";
        }

        private void UpdateNextRoleLabel()
        {
            // Returns -1 when all roles are used, giving an empty label. The index also reads
            // WizRoleLabels, so both arrays must line up.
            int next = Array.FindIndex(WizAxisOptions, o => !_wizRolesUsed.Contains(o.Label));
            LblNextRole.Text = next < 0 ? "" : "Suggestion pour le prochain driver : " + WizRoleLabels[next];
        }

        private void RestoreDriversIfNothingDone()
        {
            // With at least one driver addressed, the placeholder list is kept. Clearing the
            // backup afterwards stops a second call from restoring it.
            if (_wizAddressed.Count == 0 && _wizDriversBackup != null) {
                Plugin.Settings.Drivers = _wizDriversBackup;
                Plugin.SaveSettings();
            }
            _wizDriversBackup = null;
            BuildDriverConfigSection();
            FillTuningDrivers();
        }

        // Plan de correction : contrôle de conformité des drivers visés, puis une écriture
        // par non-conformité corrigeable.
        private async void OnWizToPlan(object sender, RoutedEventArgs e)
        {
            if (Plugin == null) return;
            // Runs before targets are chosen, so with nothing addressed they come from the
            // restored configuration's enabled drivers.
            RestoreDriversIfNothingDone();
            // Copied so that later changes to the addressed list leave the targets unchanged.
            _wizTargetSlaves = _wizAddressed.Count > 0
                ? new List<byte>(_wizAddressed)
                : Plugin.Settings.Drivers.Where(d => d != null && d.Enabled).Select(d => d.SlaveAddress).ToList();
            ShowWizStep(3);
            while (Plugin.ConformityCheckInProgress) await Task.Delay(200);
            await Plugin.RunLaunchConformityCheck();
            // Missing results count as empty; only slaves in the target list feed the plan.
            var results = (Plugin.LastConformityResults ?? new List<DriverConformityResult>())
                .Where(r => _wizTargetSlaves.Contains(r.SlaveAddress));
            _wizPlan = ConformityChecker.CorrectionPlan(results);

            WizPlanList.Children.Clear();
            foreach (var it in _wizPlan)
                WizPlanList.Children.Add(new TextBlock { Text = "• " + it.Label, Foreground = BrushTxt1 });
            if (_wizPlan.Count == 0)
                WizPlanList.Children.Add(new TextBlock { Text = "✓ Rien à corriger.", Foreground = (Brush)FindResource("Green") });
            // An empty plan leaves nothing to write, so the button stays disabled.
            BtnWizWrite.IsEnabled = _wizPlan.Count > 0;
            ShowWizStep(4);
        }

        private void SetWizProgress(int done, int total)
        {
            // Keeps the maximum positive when the total is 0.
            WizProgress.Maximum = Math.Max(1, total);
            WizProgress.Value = done;
        }

        private async void OnWizWrite(object sender, RoutedEventArgs e)
        {
            if (Plugin == null || _wizPlan == null) return;
            ShowWizStep(5);
            SetWizProgress(0, _wizPlan.Count);
            WizWriteStatus.Text = $"Écriture de {_wizPlan.Count} paramètre(s)…";
            WizWriteStatus.Foreground = (Brush)FindResource("Txt2");
            BtnWizToReboot.IsEnabled = false;
            _wizCts = new CancellationTokenSource();
            try {
                // Progress reports are queued onto the control's dispatcher, so the bar updates
                // whichever thread reports them.
                await Plugin.RunDriverSetup(_wizPlan,
                    (done, total) => Dispatcher.BeginInvoke(new Action(() => SetWizProgress(done, total))),
                    _wizCts.Token);
            } catch { }
            ShowWizWriteResult();
            BtnWizToReboot.IsEnabled = true;
        }

        // Résultat de l'écriture du plan (écriture ou nouvel essai).
        private void ShowWizWriteResult()
        {
            // With 5 items and 2 not Ok, this shows the amber text for 2 parameters not written.
            int fails = _wizPlan.Count(x => !x.Ok);
            WizWriteStatus.Text = fails == 0
                ? $"✓ {_wizPlan.Count} paramètre(s) écrit(s)."
                : $"⚠ {fails} paramètre(s) non écrit(s) — Réessayer.";
            WizWriteStatus.Foreground = (Brush)FindResource(fails == 0 ? "Green" : "Amber");
        }

        private void OnWizCancel(object sender, RoutedEventArgs e)
        {
            // Does nothing before the first write has created a source.
            _wizCts?.Cancel();
        }

        private void OnWizToReboot(object sender, RoutedEventArgs e)
        {
            ShowWizStep(6);
            ShowPowerCycleNotice();
        }

        private async void OnWizRetry(object sender, RoutedEventArgs e)
        {
            if (Plugin == null || _wizPlan == null) return;
            // Only the failed items are resent; with 5 items and 2 failed, the bar runs to 2.
            List<VectorM5HomingPlugin.DriverSetupItem> remaining = _wizPlan.Where(x => !x.Ok).ToList();
            // With nothing left to retry, the step and status stay as they are.
            if (remaining.Count == 0) return;

            ShowWizStep(5);
            SetWizProgress(0, remaining.Count);
            if (WizWriteStatus != null)
            {
                WizWriteStatus.Text = $"Ré-écriture de {remaining.Count} paramètre(s)…";
                WizWriteStatus.Foreground = (Brush)FindResource("Txt2");
            }
            if (BtnWizToReboot != null) BtnWizToReboot.IsEnabled = false;

            try
            {
                // A new source lets Cancel stop this retry rather than the earlier run.
                _wizCts = new CancellationTokenSource();
                await Plugin.RunDriverSetup(remaining,
                    (done, total) => Dispatcher.BeginInvoke(new Action(() => SetWizProgress(done, total))),
                    _wizCts.Token);
            }
            catch { }

            if (WizWriteStatus != null) ShowWizWriteResult();
            if (BtnWizToReboot != null) BtnWizToReboot.IsEnabled = true;
        }

        // Termine l'assistant : décoche la confirmation, referme l'assistant,
        // restaure les drivers si rien n'a été fait puis relance le contrôle
        // de conformité.
        private void OnWizFinish(object sender, RoutedEventArgs e)
        {
            if (WizChkReady != null) WizChkReady.IsChecked = false;
            if (BtnWizStart != null) BtnWizStart.IsEnabled = false;
            // The next open starts again from step 1.
            _wizFresh = true;
            _wizTargetSlaves = null;
            ShowWizStep(1);
            CollapseWizard();
            // Runs before the rebuild, so the rebuilt view reflects any restored driver list.
            RestoreDriversIfNothingDone();
            RebuildAfterDriverConfigChange();
            // Started without awaiting, so the wizard closes at once.
            Plugin?.RunLaunchConformityCheck();
        }

        private async void OnAddrScan(object sender, RoutedEventArgs e)
        {
            if (Plugin == null) return;
            _addrDetected = 0;
            if (BtnAddrWrite != null) BtnAddrWrite.IsEnabled = false;
            if (BtnAddrScan != null) BtnAddrScan.IsEnabled = false;
            if (LblAddrDetected != null)
            {
                LblAddrDetected.Text = "Scan en cours…";
                LblAddrDetected.Foreground = (Brush)FindResource("Txt2");
            }
            try
            {
                // Scans addresses 1 to 8; a new driver answers at 1, and any other address found
                // counts as already done.
                var found = await Plugin.ScanForDrivers(1, 8);
                if (LblAddrDetected != null)
                {
                    bool at1 = found.Contains(1);
                    // If the scan finds 1, 2 and 3, at1 is true and newOnes is 2, so the suffix
                    // reads "(2 déjà faits)".
                    int newOnes = found.Count(a => a != 1);
                    string suffix = newOnes > 0
                        ? $"  ({newOnes} déjà fait{(newOnes > 1 ? "s" : "")})"
                        : "";
                    if (at1)
                    {
                        _addrDetected = 1;
                        LblAddrDetected.Text = "✓ Driver reconnu." + suffix;
                        LblAddrDetected.Foreground = (Brush)FindResource("Green");
                        // Writing also needs a selected axis; with all roles used it stays
                        // disabled.
                        if (BtnAddrWrite != null) BtnAddrWrite.IsEnabled = CmbWizAxis?.SelectedItem != null;
                        SetAddrStage(3);
                    }
                    else if (found.Count == 0)
                    {
                        LblAddrDetected.Text = "✗ Aucun driver détecté. Vérifiez le câble et l'alimentation.";
                        LblAddrDetected.Foreground = (Brush)FindResource("Red");
                    }
                    else
                    {
                        LblAddrDetected.Text = "Aucun NOUVEAU driver détecté." + suffix + "  Branchez le driver suivant, puis Détecter.";
                        LblAddrDetected.Foreground = (Brush)FindResource("Amber");
                    }
                }
            }
            catch (Exception ex)
            {
                if (LblAddrDetected != null)
                {
                    LblAddrDetected.Text = "Erreur de scan : " + ex.Message;
                    LblAddrDetected.Foreground = (Brush)FindResource("Red");
                }
            }
            // The scan button is re-enabled after success, no result or an exception alike.
            if (BtnAddrScan != null) BtnAddrScan.IsEnabled = true;
        }
    }
}
