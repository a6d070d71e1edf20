using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace VectorM5Homing
{
    /// <summary>
    /// Mise à jour du plugin : manifeste JSON { "version", "dllUrl", "sha256", "notes" }
    /// publié à l'URL des réglages (PluginUpdateUrl).
    /// </summary>
    public static class PluginOta
    {
        /// <summary>URL du manifeste, recopiée des réglages à l'Init.</summary>
        public static string ManifestUrl { get; set; }

        private static Version Running => typeof(PluginOta).Assembly.GetName().Version;

        public static string CurrentVersion => Running.ToString();
        public static string DisplayVersion => Running.ToString(3);

        /// <summary>Vrai si la version qui tourne est plus récente que la version publiée.</summary>
        public static bool IsDevBuild { get; private set; }

        public static string UpdateFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-TRAX", "update");

        /// <summary>Lit le manifeste ; toute erreur est rendue dans Error.</summary>
        public static PluginOtaInfo Check()
        {
            var info = new PluginOtaInfo { CurrentVersion = CurrentVersion };
            try
            {
                if (string.IsNullOrWhiteSpace(ManifestUrl)) throw new InvalidOperationException("URL de mise à jour non configurée");
                JObject m;
                using (var wc = new WebClient()) m = JObject.Parse(wc.DownloadString(ManifestUrl));
                info.LatestVersion = (string)m["version"];
                info.DllUrl = new Uri(new Uri(ManifestUrl), (string)m["dllUrl"]).ToString();
                info.Sha256 = (string)m["sha256"];
                info.Notes = (string)m["notes"];
                Version v = Version.Parse(info.LatestVersion);
                var latest = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
                int cmp = Running.CompareTo(latest);
                info.Available = cmp < 0;
                IsDevBuild = cmp > 0;
            }
            catch (Exception ex)
            {
                info.Error = ex.Message;
            }
            return info;
        }

        /// <summary>
        /// Télécharge la DLL, vérifie son SHA-256 puis écrit le script de mise à jour.
        /// Retourne le chemin du script.
        /// </summary>
        public static string DownloadAndStage(PluginOtaInfo info)
        {
            byte[] dll;
            using (var wc = new WebClient()) dll = wc.DownloadData(info.DllUrl);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(dll)).Replace("-", "");
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 invalide pour la DLL téléchargée (" + hash + ")");

            Directory.CreateDirectory(UpdateFolder);
            string staged = Path.Combine(UpdateFolder, "VectorM5Homing.dll");
            File.WriteAllBytes(staged, dll);

            string pluginDll = typeof(PluginOta).Assembly.Location;
            string simhubExe = Process.GetCurrentProcess().MainModule.FileName;
            string script = Path.Combine(UpdateFolder, "update.cmd");
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
                "rem Attend la fermeture de SimHub, remplace le plugin puis relance SimHub.",
                ":wait",
                "tasklist /FI \"IMAGENAME eq " + Path.GetFileName(simhubExe) + "\" | find /I \"" + Path.GetFileName(simhubExe) + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                "copy /Y \"" + staged + "\" \"" + pluginDll + "\"",
                "start \"\" \"" + simhubExe + "\"",
                ""));
            return script;
        }

        /// <summary>
        /// Lance le script élevé (UAC) puis ferme SimHub. Lève Win32Exception si l'élévation est refusée.
        /// </summary>
        public static void LaunchUpdaterAndRestart(string script)
        {
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            System.Windows.Application.Current?.Shutdown();
        }
    }
}
