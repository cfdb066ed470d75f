/*
 * Points the audio listener at a given camera and, while deafness is on, silences everything
 * except ambience, remembering each source's original settings. Tick is called repeatedly to apply
 * this. Classify lets other code mark sources as ambient on the single current instance, and
 * Restore or Dispose undo every change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoPvp;

internal sealed class MonsterAudio : System.IDisposable
{
    /// <summary>
    /// The most recently constructed instance; Classify writes into it, and Dispose clears it only
    /// while it is still this one.
    /// </summary>
    private static MonsterAudio current;
    private AudioListenerFollow listener;
    private Transform previousPosition;
    private Transform previousRotation;
    private readonly Dictionary<AudioSource, bool> mutes = new(); private bool deaf;
    private readonly Dictionary<AudioSource, bool> listenerOverrides = new();
    private readonly HashSet<AudioSource> ambience = new();
    private bool volumeCaptured;
    private float listenerVolume;
    private readonly List<AudioSource> expired = new();
    internal MonsterAudio() { current = this; }

    internal static void Classify(AudioSource source, bool ambient) {
        if (current == null) { return; }
        // Marking a source ambient gives back the mute value recorded before it was silenced.
        if (ambient) { current.ambience.Add(source); if (current.mutes.TryGetValue(source, out var muted)) { source.mute = muted; current.mutes.Remove(source); } }
        else { current.ambience.Remove(source); }
        if (current.deaf) { current.Filter(source); }
    }

    private bool IsAmbience(AudioSource source) => ambience.Contains(source) ||
        source.GetComponentInParent<AmbienceLoop>() || source.GetComponentInParent<AmbienceLoopOverride>() ||
        (AmbienceLoop.instance && AmbienceLoop.instance.source == source);

    /// <summary>
    /// Originals are recorded only the first time a source is seen, so refiltering never overwrites
    /// them with already-changed values.
    /// </summary>
    private void Filter(AudioSource source) {
        if (!source) { return; }
        if (!listenerOverrides.ContainsKey(source)) { listenerOverrides[source] = source.ignoreListenerVolume; }
        var ambient = IsAmbience(source);
        // While deaf the listener volume is zero, so only ambient sources, which ignore that
        // volume, stay audible; the rest are muted too.
        source.ignoreListenerVolume = ambient;
        if (ambient) { return; }
        if (!mutes.ContainsKey(source)) { mutes[source] = source.mute; }
        source.mute = true;
    }

    internal void Tick(Transform camera, bool isDeaf) {
        // When the listener object changes, the old one gets its targets back before the new one's
        // targets are saved.
        if (listener != AudioListenerFollow.instance) {
            RestoreListener();
            listener = AudioListenerFollow.instance;
            if (listener) { previousPosition = listener.TargetPositionTransform; previousRotation = listener.TargetRotationTransform; }
        }
        if (listener) {
            listener.TargetPositionTransform = camera; listener.TargetRotationTransform = camera;
            listener.transform.SetPositionAndRotation(camera.position, camera.rotation);
        }
        // Leaving deafness restores mutes and volume. While deaf, every source is refiltered on
        // each call so that new ones are caught.
        if (deaf && !isDeaf) { RestoreMutes(); }
        deaf = isDeaf;
        if (deaf) {
            if (!volumeCaptured) { listenerVolume = AudioListener.volume; volumeCaptured = true; }
            AudioListener.volume = 0f;
            foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)) { Filter(source); }
        }
        // Destroyed sources are collected first and removed afterward, since a dictionary cannot
        // be changed while it is being enumerated.
        expired.Clear();
        foreach (var entry in mutes) { if (!entry.Key) { expired.Add(entry.Key); } }
        foreach (var source in expired) { mutes.Remove(source); }
        expired.Clear();
        foreach (var entry in listenerOverrides) { if (!entry.Key) { expired.Add(entry.Key); } }
        foreach (var source in expired) { listenerOverrides.Remove(source); }
        ambience.RemoveWhere(source => !source);
    }

    private void RestoreMutes() {
        foreach (var entry in mutes) { if (entry.Key) { entry.Key.mute = entry.Value; } }
        mutes.Clear();
        foreach (var entry in listenerOverrides) { if (entry.Key) { entry.Key.ignoreListenerVolume = entry.Value; } }
        listenerOverrides.Clear();
        if (volumeCaptured) { AudioListener.volume = listenerVolume; }
        volumeCaptured = false;
    }

    private void RestoreListener() {
        if (listener) {
            listener.TargetPositionTransform = previousPosition;
            listener.TargetRotationTransform = previousRotation;
        }
        listener = null;
    }

    internal void Restore() {
        RestoreMutes(); RestoreListener(); deaf = false;
        ambience.RemoveWhere(source => !source);
    }
    public void Dispose() { Restore(); ambience.Clear(); if (current == this) { current = null; } }
}
