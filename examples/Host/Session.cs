// The host example: boots the stand-in game with the plug-ins as BepInEx does in the game, and
// plays one typed command at a time, running game frames after each until the game is idle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using LostCity.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public sealed class Session
{
    // Frames are simulated: ten minutes of game time is plenty for any one command.
    private const int MaxFrames = 18000;
    // Two seconds at least, so a command's own short effects (a campfire switch's fade) play out.
    private const int MinFrames = 60;

    public string Folder { get; }

    public Session(string folder, ICollection<string> without)
    {
        Folder = Path.GetFullPath(folder);
        var managed = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        Engine.Boot(Path.GetDirectoryName(managed), Path.Combine(Folder, "persistent"));
        GameStandIn.Register();
        var plugins = new List<Assembly> { Assembly.Load("BiomePicker") };
        if (!without.Contains("lostcity")) plugins.Add(Assembly.Load("LostCity"));
        if (!without.Contains("sakura")) plugins.Add(Assembly.Load("SakuraSanctuary"));
        Chainloader.Start(Folder, plugins);
        GameStandIn.ToTitle();
        Settle();
    }

    public bool Quit => Engine.QuitRequested;

    /// <summary>Runs one command; returns what it has to say (the log goes to the console itself).</summary>
    public string Do(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        string said = words[0] switch
        {
            "solo" => GameStandIn.PlaySolo() ? "" : "no main menu here",
            "island" when words.Length == 2 => GameStandIn.Board(int.Parse(words[1])) ? "" : "no kiosk here",
            "light" => GameStandIn.LightNearest() is { } fire ? "lit " + fire.name : "no unlit campfire",
            "f6" => Hold(Key.F6),
            "save" => Run(GameStandIn.Save),
            "continue" => Run(GameStandIn.Continue),
            "guest" when words.Length == 4 => Run(() => GameStandIn.Guest(int.Parse(words[1]), HostRoom(words[2], int.Parse(words[3])))),
            "status" => GameStandIn.Status(),
            "wait" when words.Length == 2 => Frames((int)(float.Parse(words[1]) / Engine.Step)),
            "quit" => Run(Application.Quit),
            _ => "commands: solo | island N | light | f6 | save | continue | guest N PLAN ROUND | status | wait S | quit",
        };
        if (words[0] != "wait" && words[0] != "status") Settle();
        return said;
    }

    /// <summary>Without commands the game plays by itself (the auto-test) until it quits.</summary>
    public void RunUntilQuit()
    {
        for (int n = 0; n < MaxFrames * 3 && !Engine.QuitRequested; n++) Engine.Frame();
    }

    /// <summary>The room of a host at `round` of `plan`: what its plug-ins put there before the island loads.</summary>
    private static Hashtable HostRoom(string plan, int round)
    {
        var room = new Hashtable { ["BiomePicker.plan"] = plan, ["BiomePicker.round"] = round };
        if (Chainloader.PluginInfos.ContainsKey("Syrara.LostCity"))
            room[SessionRules.RoomKey] = SessionRules.OfThisHost().ToString();
        return room;
    }

    private static string Run(Action a) { a(); return ""; }

    private static string Hold(Key key)
    {
        Engine.Hold(key);
        Engine.Frame();
        return "";
    }

    private static string Frames(int n)
    {
        for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.Frame();
        return "";
    }

    private static void Settle()
    {
        int n = 0;
        do { Engine.Frame(); n++; }
        while ((n < MinFrames || !Engine.Idle || LoadingScreenHandler.loading) && n < MaxFrames && !Engine.QuitRequested);
    }
}
