using System;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using G = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>;
using LL = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.AsyncAssetLoading>;

namespace SulfurBizarre
{
    //Spawns enemies in place for trying the stands out. The enemies are the game's own;
    //they are found in the unit database at the time they are wanted.
    internal static class TestSpawner
    {
        static int pick;

        //Spawns the next matching unit in front of the camera.
        public static async void SpawnAhead(MonoBehaviour host)
        {
            try
            {
                var cam = G.Instance?.currentCamera;
                if (cam == null) return;
                var all = LL.Instance.unitDatabase.GetRawList();
                // An empty name switches the search to the two default factions.
                string want = Plugin.TestEnemy.Value.ToLowerInvariant();
                UnitSO so = null;
                for (int k = 0; k < all.Count && so == null; k++)
                {
                    // The search starts at pick and wraps around, so repeated calls cycle through
                    // the matches. An empty list skips the loop, so there is no modulo by zero.
                    var s = all[(pick + k) % all.Count];
                    if (s == null || s.factionId == FactionIds.NONE) continue;
                    //With no name given, units of two default factions are taken.
                    bool ok = want.Length > 0 ? s.name.ToLowerInvariant().Contains(want)
                              : s.factionId == FactionIds.GRAY_SOLDIER || s.factionId == FactionIds.GRUNTER;
                    // pick moves one past the match. With 10 units, pick 3 and a match at k = 2
                    // (index 5), the next search starts at 6.
                    if (ok) { so = s; pick = (pick + k + 1) % all.Count; }
                }
                if (so == null)
                {
                    Plugin.Log.LogWarning("Test spawn: no unit matching " + want);
                    return;
                }
                // Forward is flattened so the unit is placed level with the camera. Looking
                // straight down leaves a zero vector, and the unit then lands at the camera's own
                // position.
                var fwd = cam.transform.forward; fwd.y = 0f;
                Vector3 at = cam.transform.position + fwd.normalized * Plugin.TestSpawnDistance.Value;
                var unit = await so.SpawnUnitAsync(host, at, default);
                if (unit == null) return;
                unit.CalculateCurrentRoom();
                if (unit is Npc npc) npc.ActivateBehaviour();
                Plugin.Log.LogInfo("Test spawn: " + so.name);
            }
            catch (Exception e) { Plugin.Log.LogError("Test spawn: " + e); }
        }
    }
}
