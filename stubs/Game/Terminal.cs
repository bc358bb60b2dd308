// Stand-in of the game's console: registered commands and a typed line run through them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    static bool s_initialized;
    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        public bool OnlyAdmin;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool isHidden = false, object optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            OnlyAdmin = onlyAdmin;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_initialized)
            return;
        s_initialized = true;
        new ConsoleCommand("help", "Lista los comandos", args =>
        {
            foreach (ConsoleCommand c in commands.Values)
                args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    /// <summary>
    /// Only silentFail has an effect here. skipAllowedCheck and the IsCheat, OnlyServer and
    /// OnlyAdmin flags are never checked, so every registered command runs. The game's console, by
    /// contrast, refuses cheat commands unless cheats are enabled.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = text.Trim();
        if (text.Length == 0)
            return;
        var args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args.Args[0], out ConsoleCommand command))
        {
            if (!silentFail)
                AddString("Unknown command: " + args.Args[0]);
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Error: " + e.Message);
            Debug.LogException(e);
        }
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool m_visible;

    public void Print(string text) => AddString(text);

    public static bool IsVisible() => instance != null && instance.m_visible;
}
