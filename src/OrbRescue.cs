using UnityEngine;
using UnityEngine.AI;

namespace Bibliothecaire;

/// <summary>
/// Keeps a killed monster's orb within reach: while the body hangs over a pit, the
/// orb's spawn point (CustomValuableSpawnTransform) is moved to a spot on the nearest
/// ledge. The rescue spot is decided once, on the first check that finds the body
/// over a pit. Host only; a spawn point set by something else is left alone.
/// </summary>
internal class OrbRescue : MonoBehaviour
{
    /// <summary>
    /// The pit check runs ten times a second, while the spot follows the body every frame.
    /// </summary>
    const float CheckEvery = 0.1f;

    // height of the rescue spot above the ledge floor, in m
    const float SpotHeight = 0.6f;

    Enemy enemy;
    Transform spot;
    Vector3 safeFloor, rescue;
    bool haveSafe;     // a floor has been seen under the body
    bool overVoid;     // the body is over a pit
    /// <summary>
    /// Makes sure the foreign-spot notice is logged only once.
    /// </summary>
    bool warned;
    float timer;

    internal static void Attach(Enemy e)
    {
        // At most one rescuer per enemy.
        if (!e || e.GetComponent<OrbRescue>()) return;
        e.gameObject.AddComponent<OrbRescue>().enemy = e;
    }

    Transform Body
    {
        get
        {
            // Prefers the enemy's centre, then its rigidbody, then its root.
            if (enemy.CenterTransform) return enemy.CenterTransform;
            if (enemy.HasRigidbody && enemy.Rigidbody) return enemy.Rigidbody.transform;
            return enemy.transform;
        }
    }

    void OnEnable()
    {
        // A re-enabled enemy must see a floor again before any pit can be detected.
        haveSafe = false;
        overVoid = false;
        // first check on the first LateUpdate
        timer = 0f;
    }

    void OnDisable()
    {
        // Logs the rescue only on the host and only if the enemy died over a pit.
        if (overVoid && enemy && enemy.HasHealth && enemy.Health && enemy.Health.dead
            && SemiFunc.IsMasterClientOrSingleplayer())
            Plugin.Log.LogInfo("[Bibliothecaire] Killed over a pit: its orb appears on the edge, at "
                               + rescue.ToString("F1"));
    }

    void OnDestroy()
    {
        // only undone if still ours: never free another mod's setting
        if (enemy && spot && enemy.CustomValuableSpawnTransform == spot)
            enemy.CustomValuableSpawnTransform = null;
        // The spot object belongs to this component and goes with it.
        if (spot) Destroy(spot.gameObject);
    }

    void LateUpdate()
    {
        if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Once dead, the spot stays where the last frame left it.
        if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;
        if (!spot) spot = new GameObject("Bibliothecaire orb spot").transform;

        // a spawn point set by something else is left alone
        if (enemy.CustomValuableSpawnTransform != spot)
        {
            if (enemy.CustomValuableSpawnTransform && !warned)
            {
                warned = true;
                Plugin.Log.LogInfo("[Bibliothecaire] Orb spot already set by something else: left alone.");
            }
            // Our spot is assigned only while no other is set.
            if (enemy.CustomValuableSpawnTransform) return;
            enemy.CustomValuableSpawnTransform = spot;
        }

        var body = Body.position;
        if ((timer -= Time.deltaTime) <= 0f)
        {
            timer = CheckEvery;
            bool wasOver = overVoid;
            if (OverFloor(body, out var floor))
            {
                safeFloor = floor;
                haveSafe = true;
                overVoid = false;
            }
            else overVoid = haveSafe && body.y < safeFloor.y + 1.5f;
            // The rescue point is fixed on entering the pit, so it does not drift while the body
            // falls.
            if (overVoid && !wasOver)
                rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
        }
        // Away from a pit, the orb appears where the body is.
        spot.position = overVoid ? rescue : body;
    }

    /// <summary>Push the spot off the floor's edge, clear of the nearest navmesh boundary</summary>
    static Vector3 AwayFromEdge(Vector3 f)
    {
        // An edge more than 1.2 m away leaves the floor point itself as the spot.
        if (!NavMesh.FindClosestEdge(f, out var edge, NavMesh.AllAreas)
            || edge.distance > 1.2f) return f; // no ledge within reach: keep the spot

        var dir = edge.normal;
        dir.y = 0f;
        // An almost vertical edge normal gives no horizontal direction to push along.
        if (dir.sqrMagnitude < 0.01f) return f;
        dir.Normalize();

        // both directions: the first navmesh point at the floor's height that is clear
        // of the edge wins
        foreach (float sign in new[] { 1f, -1f })
        {
            // Probes 1.2 m from the edge; the navmesh hit must be within 0.5 m of it, within 0.6 m
            // of the floor's height and more than 0.9 m from the edge.
            var probe = edge.position + dir * (FrontOffset * sign);
            if (NavMesh.SamplePosition(probe, out var hit, 0.5f, NavMesh.AllAreas)
                && Mathf.Abs(hit.position.y - f.y) < SpotHeight
                && (hit.position - edge.position).magnitude > 0.9f) // actually pushed clear
                return hit.position;
        }
        return f; // nothing suitable in reach: keep the spot
    }

    /// <summary>How far beyond the edge the spot is pushed, in m</summary>
    const float FrontOffset = 1.2f;

    static bool OverFloor(Vector3 p, out Vector3 floor)
    {
        floor = p;
        // floor under the body: a navmesh point close below it
        if (!NavMesh.SamplePosition(p, out var hit, 2.5f, NavMesh.AllAreas)) return false;
        var d = hit.position - p;
        // The navmesh point must lie within 0.75 m sideways, and from 0.5 m above to 2.5 m below
        // the body.
        if (new Vector2(d.x, d.z).magnitude > 0.75f || d.y > 0.5f || d.y < -2.5f) return false;

        floor = hit.position;
        return true;
    }
}
