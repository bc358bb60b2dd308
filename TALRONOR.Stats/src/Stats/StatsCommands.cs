/*
 * Registers three console commands. The first prints a status line built from the live config
 * values, and adds the template count and file path when run on a server. The second reloads the
 * obituary template file and both logs and prints the result. The third builds an obituary for a
 * chosen or random cause with a fixed sample name, and broadcasts it to everyone marked as a test.
 */
using System;
using System.Linq;
using TALRONOR.Stats.Obituaries;

namespace TALRONOR.Stats
{
    /// <summary>
    /// In-game console commands for the mod, client and server.
    /// </summary>
    internal static class StatsCommands
    {
        public static void Register()
        {
            new Terminal.ConsoleCommand("talronor_stats", "Estado de talronor.stats (esquelas y ventana de estadísticas)",
                args =>
                {
                    // The version text is written out by hand here and must be kept in step with
                    // the plugin attribute and the sync versions.
                    args.Context.AddString(
                        "talronor.stats 0.1.2"
                        + " | esquelas=" + StatsPlugin.ObituariesEnabled.Value
                        + " | canal=" + StatsPlugin.ObituaryChannel.Value
                        + " | ventana DoT=" + StatsPlugin.DotWindowSeconds.Value + " s"
                        + " | config lista=" + StatsPlugin.IsConfigReady);

                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        args.Context.AddString(
                            "servidor: " + ObituaryServer.TemplateCount + " plantillas en " + ObituaryServer.PathInUse);
                    }
                });

            // The reload result string is both logged and echoed to the console that ran the
            // command.
            new Terminal.ConsoleCommand("talronor_stats_reload", "Recarga el archivo de esquelas del servidor (admin)",
                args =>
                {
                    string result = ObituaryServer.Reload();
                    StatsPlugin.Log.LogInfo(result);
                    args.Context.AddString(result);
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: true,
                remoteCommand: true);

            /* Prueba: emite una esquela con una causa concreta (admin). Sin argumentos elige una al azar. */
            new Terminal.ConsoleCommand("talronor_stats_obituary", "Anuncia a todos una esquela de PRUEBA: talronor_stats_obituary [causa] (admin)",
                args =>
                {
                    // The argument is trimmed and lower-cased, so " ABC " is checked as "abc".
                    // With no argument, a random entry of KnownCauses is picked.
                    string cause = args.Length > 1
                        ? args[1].Trim().ToLowerInvariant()
                        : CauseMap.KnownCauses[new System.Random().Next(CauseMap.KnownCauses.Length)];
                    // An unknown cause prints the full list of valid causes and stops before
                    // anything is broadcast.
                    if (!CauseMap.IsKnown(cause))
                    {
                        args.Context.AddString("Causa desconocida. Causas: " + string.Join(", ", CauseMap.KnownCauses));
                        return;
                    }

                    // A fixed sample name stands in for the dead player. The broadcast copy gets a
                    // "[prueba]" prefix so every receiver can see it is a test.
                    string message = ObituaryServer.Preview(cause, "Vikingo de prueba");
                    StatsPlugin.Log.LogInfo("talronor.stats: esquela de prueba [" + cause + "] " + message);
                    ObituaryServer.BroadcastPreview("[prueba] " + message);
                    args.Context.AddString("[" + cause + "] " + message);
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: true,
                optionsFetcher: () => CauseMap.KnownCauses.ToList(),
                remoteCommand: true);
        }
    }
}
