// Stand-in for Valheim's Terminal (no engine here): the console commands registry, running a typed line, printing its output.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, RemoteCommand, AlwaysRefreshTabOptions, OnlyAdmin, OnlyInGame;
        readonly ConsoleEvent m_action;
        readonly ConsoleOptionsFetcher m_tabOptionsFetcher;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool onlyInGame = false)
        {
            Command = command.ToLowerInvariant(); Description = description; m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild; RemoteCommand = remoteCommand;
            m_tabOptionsFetcher = optionsFetcher; AlwaysRefreshTabOptions = alwaysRefreshTabOptions; OnlyAdmin = onlyAdmin; OnlyInGame = onlyInGame;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) { m_action?.Invoke(args); }
        public List<string> GetTabOptions() { return m_tabOptionsFetcher?.Invoke(); }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    // The game's own console cheats that the tests need: taming the creatures around, and setting a world key.
    protected static void InitTerminal()
    {
        new ConsoleCommand("tame", "tame all nearby tameable creatures", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int n = 0;
            foreach (Tameable t in FindObjectsOfType<Tameable>()) if (!t.IsTamed() && Vector3.Distance(t.transform.position, p.transform.position) < 20f) { t.Tame(); n++; }
            args.Context.AddString("Tamed " + n);
        }, isCheat: true);
        new ConsoleCommand("setkey", "[name] set a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).Trim());
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
    }
    protected readonly List<string> m_chatBuffer = new List<string>();
    protected virtual string Tag => "[console] ";

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        // Only writes to standard output here; the game shows the line in its console window.
        System.Console.WriteLine(Tag + Localization.instance.Localize(text));
    }

    /// <summary>
    /// Runs any known command and ignores skipAllowedCheck, IsCheat and OnlyAdmin, whereas the game
    /// refuses cheat commands unless cheats are enabled.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out var cmd))
        {
            try { cmd.RunAction(args); }
            catch (Exception e) { AddString("Error in command " + args[0] + ": " + (e.InnerException ?? e).Message); }
        }
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }
}
