using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bibliothecaire.Tests;

/// <summary>Runs example commands in a fresh world and keeps what they print.</summary>
public sealed class Script
{
    public readonly Runner Runner;
    readonly StringWriter log = new();

    /// <summary>Her debug spawn 4 m ahead of Host, facing him, in a level with the given settings.</summary>
    public static Script WithHer(params string[] setup) =>
        new Script(setup).Do("config Debug EnableDebugKeys true", "config Spawn PoolWeight 0", "start", "level", "wait 0.1", "key F12", "wait 2");

    public Script(params string[] lines)
    {
        Console.SetOut(log);                                                   // what the world prints from now on
        Runner = new Runner();
        Do(lines);
    }

    public Script Do(params string[] lines)
    {
        foreach (var l in lines) Runner.Do(l);
        return this;
    }

    public string Log => log.ToString();
    public static BiblioAI Her => UnityEngine.Object.FindObjectsOfType<BiblioAI>().FirstOrDefault();
    public static PlayerAvatar Player(string name) => Game.Players.First(p => p.playerName == name);

    /// <summary>The position that follows the text in the log's last line holding it.</summary>
    public Vector3 At(string text)
    {
        var m = Regex.Matches(Log, Regex.Escape(text) + @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)").Last();
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return new Vector3(F(1), F(2), F(3));
    }
    public int Count(string text) => Log.Split(text).Length - 1;
}
