using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bibliothecaire.Tests;

/// <summary>Runs example commands in a fresh world and keeps what they print.</summary>
public sealed class Script
{
    public readonly Runner Runner;
    readonly StringWriter log = new();

    public Script(params string[] lines)
    {
        var old = Console.Out;
        Console.SetOut(log);
        try { Runner = new Runner(); } finally { Console.SetOut(old); }
        Do(lines);
    }

    public Script Do(params string[] lines)
    {
        var old = Console.Out;
        Console.SetOut(log);
        try { foreach (var l in lines) Runner.Do(l); } finally { Console.SetOut(old); }
        return this;
    }

    public string Log => log.ToString();
    public int Count(string text) => Log.Split(text).Length - 1;
}
