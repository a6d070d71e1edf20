// STAND-IN : remplace l'API de l'hôte SimHub (non distribuée par un registre).
// Seuls les membres appelés par le plugin V-TRAX existent ici ; les réglages sont
// lus/écrits en JSON dans PluginsData/Common sous le répertoire de travail.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>Gestionnaire de plugins de l'hôte (stand-in : aucun membre appelé).</summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public string Name { get; }
        public PluginNameAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public string Author { get; }
        public PluginAuthorAttribute(string author) { Author = author; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public string Description { get; }
        public PluginDescriptionAttribute(string description) { Description = description; }
    }

    /// <summary>Lecture / écriture des réglages d'un plugin (JSON).</summary>
    public static class PluginSettingsExtensions
    {
        public static string SettingsFolder =>
            Path.Combine(Environment.CurrentDirectory, "PluginsData", "Common");

        private static string SettingsPath(IPlugin plugin, string name) =>
            Path.Combine(SettingsFolder, plugin.GetType().Name + "." + name + ".json");

        public static T ReadCommonSettings<T>(this IPlugin plugin, string name, Func<T> defaultFactory) where T : class
        {
            string path = SettingsPath(plugin, name);
            if (!File.Exists(path)) return defaultFactory();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? defaultFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string name, T settings)
        {
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(SettingsPath(plugin, name), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
