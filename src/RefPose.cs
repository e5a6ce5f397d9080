/*
 * Builds a hidden, stripped copy of a configured weapon prefab and uses that copy's animator clips
 * as a source of arm poses. Capture looks up the weapon and records its holding offsets. It then
 * clones the prefab, strips the clone, sorts the controller's clips into four slots by name, parks
 * the clone far below the scene and indexes its arm bones by name. Apply samples a chosen clip on
 * that copy and copies local transforms onto the caller's bones that have matching names. Capture
 * must run before Apply, and Ready reports whether Capture produced both a copy and an idle clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SulfurBizarre
{
    internal static class RefPose
    {
        /// <summary>
        /// Clone of the weapon prefab; stays null until Capture succeeds, and is reset to null when
        /// the prefab has no animator controller.
        /// </summary>
        private static GameObject copy;
        /// <summary>
        /// Arm bones of the copy keyed by transform name; if two bones share a name, the later one
        /// overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, Transform> copyBones =
            new Dictionary<string, Transform>();
        /// <summary>
        /// Holds at most one clip per slot; the first matching clip in controller order wins.
        /// </summary>
        private static readonly Dictionary<Clip, AnimationClip> clips = new Dictionary<Clip, AnimationClip>();
        private static readonly string[] Prefixes =
            { "UpperArm", "ForeArm", "Wrist", "Thumb", "Index", "Middle", "Ring", "Little" };

        public static bool Ready => copy != null && clips.ContainsKey(Clip.Idle);
        /// <summary>
        /// Matches "RootBone" exactly, or any name that starts with a listed prefix and ends in
        /// ".R" or ".L", so "Index1.R" matches but "Index1" does not.
        /// </summary>
        public static bool IsArmBone(string name)
        {
            if (name == "RootBone") return true;
            foreach (string p in Prefixes)
                if (name.StartsWith(p) && (name.EndsWith(".R") || name.EndsWith(".L"))) return true;
            return false;
        }

        public enum Clip { Idle, Aim, FireLeft, FireRight }

        /// <summary>
        /// Returns 0 for a slot with no clip, so callers get zero length rather than an exception.
        /// </summary>
        public static float Length(Clip c) => clips.TryGetValue(c, out var a) ? a.length : 0f;

        // Holding offsets of the weapon the arm animations come from.
        public static Vector3 WeaponOffset;
        public static Vector3 WeaponOffsetRotation;
        /// <summary>
        /// Stays false if the prefab has no Holdable, which leaves both offsets at their default
        /// values.
        /// </summary>
        public static bool HasOffset;

        public static void Capture()
        {
            try
            {
                var id = Items.GameId(Plugin.ArmPoseFrom.Value);
                var def = id.IsValid ? PerfectRandom.Sulfur.Core.AssetAccess.GetAsset(id) : null;
                // An invalid id, a missing asset or a missing prefab ends the capture with a
                // warning and changes no state.
                if (def == null || def.prefab == null)
                {
                    Plugin.Log.LogWarning($"Arm animations: no weapon {Plugin.ArmPoseFrom.Value}");
                    return;
                }
                if (def.prefab.TryGetComponent<PerfectRandom.Sulfur.Core.Weapons.Holdable>(out var h))
                {
                    WeaponOffset = h.weaponOffset;
                    WeaponOffsetRotation = h.weaponOffsetRotation;
                    HasOffset = true;
                }
                copy = Items.ClonePrefab(def.prefab, "SBR_ArmAnimator");
                var anim = copy.GetComponentInChildren<Animator>(true);
                var controller = anim != null ? anim.runtimeAnimatorController : null;
                // Strip behaviours, renderers and colliders so the copy only serves as a pose source;
                // the animator is disabled and its clips are sampled by hand.
                foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(mb);
                // The animator is disabled so its own updates cannot overwrite the poses written
                // by SampleAnimation.
                if (anim != null) anim.enabled = false;
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
                    UnityEngine.Object.DestroyImmediate(r);
                foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                // Without a controller there are no clips to sample, so the copy is discarded and
                // Ready stays false.
                if (controller == null)
                {
                    Plugin.Log.LogWarning($"Arm animations: {def.name} has none");
                    UnityEngine.Object.Destroy(copy);
                    copy = null;
                    return;
                }
                var names = new List<string>();
                foreach (var c in controller.animationClips)
                {
                    names.Add(c.name);
                    string low = c.name.ToLowerInvariant();
                    // The checks run on lowercased names, and their order matters: "idleads" is
                    // tested before "idle" because every "idleads" name also contains "idle". For
                    // example, "IdleADS" goes to Aim, "Idle_Loop" goes to Idle, and "FireLeftADS"
                    // matches no branch and is dropped.
                    if (low.Contains("inspect") || low.Contains("empty")
                        || low.Contains("last") || low.Contains("equip") || low.Contains("reload")) continue;
                    if (low.Contains("fireleft") && !low.Contains("ads")) { if (!clips.ContainsKey(Clip.FireLeft)) clips[Clip.FireLeft] = c; }
                    else if (low.Contains("fireright") && !low.Contains("ads")) { if (!clips.ContainsKey(Clip.FireRight)) clips[Clip.FireRight] = c; }
                    else if (low.Contains("idleads")) { if (!clips.ContainsKey(Clip.Aim)) clips[Clip.Aim] = c; }
                    else if (low.Contains("idle")) { if (!clips.ContainsKey(Clip.Idle)) clips[Clip.Idle] = c; }
                }
                Plugin.Log.LogInfo($"Arm animations: {def.name} clips: {string.Join(", ", names)}");
                foreach (var kv in clips)
                    Plugin.Log.LogInfo($"Arm animations: {kv.Key} = {kv.Value.name} ({kv.Value.length:F2} s)");
                // The copy is detached and moved far below the world so it stays out of view while
                // active, and DontDestroyOnLoad keeps it across scene loads.
                copy.transform.SetParent(null, false);
                copy.transform.position = new Vector3(0f, -5000f, 0f);
                UnityEngine.Object.DontDestroyOnLoad(copy);
                copy.SetActive(true);
                // Inactive transforms are included, so bones under disabled children are indexed
                // as well.
                foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                    if (IsArmBone(t.name)) copyBones[t.name] = t;
                Plugin.Log.LogInfo($"Arm animations: {copyBones.Count} arm bones");
            }
            catch (Exception e) { Plugin.Log.LogError("Arm animations: " + e); }
        }

        // Samples the clip on the copy and copies its arm bone poses; RootBone also passes its
        // parent's pose on, unless that parent is the copy's root.
        public static void Apply(List<Transform> bones, Clip clip, float time)
        {
            if (copy == null) return;
            // Falls back to the Idle clip when the requested slot is empty, and returns without
            // changing anything if Idle is missing too.
            if (!clips.TryGetValue(clip, out var wanted) && !clips.TryGetValue(Clip.Idle, out wanted)) return;
            // Poses the copy's whole hierarchy at the given time, so the entries in copyBones now
            // hold that frame's transforms.
            wanted.SampleAnimation(copy, time);
            foreach (var t in bones)
            {
                // Bones with no same-named counterpart in the copy keep their current pose.
                if (!copyBones.TryGetValue(t.name, out var c)) continue;
                t.localPosition = c.localPosition;
                t.localRotation = c.localRotation;
                t.localScale = c.localScale;
                if (t.name == "RootBone" && t.parent != null && c.parent != null && c.parent != copy.transform)
                {
                    t.parent.localPosition = c.parent.localPosition;
                    t.parent.localRotation = c.parent.localRotation;
                    t.parent.localScale = c.parent.localScale;
                }
            }
        }
    }
}
