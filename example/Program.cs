// Exemple : fait la part de l'hôte SimHub (PluginManager, Init, exécution, End) contre le rig
// stand-in, puis affiche les statistiques de session de chaque driver.
// Usage : Example <secondes> (répertoire de travail : celui qui contient PluginsData/)
using System;
using System.Linq;
using System.Threading;
using SimHub.Plugins;
using VectorM5Homing;

var manager = new PluginManager();
var plugin = new VectorM5HomingPlugin { PluginManager = manager };
plugin.Init(manager);
Thread.Sleep(TimeSpan.FromSeconds(args.Length > 0 ? double.Parse(args[0]) : 10));
var stats = plugin.SessionStats.AllStats.Select(s => s.Snapshot()).OrderBy(s => s.DriverAddress).ToList();
var conformity = plugin.LastConformityResults;
plugin.End(manager);

Console.WriteLine($"{"Vérin",-22}{"@",3}{"Lien",6}{"Pos mm",9}{"Course mm",11}{"Inv.",6}{"Vmax rpm",10}{"Cmax %",8}{"T IGBT",8}{"Santé",14}");
foreach (var s in stats)
    Console.WriteLine($"{s.VerinName,-22}{s.DriverAddress,3}{(s.IsCommunicating ? "OK" : "--"),6}{s.PositionCurrentMm,9:F1}{s.CumulativeTravelMm,11:F1}" +
                      $"{s.DirectionChangeCount,6}{s.SpeedMaxRpm,10:F0}{s.TorqueMaxPct,8:F1}{s.TempDriverCurrent,8:F1}{s.HealthStatus,14}");
foreach (var r in conformity ?? Enumerable.Empty<VectorM5Homing.Conformity.DriverConformityResult>())
    Console.WriteLine($"Conformité #{r.SlaveAddress} : {(r.IsFullyConform ? "conforme" : r.DriverReachable ? "non conforme" : "inaccessible")} ({r.ConformeCount}/{r.CheckedCount})");
Console.WriteLine("Journal : " + plugin.EventLogger.FilePath);
