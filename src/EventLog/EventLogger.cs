using System;
using System.IO;

namespace VectorM5Homing.EventLog
{
    /// <summary>
    /// Journal des événements de la session : une ligne horodatée par événement,
    /// dans un fichier du dossier de données du plugin.
    /// </summary>
    public class EventLogger
    {
        private readonly object _sync = new object();

        public string FilePath { get; }

        /// <summary>Si vrai, chaque événement est aussi écrit dans le log de diagnostic.</summary>
        public bool Verbose { get; set; }

        public EventLogger(string folder)
        {
            Directory.CreateDirectory(folder);
            FilePath = Path.Combine(folder, $"events_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        }

        public void Log(EventLevel level, EventCategory category, string source, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {source} : {message}";
            lock (_sync) File.AppendAllText(FilePath, line + Environment.NewLine);
            if (Verbose) VectorM5HomingPlugin.DiagLog("[event] " + line);
        }
    }
}
