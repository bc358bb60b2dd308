using UnityEngine;

namespace TALRONOR.Stats.Obituaries
{
    /// <summary>
    /// Lado cliente: muestra la esquela que manda el servidor, localizada, en el chat,
    /// arriba a la izquierda o en los dos, según la configuración.
    /// </summary>
    internal static class ObituaryClient
    {
        /// <summary>
        /// Any longer text is dropped without being shown. This value is above the server's
        /// 400-character limit plus the "..." suffix.
        /// </summary>
        public const int MaxTextLength = 600;

        /// <remarks>Solo se aceptan las esquelas que manda el servidor.</remarks>
        public static void RPC_Obituary(long sender, string text)
        {
            try
            {
                // Headless no es un cliente de juego: no monta chat ni globo.
                if (Core.Runtime.Headless.IsHeadless) return;
                // A null RPC instance is treated like a foreign sender, so nothing is shown until
                // the network is up.
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
                {
                    StatsPlugin.Log.LogWarning("talronor.stats: esquela recibida de alguien que no es el servidor (" + sender + "): ignorada.");
                    return;
                }

                // Empty or oversized text is dropped without a log line.
                if (string.IsNullOrEmpty(text) || text.Length > MaxTextLength) return;

                Show(text);
            }
            catch (System.Exception e)
            {
                StatsPlugin.Log.LogWarning("talronor.stats: no se pudo mostrar una esquela: " + e.Message);
            }
        }

        /// <summary>
        /// Localiza los símbolos <c>$</c> de la esquela y la muestra por el canal configurado.
        /// </summary>
        public static void Show(string text)
        {
            // Without a Localization instance the raw "$" tokens are shown as they are.
            string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;

            // Chat is the fallback when the config entry is not bound.
            ObituaryChannelMode channel = StatsPlugin.ObituaryChannel != null
                ? StatsPlugin.ObituaryChannel.Value
                : ObituaryChannelMode.Chat;

            if (channel == ObituaryChannelMode.Chat || channel == ObituaryChannelMode.Both)
            {
                if (Chat.instance != null)
                {
                    Chat.instance.AddString("<color=orange>" + TALRONOR.Core.Localization.TalronorLocalization.Localize("talronor_stats_obituary_sender") + "</color>: "
                        + "<color=#" + ColorUtility.ToHtmlStringRGBA(UnityEngine.Color.white) + ">"
                        + shown + "</color>");
                    // Resetting the hide timer keeps the chat window visible for the new line.
                    Chat.instance.m_hideTimer = 0f;
                }
            }

            if (channel == ObituaryChannelMode.TopLeft || channel == ObituaryChannelMode.Both)
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, shown, 0, null, false, true);
            }
        }
    }
}
