/*
 * Chooses where an enemy appears: its parent's first spawn point if that point is still unused,
 * else a random level point 18 to 35 m from the players. Pick sets the parent's flag when it takes
 * the first spawn point, so each parent gets that point once.
 */
using UnityEngine;

namespace Bibliothecaire;

/// <summary>First spawn point, else a valid level point between 18 and 35 m of the players.</summary>
internal static class SpawnPoint
{
    internal const float MinDistance = 18f;
    internal const float MaxDistance = 35f;

    internal static bool Pick(Enemy e, out Vector3 pos, out string how)
    {
        pos = Vector3.zero; how = null;
        var parent = e ? e.EnemyParent : null;

        if (parent && !parent.firstSpawnPointUsed && parent.firstSpawnPoint)
        {
            // The flag is set before returning, so later calls for this parent fall through to
            // level points.
            parent.firstSpawnPointUsed = true;
            pos = parent.firstSpawnPoint.transform.position + Vector3.up * 0.1f;
            how = "first spawn point"; return true;
        }

        bool extracted = RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted;
        var pts = SemiFunc.LevelPointsGetPlayerDistance(e ? e.transform.position : Vector3.zero,
                                                        MinDistance, MaxDistance, extracted);
        if (pts == null || pts.Count == 0) return false;   // no valid point

        // The integer overload excludes the upper bound, so any index from 0 to Count-1 can be
        // chosen.
        var lp = pts[Random.Range(0, pts.Count)];
        if (!lp) return false;
        pos = lp.transform.position + Vector3.up * 0.1f;
        how = $"level point {MinDistance}-{MaxDistance} m";
        return true;
    }

    internal static float ClosestPlayer(Vector3 p)
    {
        // With no enabled players, 999 is returned unchanged.
        float best = 999f;
        var players = SemiFunc.PlayerGetList();
        if (players != null)
            foreach (var pl in players)
                if (pl && !pl.isDisabled) best = Mathf.Min(best, Vector3.Distance(pl.transform.position, p));
        return best;
    }

    internal static void Retry(Enemy e)
    {
        var parent = e ? e.EnemyParent : null;
        if (!parent) return;
        parent.Despawn();
        parent.DespawnedTimerSet(Random.Range(2f, 3f), true);
    }
}
