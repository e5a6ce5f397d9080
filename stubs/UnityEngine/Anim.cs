// Stand-in for Unity's animation: Animator, controller clips, and bone-key clips sampled linearly.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    // Built by the host (Unity's is an asset).
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public partial class AnimationClip : Object
    {
        private class Curve
        {
            public string bone;
            public float[] times;
            public Vector3[] positions;
            public Quaternion[] rotations;
        }

        private readonly List<Curve> curves = new List<Curve>();

        // The time of the last key.
        public float length { get; private set; }

        // Keys for one bone, given by name or by a path like "RootBone/UpperArm.R" under the
        // sampled root. Either key array may be null (that channel is left alone); times ascend.
        public void SetBoneKeys(string bone, float[] times, Vector3[] positions, Quaternion[] rotations)
        {
            curves.RemoveAll(c => c.bone == bone);
            curves.Add(new Curve { bone = bone, times = times, positions = positions, rotations = rotations });
            length = 0f;
            foreach (var c in curves)
                if (c.times.Length > 0) length = Mathf.Max(length, c.times[c.times.Length - 1]);
        }

        // Sets each keyed bone's localPosition / localRotation at the time (clamped to the clip).
        public void SampleAnimation(GameObject go, float time)
        {
            var byName = new Dictionary<string, Transform>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                byName.TryAdd(t.name, t);
            foreach (var c in curves)
            {
                var bone = c.bone.Contains('/') ? ByPath(go.transform, c.bone) : byName.GetValueOrDefault(c.bone);
                if (bone == null || c.times.Length == 0) continue;
                int i = 0;
                while (i < c.times.Length - 2 && time > c.times[i + 1]) i++;
                int j = Mathf.Min(i + 1, c.times.Length - 1);
                float span = c.times[j] - c.times[i];
                float u = span > 0f ? Mathf.Clamp01((time - c.times[i]) / span) : 0f;
                if (c.positions != null) bone.localPosition = Vector3.Lerp(c.positions[i], c.positions[j], u);
                if (c.rotations != null) bone.localRotation = Quaternion.Slerp(c.rotations[i], c.rotations[j], u);
            }
        }

        private static Transform ByPath(Transform root, string path)
        {
            var t = root;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                for (int k = 0; k < t.childCount && next == null; k++)
                    if (t.GetChild(k).name == part) next = t.GetChild(k);
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }
}
