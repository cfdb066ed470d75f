using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RepoPvp.Tests;

public class ViewTests : Play
{
    // Draws of the camera's command buffers with the given colour: how many, and the farthest point from the camera.
    static (int Count, float Farthest) Draws(Camera camera, System.Func<Color, bool> colour)
    {
        var draws = camera.AttachedBuffers.SelectMany(b => b.Draws).Where(d => colour(d.Material.color)).ToList();
        var far = draws.SelectMany(d => d.Mesh.GetIndices(d.Submesh).Select(i => d.Matrix.MultiplyPoint3x4(d.Mesh.vertices[i])))
            .Select(p => Vector3.Distance(p, camera.transform.position)).DefaultIfEmpty(0f).Max();
        return (draws.Count, far);
    }

    static bool Black(Color c) => c.r < 0.15f && c.g < 0.15f && c.b < 0.15f;
    static bool White(Color c) => c.r > 0.85f && c.g > 0.85f && c.b > 0.85f;
    static bool Cyan(Color c) => c.r < 0.3f && c.g > 0.6f && c.b > 0.6f;

    [Fact]
    public void ThePilotSeesAndHearsAsTheBlindCreatureUntilTheMenuOrLeavingGivesTheGameBack()
    {
        Host(2, "lobby");
        // The other player runs the plug-in too, as the host program has it.
        PhotonStandIn.Player(2).CustomProperties["rpvp.version"] = ControlRules.Protocol;
        Key("F8");
        Scene("level");
        HostGame.PlacePlayer(2, new Vector3(3f, 0f, -3f));
        var gameCamera = PlayerController.instance.cameraTransform.GetComponent<Camera>();
        var health = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "Health");
        var hum = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.name == "Machine Hum");
        var id = EnemyFactory.Spawn("Hunter", new Vector3(0f, 0f, -3f), null);
        var body = Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Single().GetComponentInChildren<Renderer>(true);
        Engine.Frames(12);
        Assert.Equal(id, Session.MobId);
        InputState.MoveMouse(200f, -50f);
        Engine.Frame();

        // The creature's own camera at its eye, turned by the mouse; the game's camera and HUD canvas off.
        var view = Camera.main;
        Assert.NotSame(gameCamera, view);
        Assert.True(view.enabled);
        Assert.False(gameCamera.enabled);
        Assert.False(health.GetComponentInParent<Canvas>().enabled);
        Assert.True(body.forceRenderingOff);
        Assert.True(Vector3.Distance(new Vector3(0f, 1.5f, -3f), view.transform.position) < 0.01f);
        Assert.True(Vector3.Distance(new Vector3(6f, 24f, 0f), view.transform.eulerAngles) < 0.01f);
        Assert.Equal(80f, view.fieldOfView);
        var hud = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "Monster HUD text");
        Assert.True(hud.GetComponentInParent<Canvas>().enabled);
        Assert.Equal(new[] { "Hunter", "Mouse0  Shoot" }, hud.text.Split('\n'));

        // Blind: nothing drawn but the outline buffer, white edges only within 8 m; a noise by the survivor echoes 2 s.
        Assert.Equal(0, view.cullingMask);
        Assert.True(Draws(view, Black).Count > 0);
        var white = Draws(view, White);
        Assert.True(white.Count > 0 && white.Farthest <= 8.01f && white.Farthest > 7f, "white edges up to " + white.Farthest);
        Assert.Equal(0, Draws(view, Cyan).Count);
        HostGame.Noise(new Vector3(3f, 0.5f, -3f));
        Engine.Frame();
        Assert.True(Draws(view, Cyan).Count > 0);
        Engine.Wait(2f);
        Assert.Equal(0, Draws(view, Cyan).Count);

        // Deaf: a plain source is muted, the ambience loop's stays audible though the listener is silenced.
        Object.FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None).Single().rangeMultiplier = 0f;
        Engine.Frame();
        Assert.True(hum.mute);
        Assert.False(AmbienceLoop.instance.source.mute);
        Assert.True(AmbienceLoop.instance.source.ignoreListenerVolume);
        Assert.Equal(0f, AudioListener.volume);

        // The menu gives the game's camera back as a backdrop and shows only the menu; closing it takes it again.
        HostGame.Menu(true);
        Engine.Frame();
        Assert.True(gameCamera.enabled);
        Assert.False(view.enabled);
        Assert.False(hud.GetComponentInParent<Canvas>().enabled);
        Assert.True(health.GetComponentInParent<Canvas>().enabled);
        Assert.False(health.enabled);
        HostGame.Menu(false);
        Engine.Frame();
        Assert.True(view.enabled);
        Assert.False(gameCamera.enabled);

        // Leaving the room stops piloting: every camera, canvas, renderer and sound is as it was.
        PhotonStandIn.Offline();
        Engine.Frames(2);
        Assert.False(view);
        Assert.True(gameCamera.enabled);
        Assert.Equal(-1, gameCamera.cullingMask);
        Assert.Equal(CameraClearFlags.Skybox, gameCamera.clearFlags);
        Assert.True(health.enabled && health.GetComponentInParent<Canvas>().enabled);
        Assert.False(body.forceRenderingOff);
        Assert.False(hum.mute);
        Assert.False(AmbienceLoop.instance.source.ignoreListenerVolume);
        Assert.Equal(1f, AudioListener.volume);
    }
}
