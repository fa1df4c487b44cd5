using UnityEngine;
using Object = UnityEngine.Object;

namespace Bibliothecaire;

/// <summary>
/// Line of sight from the enemy to a player, tested against three points of the player
/// (eye, chest, feet).
///
/// Blockers are level geometry and heavy grabbable objects. Skipped: enemies, players,
/// loose non-kinematic bodies, tumbling players, light objects, objects someone is holding,
/// and whatever the caller chooses to ignore.
/// </summary>
static class Reach
{
    // Grabbable objects lighter than this don't block sight.
    internal const float HeavyMass = 4f;

    internal const float UnreachableNear = 3f;
    internal const float UnreachableTime = 3f;

    static int mask;
    /// <summary>
    /// The mask is cached on first use; 0 means it is not computed yet.
    /// </summary>
    static int Mask => mask != 0 ? mask : mask = LayerMask.GetMask(
        "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

    /// <summary>Where the live game says the player's eye is.</summary>
    internal static Vector3 Eye(PlayerAvatar p)
    {
        if (p.tumble && p.tumble.isTumbling)
            return p.tumble.transform.position + Vector3.up * 0.2f;

        // The fallback order is tumble body, local camera, synced remote camera, then a height
        // above the avatar. A zero clientCameraPosition is treated as not synced.
        if (p.isLocal)
        {
            // The rendering camera is where the local player actually looks from.
            var cam = Camera.main;
            if (cam) return cam.transform.position;
            if (p.localCamera) return p.localCamera.transform.position;
        }
        else if (p.clientCameraPosition != Vector3.zero)
            return p.clientCameraPosition;     // synced camera position of a remote player

        return p.transform.position + Vector3.up * (p.isCrouching ? 0.9f : 1.5f);
    }

    /// <summary>Eye, chest and feet: the points a ray may reach to have a clear view.</summary>
    internal static Vector3[] Points(PlayerAvatar p)
    {
        var foot = p.tumble && p.tumble.isTumbling
            ? p.tumble.transform.position - Vector3.up * 0.2f
            : p.transform.position;
        var eye = Eye(p);
        // An eye too low or too far from the body falls back to a standing height.
        if (eye.y < foot.y + 0.3f || (eye - foot).magnitude > 3f)
            eye = foot + Vector3.up * 1.5f;
        // This writes into one shared array, so callers must finish with it before the next call.
        pts[0] = eye;
        // With feet at 0 and the eye at 1.5, the chest is at 0.825.
        pts[1] = Vector3.Lerp(foot, eye, 0.55f);  // chest
        pts[2] = foot + Vector3.up * 0.25f;       // feet
        return pts;
    }

    static readonly RaycastHit[] hits = new RaycastHit[32];
    static readonly Vector3[] pts = new Vector3[3];

    /// <summary>
    /// Returns true when something blocks the segment from a to b. Only the first 32 hits are
    /// examined; their order doesn't matter, since any blocker returns at once.
    /// </summary>
    internal static bool Solid(Vector3 a, Vector3 b, System.Func<PhysGrabObject, bool> ignore = null)
    {
        var d = b - a;
        var len = d.magnitude;
        // Points under 2 cm apart count as visible.
        if (len < 0.02f) return false;     // no direction to cast along

        int n;
        {
            // Back faces count as hits for this query only.
            var savedHitBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            { n = Physics.RaycastNonAlloc(a, d / len, hits, len, Mask, QueryTriggerInteraction.Ignore); }
            finally { Physics.queriesHitBackfaces = savedHitBackfaces; }
        }
        for (int i = 0; i < n; i++)
        {
            var c = hits[i].collider;
            if (!c || c.GetComponentInParent<EnemyRigidbody>() || c.GetComponentInParent<PlayerAvatar>())
                continue;
            var grab = c.GetComponentInParent<PhysGrabObject>();
            if (grab && (grab.GetComponent<PlayerTumble>() ||
                         !grab.rb || grab.rb.mass < HeavyMass || grab.playerGrabbing.Count > 0
                         || ignore != null && ignore(grab)))
                continue;                       // tumblers / light objects / held objects / ignored
            if (!grab && c.attachedRigidbody && !c.attachedRigidbody.isKinematic)
                continue;                       // loose bodies
            return true;
        }
        return false;
    }

    /// <summary>The enemy's eye sees any of the three points.</summary>
    internal static bool Sees(Vector3 from, PlayerAvatar p, System.Func<PhysGrabObject, bool> ignore = null)
    {
        var points = Points(p);
        for (int i = 0; i < points.Length; i++)
            if (!Solid(from, points[i], ignore)) return true;
        return false;
    }

    /// <summary>Any of the three points is within range and in clear sight.</summary>
    internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range,
        System.Func<PhysGrabObject, bool> ignore = null)
    {
        var points = Points(p);
        for (int i = 0; i < points.Length; i++)
            if ((points[i] - from).magnitude <= range && !Solid(from, points[i], ignore)) return true;
        return false;
    }
}
