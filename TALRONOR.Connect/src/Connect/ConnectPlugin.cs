using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Connect
{
    // Guarda la contraseña de cada servidor tras entrar con éxito y la usa
    // sola la próxima vez. Pensado para los servidores con /password: la
    // primera vez se escribe como siempre y a partir de ahí entras directo.
    //
    // Mecánica: el guardado es 100% cliente. ZNet.RPC_ClientHandshake
    // pregunta "needPassword" y ZNet.OnPasswordEntered(pwd) manda la
    // contraseña al servidor; la respuesta se lee en
    // ZNet.GetConnectionStatus(): Connected significa que entró y
    // ErrorPassword es "contraseña incorrecta".
    //
    // Seguridad: la contraseña se cifra con DPAPI (Windows) — solo el
    // usuario de esta cuenta de Windows en esta PC puede descifrarla; un
    // fichero copiado a otro PC o cuenta no vale nada. Sin DPAPI (no es
    // Windows) el mod no guarda ni reutiliza contraseñas.
    [BepInPlugin("talronor.connect", "TELDEBEX Connect", "0.1.2")]
    public sealed class ConnectPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Harmony _harmony;

        public static ConfigEntry<bool> RememberPasswords;
        public static ConfigEntry<bool> AutoSubmit;
        public static ConfigEntry<bool> ShowMessages;
        public static ConfigEntry<bool> QuickJoinButton;

        internal static PasswordStore Store;

        internal static string StorePath;

        /// <summary>
        /// Starts at None so the first different status polled in Update is handled as a change.
        /// </summary>
        private static ZNet.ConnectionStatus s_lastStatus = ZNet.ConnectionStatus.None;

        // Lo que hay que hacer cuando llegue la respuesta al último intento.
        private static string s_pendingServer;
        /// <summary>
        /// Compared with the pwd seen by the OnPasswordEntered prefix, so the mod's own call from
        /// the store is not recorded again as keyboard input.
        /// </summary>
        private static string s_pendingPassword;   // para comprobar que no es la pendiente vieja
        /// <summary>
        /// Decides the outcome: a store password that is rejected is deleted, while a typed one
        /// that is rejected leaves the store untouched.
        /// </summary>
        private static bool s_pendingFromStore;    // true si la mandamos desde el almacén
        /// <summary>
        /// Kept until a local player exists, because there is no HUD to draw it on while still in
        /// the menus.
        /// </summary>
        private static string s_queuedMessage;     // aviso por pintar en el próximo frame bueno

        private static readonly Dictionary<string, string> s_spanish = new Dictionary<string, string>
        {
            ["talronor_connect_saved"] = "Contraseña del servidor guardada: la próxima vez entrarás sin escribirla",
            ["talronor_connect_used"] = "Contraseña guardada usada para {0}",
            ["talronor_connect_forgotten"] = "La contraseña guardada para {0} ya no es válida y se borró",
            ["talronor_connect_quick"] = "Entrar a {0}",
        };

        private void Awake()
        {
            Log = Logger;

            RememberPasswords = Config.Bind(
                "1. Contraseñas", "RememberPasswords", true,
                "Guardar la contraseña de cada servidor tras entrar con éxito y rellenarla sola la próxima vez.");
            AutoSubmit = Config.Bind(
                "1. Contraseñas", "AutoSubmit", true,
                "Enviar la contraseña guardada sin mostrar el cuadro de contraseña. Con false se rellena pero tienes que pulsar Enter.");
            ShowMessages = Config.Bind(
                "2. Interfaz", "ShowMessages", true,
                "Avisos en pantalla al guardar, usar o borrar una contraseña.");
            QuickJoinButton = Config.Bind(
                "3. Entrada rápida", "QuickJoinButton", true,
                "Botón 'Entrar a <servidor>' en el menú principal: vuelve al último servidor en el que entraste, con el mismo personaje (la contraseña guardada se envía sola).");

            Log.LogInfo("talronor.connect 0.1.2 | Valheim " + GameConstants.GameVersionString + " | headless=" + Headless.IsHeadless);

            // Returning here leaves _harmony null, which is also what makes Update do nothing on a
            // dedicated server.
            if (Headless.IsHeadless)
            {
                // El guardado vive en el ZNet de cliente; un dedicado no
                // recibe esos RPCs y no tiene sentido parchear nada.
                Log.LogInfo("talronor.connect: servidor dedicado: nada que hacer (mod de cliente).");
                return;
            }

            StorePath = Path.Combine(Paths.ConfigPath, "talronor.connect.passwords.txt");
            QuickJoin.Load(Path.Combine(Paths.ConfigPath, "talronor.connect.last.txt"));
            // Only refreshes while the main menu instance exists; otherwise the new value is read
            // the next time the menu is built.
            QuickJoinButton.SettingChanged += (s, e) => { if (FejdStartup.instance != null) QuickJoin.Refresh(FejdStartup.instance); };
            // The store is created even without DPAPI so the console commands still answer; CanUse
            // blocks every save and lookup in that case.
            Store = new PasswordStore(Dpapi.Protect, Dpapi.Unprotect);
            if (!Dpapi.Available)
            {
                Log.LogWarning("talronor.connect: DPAPI no disponible (no es Windows): no se guardarán contraseñas.");
            }
            else
            {
                try
                {
                    // LoadFrom returns how many lines were skipped as damaged; valid lines are
                    // loaded anyway.
                    int broken = Store.LoadFrom(StorePath);
                    Log.LogInfo("talronor.connect: " + Store.Count + " servidores con contraseña guardada"
                                + (broken > 0 ? " (" + broken + " líneas dañadas ignoradas)" : string.Empty) + ".");
                }
                catch (Exception ex)
                {
                    // On a read error the store stays empty and the mod keeps running; the next
                    // successful save rewrites the file from memory.
                    Log.LogError("talronor.connect: no se pudo leer " + StorePath + ": " + ex.Message);
                }
            }

            TalronorLocalization.Register(Log, Path.GetDirectoryName(Info.Location), s_spanish);
            _harmony = new Harmony("talronor.connect");
            // Patching comes last, so the patches never run before Store and StorePath are set up.
            PatchUtil.PatchAllSafely(Log, _harmony, System.Reflection.Assembly.GetExecutingAssembly());
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        // ====================== patches ======================

        [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake",
            new System.Type[] { typeof(ZRpc), typeof(bool), typeof(string) })]
        private static class ClientHandshakePatch
        {
            // Postfix: needPassword==true significa que el servidor pide
            // contraseña y el juego ya abrió su diálogo.
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(ZNet __instance, bool needPassword)
            {
                // By the time this postfix runs the game has opened its dialog;
                // OnPasswordRequested checks InPasswordDialog again before touching it.
                if (!needPassword) return;
                OnPasswordRequested(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnPasswordEntered", new System.Type[] { typeof(string) })]
        private static class PasswordEnteredPatch
        {
            // Prefix: solo registra el intento; no se come la llamada.
            [HarmonyPrefix]
            private static void Prefix(string pwd)
            {
                // Entrada del jugador por el teclado (si la contraseña viene
                // del almacén ya está registrada y se deja tal cual).
                if (s_pendingServer == null || s_pendingPassword != pwd) OnPasswordSubmitted(pwd, fromStore: false);
            }
        }

        // Secundario: comandos de consola para inspeccionar/olvidar sin
        // tocar el fichero.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class TerminalInitPatch
        {
            private static bool s_registered;
            [HarmonyPostfix]
            private static void Postfix()
            {
                // InitTerminal can run more than once; the flag registers the commands only once
                // per process.
                if (s_registered) return;
                s_registered = true;

                new Terminal.ConsoleCommand("talronor_connect_list", "Servidores con contraseña guardada (talronor.connect)",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        if (Store == null) { args.Context.AddString("talronor.connect no activo."); return; }
                        args.Context.AddString("talronor.connect: " + Store.Count + " servidores (" + StorePath + ")");
                        foreach (string s in Store.Servers) args.Context.AddString("  " + s);
                    });

                new Terminal.ConsoleCommand("talronor_connect_forget", "Olvida la contraseña de un servidor: talronor_connect_forget <host:puerto> | all",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        if (Store == null) { args.Context.AddString("talronor.connect no activo."); return; }
                        if (args.Length < 2) { args.Context.AddString("uso: talronor_connect_forget <host:puerto> | all   (ver talronor_connect_list)"); return; }
                        string arg = args.Args[1];
                        bool removed;
                        if (string.Equals(arg, "all", StringComparison.OrdinalIgnoreCase))
                        {
                            // Worked out before Clear, so "all" on an empty store reports nothing
                            // removed and writes no file.
                            removed = Store.Count > 0;
                            Store.Clear();
                        }
                        else
                        {
                            removed = Store.Remove(arg);
                        }
                        // The file is rewritten only when something was actually removed.
                        if (removed) Store.SaveTo(StorePath);
                        args.Context.AddString(removed ? "talronor.connect: olvidado." : "talronor.connect: no había contraseña para " + arg);
                    });

                new Terminal.ConsoleCommand("talronor_connect_last", "Último servidor del botón de entrada rápida: talronor_connect_last [forget]",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        if (args.Length >= 2 && string.Equals(args.Args[1], "forget", StringComparison.OrdinalIgnoreCase))
                        {
                            QuickJoin.Forget();
                            args.Context.AddString("talronor.connect: último servidor olvidado (el botón desaparece).");
                            return;
                        }
                        // Reads the in-memory entry from QuickJoin; "forget" above is the only
                        // branch that changes it.
                        LastServer l = QuickJoin.Last;
                        args.Context.AddString(l == null
                            ? "talronor.connect: todavía no hay último servidor (entra una vez a uno)."
                            : "talronor.connect: último servidor = " + l.Label + " [" + l.Kind + " " + l.Address + (l.Kind == ServerKind.Dedicated ? ":" + l.Port : string.Empty) + "] con " + (string.IsNullOrEmpty(l.Character) ? "?" : l.Character));
                    });
            }
        }

        // ====================== guardado ======================

        internal static string CurrentServerKey()
        {
            string host = ZNet.m_serverHost;
            // For example, a host of "host.example" with port 2456 gives the key
            // "host.example:2456".
            if (!string.IsNullOrEmpty(host)) return host + ":" + ZNet.m_serverHostPort;
            // P2P/Steam: la identidad es el lobby/id (m_serverHost vacío).
            return ZNet.GetServerString(true);
        }

        internal static bool CanUse
        {
            // All three must hold: a store exists, the platform is Windows, and the user has the
            // setting on.
            get { return Store != null && Dpapi.Available && RememberPasswords.Value; }
        }

        internal static void OnPasswordSubmitted(string password, bool fromStore)
        {
            // Empty passwords are never recorded. Each new attempt overwrites the previous pending
            // one, so only the latest attempt gets an outcome.
            if (!CanUse || string.IsNullOrEmpty(password)) return;
            s_pendingServer = CurrentServerKey();
            s_pendingPassword = password;
            s_pendingFromStore = fromStore;
            // Aquí NO se guarda ni se borra nada: la respuesta decide.
        }

        internal static void OnPasswordRequested(ZNet znet)
        {
            // Does nothing unless the game's password dialog is actually open.
            if (!CanUse || znet == null || !znet.InPasswordDialog()) return;
            string key = CurrentServerKey();
            string saved = Store.Get(key);
            // Get also returns null when the blob cannot be decrypted, so an unreadable entry
            // behaves like having none and the dialog is left to the player.
            if (saved == null) return;

            TMP_InputField field = znet.m_passwordDialog.GetComponentInChildren<TMP_InputField>();
            // The field is looked up before the branch; if AutoSubmit is off and no field is
            // found, nothing happens.
            if (AutoSubmit.Value)
            {
                Log.LogInfo("talronor.connect: usando la contraseña guardada para " + key + ".");
                s_queuedMessage = TalronorLocalization.Localize("talronor_connect_used", key);
                // El Prefix de OnPasswordEntered solo registra; el juego
                // sigue con el handshake y la contraseña.
                OnPasswordSubmitted(saved, fromStore: true);
                znet.OnPasswordEntered(saved);
            }
            else if (field != null)
            {
                // Rellenar nomás: cursor al final para que Enter envíe tal
                // cual (GetComponentInChildren por si el campo es hijo
                // indirecto del diálogo).
                field.text = saved;
                // Passing false moves the caret without selecting the text.
                field.MoveTextEnd(false);
            }
        }

        private void Update()
        {
            // Solo mientras el mod esté parcheado (en dedicado no lo está).
            if (_harmony == null) return;

            // Polled every frame, but only transitions reach OnStatus, so each outcome is handled
            // once.
            ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
            if (status != s_lastStatus)
            {
                s_lastStatus = status;
                OnStatus(status);
            }
            // El aviso pendiente se pinta cuando ya hay jugador local.
            if (s_queuedMessage != null && Player.m_localPlayer != null)
            {
                // With ShowMessages off the message is still cleared, so it does not reappear if
                // the setting is turned on later.
                if (ShowMessages.Value)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, s_queuedMessage);
                s_queuedMessage = null;
            }
        }

        private static void OnStatus(ZNet.ConnectionStatus status)
        {
            // QuickJoin is updated on every connect or failure, whether or not a password is
            // pending.
            if (status == ZNet.ConnectionStatus.Connected) QuickJoin.OnConnected();
            else if (status >= ZNet.ConnectionStatus.ErrorVersion) QuickJoin.OnFailed();
            if (s_pendingServer == null) return;
            try
            {
                if (status == ZNet.ConnectionStatus.Connected)
                {
                    // A typed password is always saved on success. A store password is saved only
                    // if the entry changed or vanished meanwhile, which avoids rewriting the file
                    // on every join.
                    if (!s_pendingFromStore || Store.Get(s_pendingServer) != s_pendingPassword)
                    {
                        Store.Set(s_pendingServer, s_pendingPassword);
                        Store.SaveTo(StorePath);
                        Log.LogInfo("talronor.connect: contraseña guardada para " + s_pendingServer + ".");
                        s_queuedMessage = TalronorLocalization.Localize("talronor_connect_saved");
                    }
                    Clear();
                }
                else if (status == ZNet.ConnectionStatus.ErrorPassword)
                {
                    // Contraseña incorrecta. Si veníamos del almacén la
                    // contraseña ya no vale y se borra; si el jugador la
                    // había escrito a mano no se toca el almacén.
                    if (s_pendingFromStore && Store.Remove(s_pendingServer))
                    {
                        Store.SaveTo(StorePath);
                        Log.LogWarning("talronor.connect: el servidor " + s_pendingServer + " rechazó la contraseña guardada; se borró.");
                        s_queuedMessage = TalronorLocalization.Localize("talronor_connect_forgotten", s_pendingServer);
                    }
                    Clear();
                }
                else if (status >= ZNet.ConnectionStatus.ErrorVersion)
                {
                    // Caída por otro motivo: no tocamos el almacén y
                    // olvidamos la pendiente.
                    Clear();
                }
            }
            catch (Exception ex)
            {
                // Clearing after an error keeps a later status change from retrying the same
                // failed save.
                Log.LogError("talronor.connect: error guardando la contraseña: " + ex.Message);
                Clear();
            }
        }

        private static void Clear()
        {
            s_pendingServer = null;
            s_pendingPassword = null;
            s_pendingFromStore = false;
        }
    }
}
