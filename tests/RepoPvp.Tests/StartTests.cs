/*
 * Checks start-up in two stages. Loading the plug-in binds the six control keys and applies the
 * Harmony patches, with the runtime waiting. The first scene load then creates the Session runtime
 * object, and both stages must finish without engine errors.
 */
using Xunit;

namespace RepoPvp.Tests;

public class StartTests : Play
{
    [Fact]
    public void LoaderStartBindsTheControlsAndPatchesThenTheFirstSceneStartsTheRuntime()
    {
        Assert.Equal(UnityEngine.KeyCode.F8, Plugin.RoleKey.Value.MainKey);
        Assert.Equal(UnityEngine.KeyCode.E, Plugin.NextKey.Value.MainKey);
        Assert.Equal(UnityEngine.KeyCode.Q, Plugin.PreviousKey.Value.MainKey);
        Assert.Equal(UnityEngine.KeyCode.R, Plugin.SpecialKey.Value.MainKey);
        Assert.Equal(UnityEngine.KeyCode.Mouse0, Plugin.PrimaryKey.Value.MainKey);
        Assert.Equal(UnityEngine.KeyCode.Mouse1, Plugin.SecondaryKey.Value.MainKey);
        Assert.True(Printed("initialized; waiting for scene runtime."));
        Assert.Empty(UnityEngine.Engine.Errors);
        Assert.NotEmpty(HarmonyLib.Harmony.GetAllPatchedMethods());

        Scene("menu");

        Assert.True(Session);
        Assert.EndsWith(" Runtime", Session.gameObject.name);
        Assert.True(Printed("runtime running."));
        Assert.Empty(UnityEngine.Engine.Errors);
    }
}
