using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Localization;

namespace TALRONOR.Connect
{
    /// <summary>Botón "Último servidor" en el menú principal: un clic entra (elige
    /// personaje y entra al mundo) al último servidor al que entraste. Reutiliza la ruta
    /// real de entrada del juego, así cada backend (Steam / PlayFab / IP directa) va por
    /// su camino normal.</summary>
    internal static class QuickJoin
    {
        private const string ButtonName = "talronor_connect_quickjoin";

        /// <summary>
        /// Set by Load and reused by OnConnected and Forget; while null, saving throws and is only
        /// logged, and deleting is skipped.
        /// </summary>
        internal static string FilePath;
        internal static LastServer Last;

        /// <summary>Servidor al que se está entrando ahora (guardado como último solo si se
        /// completa la entrada). null = no hay intento de entrada.</summary>
        private static LastServer s_pending;
        /// <summary>
        /// Kept alongside s_pending so OnConnected can still ask for the server name once the
        /// connection is up.
        /// </summary>
        private static ServerJoinData s_pendingData;

        public static void Load(string path)
        {
            FilePath = path;
            // A missing or unreadable file leaves Last null, and with Last null Refresh never
            // shows the button.
            try { Last = LastServer.LoadFrom(path); }
            catch (Exception e)
            {
                ConnectPlugin.Log.LogWarning($"talronor.connect: no se pudo leer {path}: {e.Message}");
                Last = null;
            }
        }

        /// <summary>La entrada salió bien: se guarda como último servidor.</summary>
        public static void OnConnected()
        {
            // The pending entry is taken and cleared first, so every outcome, including the early
            // return, consumes it exactly once.
            LastServer pending = s_pending;
            s_pending = null;
            // Hosting a world yourself also reaches this point, but only a remote server is worth
            // remembering.
            if (pending == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Nombre real del servidor, si aún no lo tiene.
            if (string.IsNullOrEmpty(pending.Name)
                && MultiBackendMatchmaking.TryGetServerName(s_pendingData, out string realName)
                && !string.IsNullOrEmpty(realName))
            {
                pending.Name = realName;
            }
            // Last is assigned before saving, so a failed write still keeps the server for this
            // session.
            try
            {
                Last = pending;
                Last.SaveTo(FilePath);
                ConnectPlugin.Log.LogInfo($"talronor.connect: último servidor = {Last.Label} ({Last.Character}).");
            }
            catch (Exception e) { ConnectPlugin.Log.LogWarning($"talronor.connect: no se pudo guardar el último servidor: {e.Message}"); }
        }

        public static void OnFailed() { s_pending = null; }

        public static void Forget()
        {
            Last = null;
            s_pending = null;
            try { if (FilePath != null && File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) { ConnectPlugin.Log.LogWarning($"talronor.connect: no se pudo borrar {FilePath}: {e.Message}"); }
            // Refresh runs right away so the button disappears from the open menu without
            // reloading it.
            FejdStartup menu = FejdStartup.instance;
            if (menu != null) Refresh(menu);
        }

        // --- ServerJoinData <-> LastServer ---------------------------------------

        private static LastServer FromJoinData(ServerJoinData data)
        {
            // Invalid data returns null, and callers treat null as "do not remember".
            if (!data.IsValid) return null;
            LastServer s = new LastServer();
            switch (data.m_type)
            {
                case ServerJoinDataType.Dedicated:
                    s.Kind = ServerKind.Dedicated;
                    s.Address = data.Dedicated.m_host;
                    // The port is stored as an int here and narrowed back to ushort in ToJoinData.
                    s.Port = data.Dedicated.m_port;
                    break;
                case ServerJoinDataType.SteamUser:
                    s.Kind = ServerKind.Steam;
                    // Formatted with the invariant culture so ToJoinData can parse it back with
                    // the same culture.
                    s.Address = ((ulong)data.SteamUser.m_joinUserID).ToString(CultureInfo.InvariantCulture);
                    break;
                case ServerJoinDataType.PlayFabUser:
                    s.Kind = ServerKind.PlayFab;
                    s.Address = data.PlayFabUser.m_remotePlayerId;
                    break;
                // Any other join type is not remembered.
                default: return null;
            }
            if (MultiBackendMatchmaking.TryGetServerName(data, out string name) && !string.IsNullOrEmpty(name))
            {
                s.Name = name;
            }
            // The result still has to pass LastServer.IsValid, otherwise it is discarded.
            return s.IsValid ? s : null;
        }

        /// <summary>
        /// The inverse of FromJoinData; any kind that is neither Dedicated nor Steam falls back to
        /// PlayFab.
        /// </summary>
        private static ServerJoinData ToJoinData(LastServer s)
        {
            switch (s.Kind)
            {
                case ServerKind.Dedicated:
                    return new ServerJoinData(new ServerJoinDataDedicated(s.Address, (ushort)s.Port));
                case ServerKind.Steam:
                    return new ServerJoinData(new ServerJoinDataSteamUser(
                        ulong.Parse(s.Address, CultureInfo.InvariantCulture)));
                default:
                    return new ServerJoinData(new ServerJoinDataPlayFabUser(s.Address));
            }
        }

        // --- Botón ----------------------------------------------------------------

        /// <summary>Crea (la primera vez) o actualiza el botón según haya "último servidor".</summary>
        public static void Refresh(FejdStartup menu)
        {
            if (menu == null || menu.m_menuList == null) return;

            // Buscar el botón ya creado, aunque esté inactivo.
            Button btn = null;
            // Passing true includes inactive children, so a hidden button is found again instead
            // of being duplicated.
            foreach (Button b in menu.m_menuList.GetComponentsInChildren<Button>(true))
            {
                if (b.name == ButtonName) { btn = b; break; }
            }

            // Shown only when the config option is on and a server has been remembered.
            bool show = ConnectPlugin.QuickJoinButton.Value && Last != null;

            if (btn == null)
            {
                // With nothing to show and no button yet, no button is created.
                if (!show) return;
                btn = CreateButton(menu);
                if (btn == null) return;
            }
            btn.gameObject.SetActive(show);
            if (show) SetLabel(btn, TalronorLocalization.Localize("talronor_connect_quick", Last.Label));

            // Lista de botones activos del menú (navegación con mando).
            List<Button> rebuilt = new List<Button>();
            // With no argument, only active buttons are collected, so a hidden quick-join button
            // is left out of gamepad navigation.
            foreach (Button b in menu.m_menuList.GetComponentsInChildren<Button>())
            {
                rebuilt.Add(b);
            }
            // Rebuilt on every Refresh, so the array follows the button as it is shown or hidden.
            menu.m_menuButtons = rebuilt.ToArray();
        }

        private static Button CreateButton(FejdStartup menu)
        {
            // Se copia el primer botón activo del menú.
            Button src = null;
            // The first button that is active itself (activeSelf) becomes the template, so the
            // copy keeps the menu's look.
            foreach (Button b in menu.m_menuList.GetComponentsInChildren<Button>(true))
            {
                if (b.gameObject.activeSelf) { src = b; break; }
            }
            if (src == null)
            {
                ConnectPlugin.Log.LogWarning("talronor.connect: no se encontró el botón 'Comenzar' del menú; sin botón de entrada rápida.");
                return null;
            }

            // Passing false keeps the template's local layout under the same parent.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent, false);
            go.name = ButtonName;
            // Placed directly after the template in the menu order.
            go.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);

            // Sin Localize (se reescribirían al cambiar de idioma) ni pista de mando.
            foreach (Localize l in go.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(l);
            foreach (UIGamePad gp in go.GetComponentsInChildren<UIGamePad>(true))
            {
                // The hint object is destroyed before its owning component, because once gp is
                // destroyed the reference is no longer reachable here.
                if (gp.m_hint != null) UnityEngine.Object.Destroy(gp.m_hint);
                UnityEngine.Object.Destroy(gp);
            }

            Button btn = go.GetComponent<Button>();
            // A new event replaces the listeners copied from the template, so a click does only
            // the quick join.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => Join(menu));
            return btn;
        }

        /// <summary>El botón se copia de otro del menú (cuya fuente es grande): aquí las
        /// etiquetas TMP se encogen y ajustan para que el nombre del servidor entre entero
        /// y sin partir palabras.</summary>
        private static void SetLabel(Button button, string text)
        {
            foreach (TMP_Text t in button.GetComponentsInChildren<TMP_Text>(true))
            {
                t.text = text;
                t.enableAutoSizing = true;
                // The minimum is capped at 12 and the maximum is raised to at least the current
                // size, so auto-sizing can only shrink the text.
                t.fontSizeMin = Mathf.Min(t.fontSizeMin, 12f);
                t.fontSizeMax = Mathf.Max(t.fontSizeMax, t.fontSize);
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        /// <summary>Entrada rápida: pone el servidor en cola y, si el personaje guardado
        /// existe, lo elige y arranca; si no, abre la elección de personaje.</summary>
        public static void Join(FejdStartup menu)
        {
            LastServer s = Last;
            // Last is copied into a local, so a Forget during the join cannot null it halfway
            // through.
            if (menu == null || s == null) return;

            try
            {
                ServerJoinData data = ToJoinData(s);
                if (!data.IsValid)
                {
                    ConnectPlugin.Log.LogWarning("talronor.connect: el último servidor guardado no es válido; se olvida.");
                    Forget();
                    return;
                }

                // Profiles are loaded on demand when the menu has not loaded them yet.
                if (menu.m_profiles == null) menu.m_profiles = SaveSystem.GetAllPlayerProfiles();

                int index = -1;
                for (int i = 0; i < menu.m_profiles.Count; i++)
                {
                    PlayerProfile p = menu.m_profiles[i];
                    if (p != null
                        && string.Equals(p.GetFilename(), s.Character, StringComparison.OrdinalIgnoreCase)
                        && (int)p.m_fileSource == s.CharacterSource)
                    {
                        index = i;
                        break;
                    }
                }

                ConnectPlugin.Log.LogInfo($"talronor.connect: entrada rápida a {s.Label}" +
                    (index >= 0 ? $" con {s.Character}" : " (elige personaje)") + ".");

                // The server is queued before either path starts, and the game's normal start flow
                // then consumes it.
                menu.m_queuedJoinServer = data;
                if (index < 0)
                {
                    // El personaje guardado ya no existe: elige uno.
                    menu.OnStartGame();
                }
                else
                {
                    menu.m_mainMenu.SetActive(false);
                    // The index is set before OnCharacterStart so the game starts with the
                    // remembered profile.
                    menu.m_profileIndex = index;
                    menu.OnCharacterStart();
                }
            }
            catch (Exception e)
            {
                ConnectPlugin.Log.LogError($"talronor.connect: no se pudo entrar al último servidor: {e}");
            }
        }

        // --- Parches --------------------------------------------------------------

        /// <summary>Crea/actualiza el botón al cargar el menú.</summary>
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class MenuStartPatch
        {
            // Al terminar Start().
            [HarmonyPostfix]
            private static void Postfix(FejdStartup __instance)
            {
                try
                {
                    Refresh(__instance);
                }
                catch (Exception e)
                {
                    ConnectPlugin.Log.LogError($"talronor.connect: botón de entrada rápida: {e}");
                }
            }
        }

        /// <summary>Al entrar a un servidor por la ruta normal del juego se recuerda el
        /// destino —host/IP·puerto, Steam ID o player ID— y el personaje elegido; se guarda
        /// como último servidor solo si la conexión se completa.</summary>
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.JoinServer))]
        private static class JoinServerPatch
        {
            [HarmonyPostfix]
            private static void Postfix(FejdStartup __instance)
            {
                try
                {
                    // JoinServer is also called without starting a join; only an invoke pending on
                    // this method marks a real attempt.
                    if (!__instance.IsInvoking("LoadMainSceneIfBackendSelected")) return; // no arrancó una entrada
                    LastServer s = FromJoinData(__instance.m_joinServer);
                    if (s == null) return;
                    // Personaje elegido en este momento.
                    List<PlayerProfile> ps = __instance.m_profiles;
                    int idx = __instance.m_profileIndex;
                    // The character is saved only when the index is in range; otherwise the entry
                    // keeps no character and Join falls back to the character choice.
                    if (ps != null && idx >= 0 && idx < ps.Count && ps[idx] != null)
                    {
                        s.Character = ps[idx].GetFilename();
                        s.CharacterSource = (int)ps[idx].m_fileSource;
                    }
                    s_pendingData = __instance.m_joinServer;
                    s_pending = s;
                }
                catch (Exception e)
                {
                    ConnectPlugin.Log.LogWarning($"talronor.connect: no se pudo recordar el servidor: {e.Message}");
                }
            }
        }
    }
}
