using System;
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// Logs frames longer than a quarter of a second with the game state they
    /// happened in and how many garbage collections ran since the last frame,
    /// so a hitch can be traced without reading it frame by frame. Stops after
    /// a fixed number of lines.
    /// </summary>
    class HitchWatch : MonoBehaviour
    {
        int gcCount;
        int logged;
        const int MaxLines = 120;

        void Update()
        {
            if (!Plugin.HitchLog.Value || logged >= MaxLines) return;
            // Unscaled, so pauses or changed time scale do not hide or fake a hitch.
            float dt = Time.unscaledDeltaTime;
            int gc = System.GC.CollectionCount(0);
            if (dt > 0.25f)
            {
                // The count never resets; after 120 lines nothing more is logged this session.
                logged++;
                GameManager gm = StaticInstance<GameManager>.Instance;
                string state = gm != null ? gm.gameState.ToString() : "no GameManager";
                Plugin.Log.LogInfo(string.Format(
                    "Hitch {0:0} ms at {1:0.0} s; state {2}; GC ran {3}x; ",
                    dt * 1000f, Time.realtimeSinceStartup, state, gc - gcCount)
                    + string.Format("managed {0} MB; fps target {1}",
                                    System.GC.GetTotalMemory(false) / 1048576L,
                                    Application.targetFrameRate));
            }
            // Updated every frame, so the GC figure covers only the slow frame; before the first
            // update it counts from start-up.
            gcCount = gc;
        }
    }

    /// <summary>
    /// Times one step of the mod's start-up and logs how long it took, so the
    /// cost of each step can be read out separately.
    /// </summary>
    static class StartupTimer
    {
        public static void Time(string what, Action work)
        {
            System.Diagnostics.Stopwatch w = System.Diagnostics.Stopwatch.StartNew();
            // The time is logged even when the step throws; the exception still propagates.
            try { work(); }
            finally { Plugin.Log.LogInfo(string.Format("Startup: {0} took {1} ms", what, w.ElapsedMilliseconds)); }
        }
    }
}
