/*
 * Starting a stop sets Active and shows a grey overlay. From then on, Tick records each newly
 * found Npc's behaviour tree state and animator speed every half second, and holds every recorded
 * Npc still on each call. Resume restores the recorded values, sets unit speed back to 1, clears
 * the table and removes the overlay.
 */
using System.Collections.Generic;
using NodeCanvas.BehaviourTrees;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurBizarre
{
    //Holds every enemy in place until toggled off; those that turn up meanwhile are
    //caught too. No limit - pressing again resumes.
    internal static class TimeStop
    {
        public static bool Active;
        /// <summary>
        /// Keyed by Npc, the value holds the state found before freezing: whether its behaviour
        /// tree was enabled, and its animator speed.
        /// </summary>
        static readonly Dictionary<Npc, (bool tree, float anim)> frozen = new Dictionary<Npc, (bool, float)>();
        static float scan;
        static GameObject tint;

        public static void Toggle() { if (Active) Resume(); else Begin(); }

        static void Begin()
        {
            Active = true;
            scan = 0f;                 //find who is already there at once
            ShowTint(true);

            Fx.Sound("time_stop", 0.8f);
            Plugin.Log.LogInfo("Time stop");
        }

        public static void Resume()
        {
            if (!Active) return;
            Active = false;
            foreach (var kv in frozen)       //put back anyone still here
            {
                var n = kv.Key;
                // Units destroyed while frozen compare equal to null under Unity's overload and
                // are skipped; their entries go at Clear.
                if (n == null) continue;
                try
                {
                    var t = n.GetComponent<BehaviourTreeOwner>();
                    if (t != null) t.enabled = kv.Value.tree;
                    if (n.animator != null) n.animator.speed = kv.Value.anim;
                    // Unit speed is reset to 1, not to a stored value, because only tree state and
                    // animator speed are recorded.
                    n.SetUnitSpeed(1f);
                }
                catch { }
            }
            frozen.Clear();
            ShowTint(false);
            Plugin.Log.LogInfo("Time resumes");
            Fx.Sound("time_resume", 0.7f);
        }

        public static void Tick()
        {
            if (!Active) return;
            if (tint != null) tint.SetActive(Fx.Visible);
            scan -= Time.deltaTime;
            if (scan <= 0f)
            {
                // The scene is searched only every half second, so an Npc that spawns between
                // searches goes unheld for up to 0.5 seconds.
                scan = 0.5f;
                foreach (var n in Object.FindObjectsOfType<Npc>())
                {
                    // ContainsKey keeps the first record, so a frozen unit is never re-recorded
                    // with its tree disabled and animator speed 0.
                    if (n == null || frozen.ContainsKey(n)) continue;
                    var t = n.GetComponent<BehaviourTreeOwner>();
                    frozen[n] = (t != null && t.enabled, n.animator != null ? n.animator.speed : 1f);
                }
            }
            foreach (var kv in frozen)
            {
                var n = kv.Key;
                if (n == null) continue;
                try
                {
                    //Behaviour, animation, movement speed and any moving body are all held.
                    var t = n.GetComponent<BehaviourTreeOwner>();
                    if (t != null && t.enabled) t.enabled = false;
                    // Reapplied on every call, so anything that changes these values in between is
                    // overridden again.
                    if (n.animator != null) n.animator.speed = 0f;
                    n.SetUnitSpeed(0f);
                    if (n.Rigidbody != null && !n.Rigidbody.isKinematic)
                        n.Rigidbody.linearVelocity = Vector3.zero;
                }
                catch { }
            }
        }

        //A grey wash in its own overlay canvas, removed again when time resumes.
        static void ShowTint(bool on)
        {
            if (!on)
            {
                if (tint != null) Object.Destroy(tint);
                tint = null;
                return;
            }
            tint = new GameObject("SBR_TimeStopTint");
            // Kept across scene loads, so the wash stays until Resume destroys it.
            Object.DontDestroyOnLoad(tint);
            var c = tint.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of -100 draws the wash beneath overlay canvases that have a higher
            // order.
            c.sortingOrder = -100;
            var img = new GameObject("wash").AddComponent<Image>();
            img.transform.SetParent(tint.transform, false);
            img.color = new Color(0.5f, 0.5f, 0.5f, 0.3f);
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
