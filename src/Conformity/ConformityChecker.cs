/*
 * Reads each Modbus driver's settings back and compares them with a fixed two-entry profile, then
 * adds a check for an active servo fault. Check first probes the driver with a two-register read.
 * If that read throws, Check returns at once with DriverReachable false and no checks. Otherwise
 * each profile entry becomes a ConformityCheckItem, and the fault check is appended last.
 * DriverConformityResult derives its counts and overall verdict from those items, and
 * CorrectionPlan turns the correctable, non-optional failures of any number of results into
 * register writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VectorM5Homing.Modbus;

namespace VectorM5Homing.Conformity
{
    /// <summary>Un paramètre relu et comparé au profil produit.</summary>
    public class ConformityCheckItem
    {
        public string Code;
        public string Description;
        /// <summary>Registre à écrire pour corriger ; null si la correction n'est pas une écriture.</summary>
        public ushort? Register;
        public int ExpectedValue;
        public string ExpectedDisplay;
        /// <summary>
        /// Null when the read failed, and on the fault check also when no fault is active.
        /// </summary>
        public int? ActualValue;
        public bool ReadSucceeded;
        public string ReadError;
        public bool IsConform;
        /// <summary>
        /// Only the fault check sets this, to the fault label or to DEFAUT.
        /// </summary>
        public string NonConformStatusLabel;
        /// <summary>Non-conformité admise (information seulement).</summary>
        public bool IsOptional;
        public bool IsCritical;
    }

    /// <summary>Résultat du contrôle d'un driver.</summary>
    public class DriverConformityResult
    {
        public DateTime CheckedAt;
        public byte SlaveAddress;
        public bool DriverReachable;
        public int? ActualEncoderMode;
        public List<ConformityCheckItem> AllChecks = new List<ConformityCheckItem>();

        public string ActualEncoderModeLabel => ConformityChecker.EncoderModeLabel(ActualEncoderMode);

        /// <summary>
        /// Failed reads are excluded here, so they appear in none of the non-conformity counts
        /// below, yet they still make IsFullyConform false.
        /// </summary>
        private IEnumerable<ConformityCheckItem> NonConform => AllChecks.Where(c => c.ReadSucceeded && !c.IsConform);

        public int CheckedCount => AllChecks.Count(c => c.ReadSucceeded);
        public int ConformeCount => AllChecks.Count(c => c.ReadSucceeded && c.IsConform);
        /// <summary>
        /// An optional item counts only as info, whatever IsCritical says. For example, a Surge
        /// driver reading C00.07 = 1 adds to NonConformeInfoCount, while a Heave driver reading the
        /// same adds to NonConformeCriticalCount.
        /// </summary>
        public int NonConformeCriticalCount => NonConform.Count(c => !c.IsOptional && c.IsCritical);
        public int NonConformeWarningCount => NonConform.Count(c => !c.IsOptional && !c.IsCritical);
        public int NonConformeInfoCount => NonConform.Count(c => c.IsOptional);
        /// <summary>
        /// An unreachable driver has no checks, so All alone would give true; DriverReachable makes
        /// the result false. Example: C00.07 = 0, C00.04 = 0 and no fault give 2/3 conform, one
        /// warning, and false.
        /// </summary>
        public bool IsFullyConform => DriverReachable && AllChecks.All(c => c.ReadSucceeded && (c.IsConform || c.IsOptional));
    }

    /// <summary>
    /// Relit chaque driver et le compare au profil V-TRAX, puis signale un défaut actif
    /// (état servo U41.0A, code défaut 0x1E00).
    /// </summary>
    public static class ConformityChecker
    {
        public const ushort EncoderModeParam = 0x0007;   // C00.07
        public const int EncoderModeSingleTurn = 0;
        public const int EncoderModeMultiTurn = 1;

        private class ProfileParam
        {
            public string Code;
            public ushort Register;
            public int Expected;
            public string Description;
            public bool Critical;
        }

        private static readonly ProfileParam[] Profile = new ProfileParam[]
        {
            // Mono-tour : les vérins sont recalés à chaque session par la box ; le multi-tour
            // sans batterie met le driver en défaut Er20.8.
            new ProfileParam { Code = "C00.07", Register = EncoderModeParam, Expected = EncoderModeSingleTurn,
                Description = "Mode encodeur", Critical = true },
            // Auto-tuning actif : la rigidité C00.05 (commutée par le mode silence) n'agit qu'ainsi.
            new ProfileParam { Code = "C00.04", Register = 0x0004, Expected = 1,
                Description = "Mode auto-tuning", Critical = false },
        };

        public static string EncoderModeLabel(int? mode)
        {
            if (mode == null) return "inconnu";
            if (mode == EncoderModeSingleTurn) return "mono-tour (sans batterie)";
            if (mode == EncoderModeMultiTurn) return "absolu multi-tour (batterie)";
            // Any other value is shown raw; for example, 5 gives "mode 5".
            return "mode " + mode;
        }

        public static DriverConformityResult Check(ModbusPortManager bus, DriverEntry driver, DateTime at)
        {
            var res = new DriverConformityResult { CheckedAt = at, SlaveAddress = driver.SlaveAddress };
            // Reachability probe: the values read are discarded, and only a thrown exception
            // matters.
            try { bus.ReadHoldingRegisters(driver.SlaveAddress, ModbusRtuClient.U4016Addr, 2, 400, 1); }
            catch (Exception) { return res; }
            res.DriverReachable = true;

            // Surge et Traction Loss peuvent tourner en absolu multi-tour (câble avec batterie).
            bool multiTurnAllowed = driver.VerinType == "Surge" || driver.VerinType == "Traction Loss";
            foreach (var p in Profile)
            {
                var c = new ConformityCheckItem { Code = p.Code, Description = p.Description, Register = p.Register,
                    ExpectedValue = p.Expected, IsCritical = p.Critical };
                try
                {
                    c.ActualValue = bus.ReadHoldingRegisters(driver.SlaveAddress, p.Register, 1)[0];
                    c.ReadSucceeded = true;
                    c.IsConform = c.ActualValue == p.Expected;
                    // Only the encoder mode can become optional. Multi-turn (1) on a Surge or
                    // Traction Loss driver stays non-conform but is treated as informational and
                    // left out of the correction plan.
                    c.IsOptional = p.Register == EncoderModeParam && multiTurnAllowed && c.ActualValue == EncoderModeMultiTurn;
                }
                catch (Exception ex) { c.ReadError = ex.Message; }
                if (p.Register == EncoderModeParam)
                {
                    c.ExpectedDisplay = EncoderModeLabel(p.Expected);
                    // Stays null when the read failed, which EncoderModeLabel shows as "inconnu".
                    res.ActualEncoderMode = c.ActualValue;
                }
                res.AllChecks.Add(c);
            }
            // The fault item carries no Register, so CorrectionPlan never turns it into a write.
            res.AllChecks.Add(CheckFault(bus, driver.SlaveAddress));
            return res;
        }

        // Santé firmware : un défaut actif se lit comme SlowReading (état servo puis code défaut).
        private static ConformityCheckItem CheckFault(ModbusPortManager bus, byte slave)
        {
            var c = new ConformityCheckItem { Code = "U41.0A", Description = "Défaut actif", ExpectedDisplay = "aucun", IsCritical = true };
            try
            {
                var r = new SlowReading { ServoStatus = bus.ReadHoldingRegisters(slave, MultiDriverPoller.ServoStatusAddr, 1)[0] };
                // The fault code register is read only when the servo status reports a fault. If
                // either read throws, ReadSucceeded stays false, so the item counts neither as
                // conform nor as checked.
                if (r.IsServoFault) r.ActiveFaultCode = bus.ReadHoldingRegisters(slave, MultiDriverPoller.FaultRecordAddr, 1)[0];
                c.ReadSucceeded = true;
                c.IsConform = !r.IsServoFault;
                if (r.IsServoFault)
                {
                    c.ActualValue = r.ActiveFaultCode;
                    c.NonConformStatusLabel = r.FaultLabel ?? "DEFAUT";
                }
            }
            catch (Exception ex) { c.ReadError = ex.Message; }
            return c;
        }

        /// <summary>Plan de correction : une écriture par non-conformité corrigeable et non informative.</summary>
        public static List<VectorM5HomingPlugin.DriverSetupItem> CorrectionPlan(IEnumerable<DriverConformityResult> results)
        {
            // Example: the result traced above yields one item for that slave, register 0x0004
            // with value 1. Failed reads, optional items and the fault check are all skipped.
            return results.SelectMany(r => r.AllChecks
                    .Where(c => c.ReadSucceeded && !c.IsConform && !c.IsOptional && c.Register.HasValue)
                    .Select(c => new VectorM5HomingPlugin.DriverSetupItem
                    {
                        Slave = r.SlaveAddress, Register = c.Register.Value, Value = c.ExpectedValue,
                        Label = $"#{r.SlaveAddress} {c.Code} {c.Description} → {c.ExpectedValue}"
                    }))
                .ToList();
        }
    }
}
