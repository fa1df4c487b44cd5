/*
 * Builds the monster's Sound objects from embedded WAV clips and plays them at a world position
 * with an optional pitch factor. Make loads each clip through Wav.Load, and Play leaves a Sound
 * unchanged after each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bibliothecaire;

/// <summary>
/// The monster's sounds, built once from WAV resources embedded in the assembly and
/// played at world positions.
/// </summary>
internal static class Sounds
{
    /// <summary>
    /// These stay null until assigned, and Play ignores a null or empty sound.
    /// </summary>
    public static Sound Chut, ChutAngry, Squeak, Tape, Tsk;
    public static Sound Footstep, Slam, PickUp, Hurt, Stun, StunOutro, Death, DeathSpark, Notice, Swing;

    public static void Play(Sound s, Vector3 pos, float volume = 1f, float pitch = 1f)
    {
        if (s == null || s.Sounds == null || s.Sounds.Length == 0) return;
        // The pitch factor is applied to the shared Sound only for this call. The finally block
        // restores it even if Play throws. With a base pitch of 1 and a factor of 0.8, the sound
        // plays at 0.8 and then returns to 1.
        var old = s.Pitch;
        try { s.Pitch = old * pitch; s.Play(pos, volume); }
        catch (Exception ex) { Plugin.Log.LogDebug("Sound play failed: " + ex.Message); }
        finally { s.Pitch = old; }
    }

    internal static Sound Make(string name, AudioManager.AudioType type,
                               float volume, float spatial, float pitchRandom, params string[] wavs)
    {
        var clips = new List<AudioClip>();
        foreach (var w in wavs)
        {
            // A clip that fails to load is skipped with a warning, so the Sound may hold no clips
            // at all. Play then does nothing.
            try { clips.Add(Wav.Load("Bibliothecaire." + w, name + " " + w)); }
            catch (Exception ex) { Plugin.Log.LogWarning("Sound " + w + ": " + ex.Message); }
        }
        return new Sound
        {
            Sounds = clips.ToArray(),
            Type = type,
            Volume = volume,
            VolumeRandom = 0.05f,
            Pitch = 1f,
            PitchRandom = pitchRandom,
            SpatialBlend = spatial,
            Doppler = 0f,
            ReverbMix = 1f,
            FalloffMultiplier = 1f,
            OffscreenVolume = 1f,
            OffscreenFalloff = 1f,
            LowPassIgnoreColliders = new List<Collider>(),
        };
    }
}
