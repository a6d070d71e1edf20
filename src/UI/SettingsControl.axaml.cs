using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VectorM5Homing.UI
{
    public partial class SettingsControl : UserControl
    {
        private async void OnWizRetry(object sender, RoutedEventArgs e)
        {
            if (Plugin == null || _wizPlan == null) return;
            List<VectorM5HomingPlugin.DriverSetupItem> remaining = _wizPlan.Where(x => !x.Ok).ToList();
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
                _wizCts = new System.Threading.CancellationTokenSource();
                await Plugin.RunDriverSetup(remaining,
                    (done, total) => Dispatcher.BeginInvoke(new Action(() => SetWizProgress(done, total))),
                    _wizCts.Token);
            }
            catch { }

            if (BtnWizToReboot != null) BtnWizToReboot.IsEnabled = true;
        }

        // Termine l'assistant : décoche la confirmation, referme l'assistant,
        // restaure les drivers si rien n'a été fait puis relance le contrôle
        // de conformité.
        private void OnWizFinish(object sender, RoutedEventArgs e)
        {
            if (WizChkReady != null) WizChkReady.IsChecked = false;
            if (BtnWizStart != null) BtnWizStart.IsEnabled = false;
            _wizFresh = true;
            _wizTargetSlaves = null;
            ShowWizStep(1);
            CollapseWizard();
            RestoreDriversIfNothingDone();
            RebuildAfterDriverConfigChange();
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
                var found = await Plugin.ScanForDrivers(1, 8);
                if (LblAddrDetected != null)
                {
                    bool at1 = found.Contains(1);
                    int newOnes = found.Count(a => a != 1);
                    string suffix = newOnes > 0
                        ? $"  ({newOnes} déjà fait{(newOnes > 1 ? "s" : "")})"
                        : "";
                    if (at1)
                    {
                        _addrDetected = 1;
                        LblAddrDetected.Text = "✓ Driver reconnu." + suffix;
                        LblAddrDetected.Foreground = (Brush)FindResource("Green");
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
            if (BtnAddrScan != null) BtnAddrScan.IsEnabled = true;
        }
    }
}
