using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoPvp.Tests;

/// <summary>
/// Starts the plug-in in the engine stand-in as the loader does and plays the host game's part. Each
/// test starts from a reset engine and resets it again when done, which also removes the patches.
/// </summary>
public abstract class Play : IDisposable
{
    protected readonly Plugin Plugin;

    protected Play()
    {
        Engine.Reset();
        var holder = new GameObject("Plugin holder");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        Plugin = holder.AddComponent<Plugin>();
    }

    public void Dispose() => Engine.Reset();

    protected Session Session => Plugin.Session;

    protected static void Scene(string name)
    {
        Engine.LoadScene(name, () => HostGame.BuildScene(name));
        Engine.Frame();
    }

    /// <summary>Hosts a room of the given size, then loads the scene.</summary>
    protected static void Host(int players, string scene)
    {
        PhotonStandIn.Host(players);
        Scene(scene);
    }

    protected static void Key(string control, int frames = 1)
    {
        InputState.Hold(control, frames);
        Engine.Frames(frames);
        Engine.Frame();
    }

    protected static bool Printed(string text) => Engine.Printed.Any(line => line.Contains(text));

    internal static Monster Creature(Session session, int id) => session.Monsters.Find(m => m.Id == id);
}
