/*
 * Mutes a player's voice for a given time and tapes their mouth. For the local player, it shows a
 * focus text instead of the tape. Each tape is tracked by the player's network view ID, so gagging
 * the same player again replaces the earlier tape.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bibliothecaire;

/// <summary>
/// SHHH in FORCE, every player! The PlayerVoiceChat is muted through the game's own
/// support (OverrideMute) for a library's silence, and a little tape stuck on the
/// mouth tells whoever looks that they are muzzled.
/// </summary>
internal static class Gag
{
    public static void Apply(PlayerAvatar p, float duration)
    {
        if (!p) return;

        var vc = p.voiceChat;
        // If the avatar has no voice chat reference, every PlayerVoiceChat in the scene is
        // searched for the one whose playerAvatar is this player. If none is found, only the mute
        // is skipped.
        if (!vc)
            foreach (var candidate in Object.FindObjectsOfType<PlayerVoiceChat>())
                if (candidate.playerAvatar == p) { vc = candidate; break; }
        if (vc)
            vc.OverrideMute(duration);

        var id = p.photonView.ViewID;
        // A tape destroyed on its timer still sits in the dictionary, but Unity's null check on
        // `old` skips it.
        if (tapes.TryGetValue(id, out var old) && old)
            Object.Destroy(old);

        if (p.isLocal)
        {
            // The local player sees no tape, only this text. The duration is rounded for display,
            // so 7.6 s reads as 8.
            SemiFunc.UIFocusText(Lang.M("gag", Mathf.RoundToInt(duration)),
                new Color(1f, 0.85f, 0.4f), new Color(1f, 0.3f, 0.2f), 4f);
            return;
        }

        // The jaw's top attach point is preferred, with the head look-at transform as the
        // fallback.
        var head = p.playerAvatarVisuals
            ? (p.playerAvatarVisuals.attachPointJawTop
                ? p.playerAvatarVisuals.attachPointJawTop
                : p.playerAvatarVisuals.headLookAtTransform)
            : null;
        if (!head || PrefabBuilder.TapeMesh == null) return;

        var tape = new GameObject("Bibliothecaire Tape");
        tape.transform.SetParent(head, false);
        tape.transform.localPosition = new Vector3(0f, -0.02f, 0.12f);
        tape.transform.localRotation = Quaternion.identity;
        tape.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.TapeMesh;
        var r = tape.AddComponent<MeshRenderer>();
        r.sharedMaterial = PrefabBuilder.Materials[0];
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tapes[id] = tape;
        // The tape removes itself once the duration ends.
        Object.Destroy(tape, duration);
    }

    static readonly Dictionary<int, GameObject> tapes = new Dictionary<int, GameObject>();
}
