using System.Collections.Generic;

namespace VectorM5Homing
{
    /// <summary>
    /// Un driver Vector sur le bus Modbus : adresse esclave, nom (rôle) et type de vérin.
    /// </summary>
    public class DriverEntry
    {
        public byte SlaveAddress { get; set; }
        public string Name { get; set; }
        /// <summary>"Heave", "Surge", "Traction Loss" ou "Spare".</summary>
        public string VerinType { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Réglages du plugin, persistés par SimHub (JSON).
    /// </summary>
    public class VectorM5HomingSettings
    {
        /// <summary>Port série du bus Modbus des drivers.</summary>
        public string DriverPort { get; set; } = "COM3";

        /// <summary>Port série de la box Teensy.</summary>
        public string BoxPort { get; set; } = "COM4";

        /// <summary>Mode simulation : aucun ordre de mouvement n'est envoyé à la box.</summary>
        public bool SimulationMode { get; set; }

        /// <summary>Six emplacements, adresses 2 à 7, un par rôle.</summary>
        public List<DriverEntry> Drivers { get; set; } = new List<DriverEntry>
        {
            new DriverEntry { SlaveAddress = 2, Name = "Heave Avant Gauche", VerinType = "Heave", Enabled = true },
            new DriverEntry { SlaveAddress = 3, Name = "Heave Avant Droit", VerinType = "Heave", Enabled = true },
            new DriverEntry { SlaveAddress = 4, Name = "Heave Arrière Gauche", VerinType = "Heave", Enabled = true },
            new DriverEntry { SlaveAddress = 5, Name = "Heave Arrière Droit", VerinType = "Heave", Enabled = true },
            new DriverEntry { SlaveAddress = 6, Name = "Surge", VerinType = "Surge", Enabled = true },
            new DriverEntry { SlaveAddress = 7, Name = "Traction Loss", VerinType = "Traction Loss", Enabled = true },
        };

        /// <summary>Pas de la vis à billes : mm par tour moteur.</summary>
        public double MmPerMotorTurn { get; set; } = 10.0;

        /// <summary>mm par unité de U40.16 (impulsions codeur, 131072 par tour).</summary>
        public double MmPerU4016Unit { get; set; } = 10.0 / 131072;

        /// <summary>Seuil de couple élevé, en % du couple nominal.</summary>
        public double HighTorquePct { get; set; } = 80;

        /// <summary>Seuil d'alerte de déviation de poursuite, en impulsions codeur.</summary>
        public int DeviationWarnImp { get; set; } = 65536;

        /// <summary>Course d'un heave en mm (0..65535 de la box).</summary>
        public double HeaveStrokeMm { get; set; } = 100;

        /// <summary>Profil pneus : 0 = désactivé, 1 = souple, 2 = sport.</summary>
        public int TyreProfile { get; set; }

        public bool SurgeAdaptiveEnabled { get; set; }

        /// <summary>Mode silence auto : rigidité C00.05 au repos / en jeu (1..31), délai d'inactivité en s.</summary>
        public bool SilenceAutoEnabled { get; set; }
        public int SilenceRestStiffness { get; set; } = 9;
        public int SilenceDriveStiffness { get; set; } = 12;
        public double SilenceIdleSeconds { get; set; } = 2.0;

        public bool VerboseLogging { get; set; }

        /// <summary>URL du manifeste de mise à jour du plugin (vide = pas de vérification).</summary>
        public string PluginUpdateUrl { get; set; } = "";
    }
}
