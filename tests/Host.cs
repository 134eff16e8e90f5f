using System;
using System.IO;
using BepInEx.Configuration;
using BWScratch;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BWScratch.Tests;

/// <summary>The plug-in, loaded once as BepInEx loads it (its patches are process-wide), and the stand-in game's world.</summary>
internal static class Host
{
    public static readonly StringWriter Log = new();
    public static readonly string LoadLog;

    static Host()
    {
        // Output is captured before Load so the load messages end up in LoadLog; the static
        // constructor runs once per process, so the patches are applied only once.
        Console.SetOut(Log);
        new ScratchPlugin().Load();
        LoadLog = Log.ToString();
    }

    /// <summary>
    /// A new world after one frame: "you" (netId 7) looking away from the other player (netId 12), who stands
    /// close in front with their back turned. The local one starts asleep.
    /// </summary>
    public static (PlayerCharacter you, PlayerCharacter other) World(bool youLocal = true)
    {
        Game.Players.Clear();
        // With the list cleared, ten frames let the plug-in drop the state it kept for earlier
        // tests' players.
        Play(10, false); // players of earlier tests drop out of relevance
        var you = Game.Spawn("you", 7, youLocal, Vector3.zero, Vector3.forward);
        var other = Game.Spawn("other", 12, !youLocal, new Vector3(0f, 0f, .7f), Vector3.forward);
        you.cameraTransform.forward = new Vector3(-1f, 0f, 0f);
        Play(1, false);
        // Each test then reads only the log lines its own frames wrote.
        Log.GetStringBuilder().Clear();
        return (you, other);
    }

    public static void Play(int frames, bool key)
    {
        Input.SetKey(KeyCode.Quote, key);
        for (int i = 0; i < frames; i++) Game.Frame();
    }

    public static PlayerState State(PlayerCharacter pc) => ScratchBehaviour.StateFor(pc, pc.playerNetworking);

    /// <summary>Runs the action with a setting changed, then puts it back.</summary>
    public static void With<T>(ConfigEntry<T> entry, T value, Action action)
    {
        // The finally block restores the setting even when an assertion throws. This matters
        // because the settings are shared by every test, which is also why parallel runs are off.
        T was = entry.Value;
        entry.Value = value;
        try { action(); }
        finally { entry.Value = was; }
    }
}
