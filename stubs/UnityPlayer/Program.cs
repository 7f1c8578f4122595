// Stand-in for Unity's player: loads Assembly-CSharp.dll, boots the UnityEngine stand-in's player loop, runs fixed 1/60 s frames
// until Application.Quit or --seconds of game time, feeding an optional input script. Extra arguments (e.g. after "--") are
// ignored here; the game reads them itself through Environment.GetCommandLineArgs().
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using UnityEngine;

/// <summary>
/// Parses the command line, falls back to the executable's folder for a relative game path not
/// found in the current one, and resolves the game's dependencies from the game assembly's own
/// folder before booting the player loop. Each frame first releases the previous frame's clicks,
/// then feeds every script event whose time has come, then steps once and, while pacing, sleeps as
/// long as game time runs ahead of wall time counted from when pacing began. Usage errors exit with
/// 2 and a failed boot exits with 1; otherwise the exit code is Application.ExitCode.
/// </summary>
static class Program
{
    sealed class InputEvent { public double At; public string Kind, Key; public bool Down; public float X, Y; }

    static int Main(string[] args)
    {
        string gamePath = null, inputPath = null; double seconds = 30; bool realtime = false;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--") break;
            if (a == "--seconds" && i + 1 < args.Length) { if (!double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0) return Usage("bad --seconds value"); }
            else if (a == "--input" && i + 1 < args.Length) inputPath = args[++i];
            else if (a == "--realtime") realtime = true;
            else if (gamePath == null && a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) gamePath = a;
        }
        if (gamePath == null) return Usage("missing path to Assembly-CSharp.dll");
        if (!Path.IsPathRooted(gamePath) && !File.Exists(gamePath)) gamePath = Path.Combine(AppContext.BaseDirectory, gamePath); // started by the launcher from elsewhere
        gamePath = Path.GetFullPath(gamePath);
        if (!File.Exists(gamePath)) return Usage("not found: " + gamePath);
        List<InputEvent> script;
        try { script = inputPath == null ? new List<InputEvent>() : ReadScript(inputPath); }
        catch (Exception e) when (e is IOException || e is FormatException) { return Usage("input script: " + e.Message); }

        var dir = Path.GetDirectoryName(gamePath);
        AssemblyLoadContext.Default.Resolving += (ctx, name) => { var p = Path.Combine(dir, name.Name + ".dll"); return File.Exists(p) ? ctx.LoadFromAssemblyPath(p) : null; };
        try
        {
            var game = AssemblyLoadContext.Default.LoadFromAssemblyPath(gamePath);
            PlayerLoopHost.Boot(game, dir);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[Player] boot failed: " + e);
            return 1;
        }

        float step = PlayerLoopHost.FrameStep; long frames = (long)Math.Ceiling(seconds / step); int next = 0;
        var pendingUps = new List<int>(); var clock = Stopwatch.StartNew(); double gameTime = 0, paceWall = 0, paceGame = 0; bool pacing = false;
        for (long f = 0; f < frames; f++)
        {
            foreach (var b in pendingUps) UnityHostInput.PointerButton(b, false); pendingUps.Clear();
            while (next < script.Count && script[next].At <= gameTime + 1e-9)
            {
                var e = script[next++];
                switch (e.Kind)
                {
                    case "key": if (e.Down) UnityHostInput.KeyDown(e.Key); else UnityHostInput.KeyUp(e.Key); break;
                    case "move": UnityHostInput.PointerMove(e.X, e.Y); break;
                    case "click": UnityHostInput.PointerMove(e.X, e.Y); UnityHostInput.PointerButton(0, true); pendingUps.Add(0); break;
                    case "scroll": UnityHostInput.Scroll(e.Y); break;
                }
            }
            bool go = PlayerLoopHost.Step(); gameTime += step;
            if (!go) break;
            // pacing: off by default (frames run as fast as possible); real time with --realtime or while HTTP requests are in flight
            bool pace = realtime || PlayerLoopHost.WaitingOnNetwork;
            if (pace && !pacing) { paceWall = clock.Elapsed.TotalSeconds; paceGame = gameTime; }
            pacing = pace;
            if (pace) { var ahead = (gameTime - paceGame) - (clock.Elapsed.TotalSeconds - paceWall); if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead)); }
        }
        PlayerLoopHost.Shutdown();
        Console.Out.Flush();
        return Application.ExitCode;
    }

    static List<InputEvent> ReadScript(string path)
    {
        var l = new List<InputEvent>(); int n = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            n++; var line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
            var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => i < p.Length ? float.Parse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture) : throw new FormatException($"line {n}: missing value");
            var e = new InputEvent { At = F(0), Kind = p.Length > 1 ? p[1].ToLowerInvariant() : throw new FormatException($"line {n}: missing event") };
            switch (e.Kind)
            {
                case "key": if (p.Length < 4) throw new FormatException($"line {n}: expected '<seconds> key <KeyName> down|up'"); e.Key = p[2]; e.Down = p[3].Equals("down", StringComparison.OrdinalIgnoreCase); break;
                case "click": case "move": e.X = F(2); e.Y = F(3); break;
                case "scroll": e.Y = F(2); break;
                default: throw new FormatException($"line {n}: unknown event '{p[1]}'");
            }
            l.Add(e);
        }
        l.Sort((a, b) => a.At.CompareTo(b.At)); return l;
    }

    static int Usage(string why)
    {
        Console.Error.WriteLine("UnityPlayer: " + why);
        Console.Error.WriteLine("usage: UnityPlayer <path to Assembly-CSharp.dll> [--seconds N] [--input script.txt] [--realtime] [-- game args]");
        Console.Error.WriteLine("input script lines: '<seconds> key <KeyName> down|up', '<seconds> click <x> <y>', '<seconds> move <x> <y>', '<seconds> scroll <dy>'");
        return 2;
    }
}
