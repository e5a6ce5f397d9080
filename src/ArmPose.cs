using System.Collections.Generic;
using UnityEngine;

namespace SulfurBizarre;

internal class ArmPose
{
    private class Arm
    {
        public Transform upper, fore, wrist, middle, index, little;
        public Transform[][] fingers;
        public float lenUpper, lenFore;
        public Vector3 target;
        public bool hasTarget;
        public Key[] anim;
        public float animT;
        /// <summary>
        /// The fingers are not checked. Finger entries can be null, and each finger loop skips
        /// them.
        /// </summary>
        public bool Ok => upper != null && fore != null && wrist != null
                       && middle != null && index != null && little != null;
    }

    /// <summary>
    /// Index 0 is the right arm (".R") and 1 the left.
    /// </summary>
    private readonly Arm[] arms = { new(), new() };

    // animation fractions: how far through the action the hand gets to when that
    // finger squeeze is over
    public const float ThrowRelease = 0.16f;
    public const float ChargedRelease = 0.38f;
    public const float SwingRelease = 0.15f;
    public const float ChargedSwingRelease = 0.40f;

    private struct Key
    {
        /// <summary>
        /// t is seconds since Play, off is in units of arm reach, and turn runs 0..1.
        /// </summary>
        public float t, turn;
        public Vector3 off;
        public Key(float t, float x, float y, float z, float turn)
        {
            this.t = t;
            off = new Vector3(x, y, z);
            this.turn = turn;
        }
    }

    private readonly List<Transform> armBones = new List<Transform>();
    private readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> fingerRest
        = new Dictionary<Transform, (Vector3, Quaternion)>();
    private bool logged;

    public ArmPose(Transform root)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (RefPose.IsArmBone(t.name)) armBones.Add(t);

        // we pose the arms in the skinned mesh, from ITS bone transforms. Each
        // bone's bind matrix gives it the rest pose it was modelled in, and a
        // finger's rest direction is the child's rest offset in the parent's frame
        var bind = new Dictionary<Transform, Matrix4x4>();
        // A bone listed by several renderers keeps the bind pose of the first one found.
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.sharedMesh == null || smr.bones == null) continue;
            var bindposes = smr.sharedMesh.bindposes;
            // Bounded by both arrays, since a mesh may list a different number of bones than bind
            // poses.
            for (int i = 0; i < smr.bones.Length && i < bindposes.Length; i++)
                if (smr.bones[i] != null && !bind.ContainsKey(smr.bones[i]))
                    bind[smr.bones[i]] = bindposes[i];
        }

        foreach (var kv in bind)
        {
            var bone = kv.Key;
            if (!IsFinger(bone.name) || bone.parent == null) continue;
            // A finger whose parent has no bind pose gets no rest entry, so the finger poses never
            // reset it to rest.
            if (!bind.TryGetValue(bone.parent, out var parentBind)) continue;
            // invert the WHOLE bind matrix - its scale is part of its inverse, so
            // the offset comes out in the parent's local space rather than scaled
            var parentLocal = parentBind * kv.Value.inverse;
            // The bind pose maps world space to bone space at bind time, so the parent's bind
            // times the inverse child bind is the child's frame seen from its parent. Column 3 of
            // that is the child's rest offset.
            fingerRest[bone] = (parentLocal.GetColumn(3), parentLocal.rotation);
        }
        Plugin.Log.LogInfo(
            $"Steel ball arms: {fingerRest.Count} finger bones with a rest pose");

        for (int s = 0; s < 2; s++)
        {
            var a = arms[s];
            string suffix = s == 0 ? ".R" : ".L";
            a.upper = Items.FindBone(root, "UpperArm" + suffix);
            a.fore = Items.FindBone(root, "ForeArm" + suffix);
            a.wrist = Items.FindBone(root, "Wrist" + suffix);
            a.middle = Items.FindBone(root, "Middle.01" + suffix);
            a.index = Items.FindBone(root, "Index.01" + suffix);
            a.little = Items.FindBone(root, "Little.01" + suffix);

            string[] fingerNames = { "Thumb", "Index", "Middle", "Ring", "Little" };
            a.fingers = new Transform[5][];
            for (int f = 0; f < 5; f++)
            {
                // The thumb has two joints and the other fingers three, named like "Index.03.L".
                int count = f == 0 ? 2 : 3;
                a.fingers[f] = new Transform[count];
                for (int j = 0; j < count; j++)
                    a.fingers[f][j] = Items.FindBone(root,
                        $"{fingerNames[f]}.0{j + 1}{suffix}");
            }

            // A side with missing bones is only logged here, and the methods that check Ok skip
            // it.
            if (!a.Ok)
                Plugin.Log.LogWarning("Steel ball arms: missing bones for side " + suffix);
        }
    }

    // where the palm faces, measured from the bones
    public Vector3 PalmNormal(int side)
    {
        // Ok is not checked here, so call this only when Has(side) is true. Side 0 is the right
        // arm and 1 the left.
        var a = arms[side];
        Vector3 along = (a.middle.position - a.wrist.position).normalized;

        // each joint's OWN plane: drop the component along the finger before
        // adding it up
        Vector3 across = Vector3.zero;
        for (int f = 1; f <= 2; f++)    // index, middle
        {
            var fg = a.fingers[f];
            if (fg[0] == null || fg[1] == null || fg[2] == null) continue;
            var d1 = (fg[1].position - fg[0].position).normalized;
            var d2 = (fg[2].position - fg[1].position).normalized;
            // This is the bend at the second joint: the next segment's part off the previous one.
            // A straight joint adds nothing.
            across += d2 - d1 * Vector3.Dot(d2, d1);
            // This is the bend at the knuckle, measured off the wrist-to-middle line.
            across += d1 - along * Vector3.Dot(d1, along);
        }
        // The summed bends point to the side the fingers curl toward.
        across -= along * Vector3.Dot(across, along);

        Vector3 n = Vector3.Cross(a.index.position - a.little.position,
                                  a.middle.position - a.wrist.position).normalized;
        // The left side is mirrored, which flips the cross product's handedness.
        if (side == 1) n = -n;

        // Curled fingers overrule the cross-product sign, so the normal faces the way they curl.
        // With straight fingers `across` is near zero and the sign stands.
        if (across.sqrMagnitude > 1e-8f && Vector3.Dot(n, across) < 0)
            n = -n;
        return Plugin.PalmFlip.Value ? -n : n;
    }

    public bool Has(int side) => arms[side].Ok;

    public void PlayRef(RefPose.Clip clip, float time)
        => RefPose.Apply(armBones, clip, time);

    /// <summary>
    /// This is the time of the last key: 0.42 for a throw, 0.82 for a charged one.
    /// </summary>
    public static float SwingLength(bool charged)
        => (charged ? ChargedSwing : ThrowSwing)[(charged ? ChargedSwing : ThrowSwing).Length - 1].t;

    private struct Swing
    {
        public float t, upper, fore, wrist, across;
        public Swing(float t, float upper, float fore, float wrist, float across)
        {
            this.t = t; this.upper = upper; this.fore = fore;
            this.wrist = wrist; this.across = across;
        }
    }

    /// <summary>
    /// Smoothstep between neighbouring keys. Example: t 0.135 in ThrowSwing is halfway from 0.10 to
    /// 0.17, so u is 0.5 and upper is -4. Before the first key the first key's values hold, and
    /// after the last the last key (rest) holds.
    /// </summary>
    private static Swing SampleSwing(Swing[] keys, float t)
    {
        for (int i = 1; i < keys.Length; i++)
        {
            if (t <= keys[i].t)
            {
                var a = keys[i - 1];
                var b = keys[i];
                // The floor keeps two keys at the same time from dividing by zero.
                float u = Mathf.SmoothStep(0f, 1f, (t - a.t) / Mathf.Max(0.0001f, b.t - a.t));
                return new Swing(t,
                    Mathf.Lerp(a.upper, b.upper, u),
                    Mathf.Lerp(a.fore, b.fore, u),
                    Mathf.Lerp(a.wrist, b.wrist, u),
                    Mathf.Lerp(a.across, b.across, u));
            }
        }
        return keys[keys.Length - 1];
    }

    // how far each finger joint bends for the same curl, knuckle to tip
    private static readonly float[] JointShare = { 0.7f, 1.15f, 0.9f };

    // sideways spread of each finger at the knuckle, thumb to little
    private static readonly float[] Fan = { 0f, 0.07f, 0f, -0.05f, -0.12f };

    // where it strikes, how the hand turns, when the throw happens - wound all
    // the way in on a charge
    private static readonly Swing[] ThrowSwing =
    {
        new(0.00f, 0f, 0f, 0f, 0f),
        new(0.10f, -14f, -38f, -22f, -4f),
        new(0.17f, 6f, 18f, 12f, 8f),     // strikes past the resting hand, then settles
        new(0.28f, 3f, 8f, 5f, 4f),
        new(0.42f, 0f, 0f, 0f, 0f),
    };
    private static readonly Swing[] ChargedSwing =
    {
        new(0.00f,   0f,   0f,   0f,   0f),
        new(0.24f, -75f, -70f, -40f, -10f),  // wound back
        new(0.33f, -80f, -72f, -45f, -10f),  // held
        new(0.42f, 20f, 10f, 15f, 12f),   // released past rest
        new(0.60f, 12f, 5f, 8f, 8f),      // settles
        new(0.82f, 0f, 0f, 0f, 0f),
    };

    public void Layer(Transform cam, int side, bool block, float throwT,
                      bool charged, bool holding = true)
    {
        var a = arms[side];
        if (!a.Ok) return;
        a.lenUpper = Vector3.Distance(a.upper.position, a.fore.position);
        a.lenFore = Vector3.Distance(a.fore.position, a.wrist.position);
        // The sign convention here is the opposite of Apply, ReachWrist and Thrust.
        float sign = side == 0 ? -1f : 1f;

        // A negative throwT means no swing is playing.
        if (throwT >= 0f)
        {
            // This is added onto the bones' current rotations, so it rides on whatever pose they
            // hold this frame.
            var s = SampleSwing(charged ? ChargedSwing : ThrowSwing, throwT);
            Vector3 raise = cam.right;
            // Product order: the pitch about cam.right is applied first, then the sideways yaw
            // about cam.up. Only the yaw mirrors per side.
            a.upper.rotation = Quaternion.AngleAxis(s.across * -sign, cam.up)
                             * Quaternion.AngleAxis(s.upper, raise) * a.upper.rotation;
            a.fore.rotation = Quaternion.AngleAxis(s.fore, raise) * a.fore.rotation;
            a.wrist.rotation = Quaternion.AngleAxis(s.wrist, raise) * a.wrist.rotation;
        }
        else if (block)
        {
            Vector3 along = (cam.up + cam.forward * 0.25f
                           + cam.right * sign * 0.15f).normalized;
            Vector3 palmFace = (cam.forward + cam.up * 0.15f).normalized;
            OrientHand(a, side, along, palmFace);
        }
        else if (Plugin.PalmUpAtRest.Value)
        {
            Vector3 along = (cam.forward + cam.right * sign * 0.3f
                           - cam.up * 0.15f).normalized;
            OrientHand(a, side, along, cam.up);
        }

        if (holding) Curl(a, side, Plugin.FingerCurl.Value);
        else Relax(a, side);
    }

    // the free arm runs out to wherever it is asked to
    public void ReachWrist(int side, Vector3 target, Transform cam)
    {
        var a = arms[side];
        if (!a.Ok) return;
        a.lenUpper = Vector3.Distance(a.upper.position, a.fore.position);
        a.lenFore = Vector3.Distance(a.fore.position, a.wrist.position);
        float sign = side == 0 ? 1f : -1f;
        // The pole sits beside and below the shoulder, scaled by arm length.
        Vector3 probe = a.upper.position
                      + (cam.right * sign * 0.6f - cam.up) * (a.lenUpper + a.lenFore);
        SolveTwoBone(a, target, probe);
    }

    public Vector3 WristPos(int side) => arms[side].wrist.position;

    public void ShiftShoulder(int side, Vector3 offset)
    {
        var a = arms[side];
        // Near-zero offsets are skipped.
        if (!a.Ok || offset.sqrMagnitude <= 1e-10f) return;
        // only the root - the chain moves with it
        a.upper.position += offset;
    }

    // same pole as the other reaches; at full reach the wrist lands along the
    // line from the shoulder to a point ahead of the eye
    public void Thrust(Transform cam, int side, float k)
    {
        var a = arms[side];
        if (!a.Ok || k <= 0f) return;
        a.lenUpper = Vector3.Distance(a.upper.position, a.fore.position);
        a.lenFore = Vector3.Distance(a.fore.position, a.wrist.position);
        float reach = (a.lenUpper + a.lenFore) * Plugin.PunchReach.Value;
        Vector3 ahead = cam.position + cam.forward * 3f;
        // Full reach is PunchReach times the arm length, toward a point 3 units ahead of the eye.
        // The solver caps it at 0.999 of the arm, so values past 1 only straighten it.
        Vector3 far = a.upper.position + (ahead - a.upper.position).normalized * reach;
        // k blends from the current wrist. Values above 1 count as 1, and zero or below does
        // nothing.
        Vector3 want = Vector3.Lerp(a.wrist.position, far, Mathf.Clamp01(k));
        float sign = side == 0 ? 1f : -1f;
        Vector3 probe = a.upper.position
                      + (cam.right * sign * 0.6f - cam.up) * (a.lenUpper + a.lenFore);
        SolveTwoBone(a, want, probe);
    }

    // the way the hand points - wrist toward the middle finger
    public Vector3 FingerDir(int side)
    {
        var a = arms[side];
        return (a.middle.position - a.wrist.position).normalized;
    }

    /// <summary>
    /// Matches names like "Middle.01.L": a finger prefix plus a side suffix.
    /// </summary>
    private static bool IsFinger(string n)
        => (n.StartsWith("Thumb") || n.StartsWith("Index") || n.StartsWith("Middle")
            || n.StartsWith("Ring") || n.StartsWith("Little"))
        && (n.EndsWith(".R") || n.EndsWith(".L"));

    // where the ball sits along the hand, and out from it - everything placing
    // the ball reads these, so they always agree
    public Vector3 PalmPoint(int side)
    {
        var a = arms[side];
        var w = a.wrist.position;
        var span = a.middle.position - w;
        // This scales with the hand. Example: PalmAlong 0.5, PalmOut 0.3 and a palm 0.1 long put
        // it halfway to the middle knuckle and 0.03 out along the normal.
        return w + span * Plugin.PalmAlong.Value
               + PalmNormal(side) * (span.magnitude * Plugin.PalmOut.Value);
    }

    public float PalmLength(int side)
        => Vector3.Distance(arms[side].wrist.position, arms[side].middle.position);

    public void LogOnce(Transform cam, Transform ball)
    {
        // Logs the right arm once per instance. The lengths come from the latest solve and are
        // zero before any.
        if (logged || !arms[0].Ok) return;
        logged = true;
        var a = arms[0];
        Plugin.Log.LogInfo(
            $"Steel ball arms: wrist scale {a.wrist.lossyScale.x:F3}, palm {PalmLength(0):F3}, "
            + $"upper {a.lenUpper:F3}, fore {a.lenFore:F3}, "
            + $"shoulder-cam {Vector3.Distance(a.upper.position, cam.position):F3}, "
            + $"ball-cam {Vector3.Distance(ball.position, cam.position):F3}, "
            + $"ball scale {ball.lossyScale.x:F3}");
    }

    public void Apply(Transform cam, bool block, float charge, float dt)
    {
        for (int s = 0; s < 2; s++)
        {
            var a = arms[s];
            if (!a.Ok) continue;
            a.lenUpper = Vector3.Distance(a.upper.position, a.fore.position);
            a.lenFore = Vector3.Distance(a.fore.position, a.wrist.position);
            float reach = a.lenUpper + a.lenFore;
            // A zero-length chain would divide by zero in the solver.
            if (reach < 0.0001f) continue;      // degenerate chain, leave the arm alone
            float sign = s == 0 ? 1f : -1f;      // mirrors in the camera
            float t = Time.time;

            float side = Plugin.HandSide.Value, down = Plugin.HandDown.Value,
                  ahead = Plugin.HandForward.Value;
            var rest = new Vector3(sign * side, -down, ahead);
            // Blocking pulls the hand 30% inward and raises it to 60% of the drop. Otherwise there
            // is a 0.003 bob, out of phase between the sides, and charge draws the hand back 0.015
            // per unit.
            var want = block
                    ? new Vector3(rest.x * 0.7f, rest.y * 0.6f, rest.z)
                    : new Vector3(rest.x,
                                  rest.y + Mathf.Sin(t * 1.7f + s) * 0.003f,
                                  rest.z - charge * 0.015f);

            float turn = 0f;
            bool animating = a.anim != null;
            if (animating)
            {
                // additive, riding on top of the resting pose
                a.animT += dt;
                var k = Sample(a.anim, a.animT);
                // Offsets are in units of arm reach, with x mirrored per side. Example: z 0.30
                // with a reach of 0.5 moves the hand 0.15 forward.
                want += new Vector3(-sign * k.off.x, k.off.y, k.off.z) * reach;
                turn = k.turn;
                // Cleared on the frame that samples the last key, which is all zeros.
                if (a.animT >= a.anim[a.anim.Length - 1].t) a.anim = null;
            }

            // the hand follows the eye, so look around and the hand lags where
            // the head led it. Smoothed, so the hand does not jitter
            a.target = a.hasTarget ? Vector3.Lerp(a.target, want, dt * (animating ? 40f : 14f)) : want;
            // The first solve snaps straight to want, and after that the target eases toward it.
            // Vector3.Lerp clamps, so a dt above 1/14 (1/40 while animating) snaps as well.
            a.hasTarget = true;

            var shoulder = a.upper.position;
            // The target is a camera-local offset. TransformDirection turns it but ignores the
            // camera's scale.
            var handGoal = cam.position + cam.TransformDirection(a.target);
            // The pole sits out to the side and below, so the elbow bends outward and down.
            var pole = shoulder + (cam.right * sign * 0.6f - cam.up) * reach;
            SolveTwoBone(a, handGoal, pole);

            // hand-forward with the palm UP to face the ball. Palm-up keeps
            // tracking the camera forward through a swing, so the strike carries
            // where you look.
            Vector3 along = (cam.forward - cam.right * sign * 0.25f).normalized;
            Vector3 palm = cam.up;
            if (block)
            {
                // palm to face the blast, middle-finger tip toward it too
                along = (cam.up + cam.forward * 0.25f - cam.right * sign * 0.15f).normalized;
                palm = (cam.forward + cam.up * 0.15f).normalized;
            }
            if (turn > 0f)
            {
                along = Vector3.Slerp(along, (cam.up + cam.forward * 0.2f).normalized, turn);
                palm = Vector3.Slerp(palm, cam.forward, turn);
            }
            OrientHand(a, s, along, palm);

            // Turning the palm in also opens the hand: at turn 0.5 the curl is 65%.
            Curl(a, s, Plugin.FingerCurl.Value * (1f - 0.7f * turn));
        }
    }

    private static void SolveTwoBone(Arm a, Vector3 target, Vector3 pole)
    {
        var shoulder = a.upper.position;
        var to = target - shoulder;
        // The 0.999 cap keeps the elbow from going fully straight, so the pole still decides which
        // way it bends and the acos below stays defined. The 0.01 floor avoids dividing by zero.
        float dist = Mathf.Clamp(to.magnitude, 0.01f, (a.lenUpper + a.lenFore) * 0.999f);
        var dir = to.normalized;

        // This is the law of cosines for the shoulder angle between the target line and the upper
        // arm. Example: upper and fore both 0.3 with dist 0.3 give cos 0.5, which is 60 degrees.
        float cos = (a.lenUpper * a.lenUpper + dist * dist - a.lenFore * a.lenFore)
                  / (2f * a.lenUpper * dist);
        float along = Mathf.Acos(Mathf.Clamp(cos, -1f, 1f));

        // Only the pole's part off the target line picks the bend plane. A pole lying on that line
        // falls back to world down.
        var away = Vector3.ProjectOnPlane(pole - shoulder, dir).normalized;
        if (away.sqrMagnitude < 1e-6f) away = Vector3.down;

        var newElbow = shoulder + (dir * Mathf.Cos(along) + away * Mathf.Sin(along)) * a.lenUpper;

        // The upper arm goes first. The forearm and wrist ride on it, so the forearm is aimed from
        // where the wrist ended up after this turn.
        Aim(a.upper, a.fore.position, newElbow);
        // This aims at the clamped point, so a target out of reach leaves the wrist on the line
        // toward it.
        Aim(a.fore, a.wrist.position, shoulder + dir * dist);
    }

    private static void Aim(Transform bone, Vector3 childNow, Vector3 childWant)
    {
        var curr = childNow - bone.position;
        var want = childWant - bone.position;
        if (curr.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) return;
        // This is the shortest-arc turn, so the bone's twist about its own length stays as it was.
        bone.rotation = Quaternion.FromToRotation(curr, want) * bone.rotation;
    }

    // the twist about the forearm is taken off the forearm, and what is left
    // over rolls the hand about its own axis
    private void OrientHand(Arm a, int side, Vector3 along, Vector3 palm)
    {
        var delta = HandDelta(a, side, along, palm);
        if (!delta.HasValue) return;

        var hand = (a.wrist.position - a.fore.position).normalized;
        // The forearm takes only the ForearmRoll fraction of the twist about itself.
        var twist = Twist(delta.Value, hand);
        a.fore.rotation = Quaternion.Slerp(Quaternion.identity, twist,
                                           Plugin.ForearmRoll.Value) * a.fore.rotation;

        // recomputed AFTER the forearm has turned - the wrist is a child of it
        delta = HandDelta(a, side, along, palm);
        // Whatever the forearm did not take, plus any swing, goes to the wrist.
        if (delta.HasValue) a.wrist.rotation = delta.Value * a.wrist.rotation;
    }

    // what the hand has to be rotated by to bring its own directions in line
    // with ours - `along` onto the forward axis, and the palm's normal onto
    // `palm` - worked out from where the bones already ARE
    private Quaternion? HandDelta(Arm a, int side, Vector3 along, Vector3 palm)
    {
        var dir = (a.middle.position - a.wrist.position).normalized;

        var current = PalmNormal(side);

        // Returns null when the hand has no length or no palm normal could be found. Callers then
        // leave the hand as it is.
        if (dir.sqrMagnitude < 1e-6f || current.sqrMagnitude < 1e-6f) return null;

        // This maps the current hand frame onto the wanted one. LookRotation squares the up vector
        // with forward, so palm need not be exactly perpendicular to along.
        return Quaternion.LookRotation(along, palm)
             * Quaternion.Inverse(Quaternion.LookRotation(dir, current));
    }

    // the component of a rotation about `axis`
    private static Quaternion Twist(Quaternion q, Vector3 axis)
    {
        // Swing-twist split: keep the vector part along the axis and renormalise. The axis must be
        // unit length. A pure swing leaves a near-zero quaternion and gives identity.
        var v = new Vector3(q.x, q.y, q.z);
        var proj = axis * Vector3.Dot(v, axis);
        var p = new Quaternion(proj.x, proj.y, proj.z, q.w);
        float m = Mathf.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z + p.w * p.w);
        return m < 1e-6f ? Quaternion.identity : new Quaternion(p.x / m, p.y / m, p.z / m, p.w / m);
    }

    // each finger bends about the axis across it and the palm normal, and only
    // as far as brings it to the surface of the held ball
    private void Curl(Arm a, int side, float degrees)
    {
        var normal = PalmNormal(side);
        var inPalm = (a.index.position - a.little.position).normalized;
        var center = PalmPoint(side);
        // The 4% margin keeps fingertips just outside the ball's surface.
        float radius = PalmLength(side) * Plugin.BallSize.Value * 1.04f;

        // Each finger is reset to its rest first, so the curl never builds up across frames.
        for (int f = 0; f < 5; f++)
        {
            var chain = a.fingers[f];

            foreach (var bone in chain)
                if (bone != null && fingerRest.TryGetValue(bone, out var rest))
                    bone.localRotation = rest.rot;

            for (int j = 0; j < chain.Length; j++)
            {
                var bone = chain[j];
                if (bone == null) continue;
                // Re-read at every joint, because turning a parent has already moved this bone.
                var d = BoneDir(a, chain, j);
                if (d.sqrMagnitude < 1e-10f) continue;

                // Fan pushes the knuckle's far end sideways by a fraction of its own length,
                // toward the index side when positive. The thumb gets none.
                if (j == 0 && f > 0 && Fan[f] != 0f)
                {
                    bone.rotation = Quaternion.FromToRotation(d, d + inPalm * (Fan[f] * d.magnitude))
                                  * bone.rotation;
                    d = BoneDir(a, chain, j);
                }

                // the thumb crosses to the finger side instead of bending along
                // them - it sits at right angles to the fingers and opposes them
                if (f == 0 && j == 0)
                {
                    // The thumb aims past the ball's center toward the fingers and out along the
                    // palm normal. ThumbAcross is how much of that turn is taken.
                    var thumbTarget = center
                                    + (a.middle.position - a.wrist.position).normalized
                                    * radius * 0.4f
                                    + normal * radius * 0.6f;
                    bone.rotation = Quaternion.Slerp(
                        Quaternion.identity,
                        Quaternion.FromToRotation(d, thumbTarget - bone.position),
                        Plugin.ThumbAcross.Value) * bone.rotation;
                    d = BoneDir(a, chain, j);
                }

                // This is the upper bound of the search, not the bend itself. Example: curl 30 at
                // the middle joint gives 30 × 1.15 × 2.2 = 75.9 degrees.
                float tipReach = degrees
                               * (f == 0 ? Plugin.ThumbCurl.Value : JointShare[Mathf.Min(j, 2)])
                               * 2.2f;
                d = BoneDir(a, chain, j);
                var bendAxis = Vector3.Cross(d, normal);
                if (bendAxis.sqrMagnitude < 1e-10f) continue;
                bendAxis.Normalize();

                // turn only while it gets closer - then the fingertip rests on the
                // ball instead of wrapping through it
                float bestAngle = 0f, best = float.MaxValue;
                // Angles are tested in 3 degree steps from 0 up to tipReach. A negative reach
                // tests nothing, and the bone stays at rest.
                for (float ang = 0f; ang <= tipReach; ang += 3f)
                {
                    float off = Mathf.Abs(
                        ((bone.position + Quaternion.AngleAxis(ang, bendAxis) * d) - center).magnitude
                        - radius);
                    // Only a strict gain moves the pick, so on a tie the smaller bend wins.
                    if (off < best - 1e-5f) { best = off; bestAngle = ang; }
                }
                bone.rotation = Quaternion.AngleAxis(bestAngle, bendAxis) * bone.rotation;
            }
        }
    }

    // each finger from its own rest, spread away from the middle finger,
    // straightened, then curled by the configured amounts
    public void FingerGun(int side, Vector3 aim)
    {
        var a = arms[side];
        if (!a.Ok) return;
        var normal = PalmNormal(side);

        foreach (var chain in a.fingers)
            foreach (var bone in chain)
                if (bone != null && fingerRest.TryGetValue(bone, out var rest))
                    bone.localRotation = rest.rot;

        for (int f = 0; f < 5; f++)
        {
            var chain = a.fingers[f];
            foreach (var bone in chain)
                if (bone != null && fingerRest.TryGetValue(bone, out var rest))
                    bone.localRotation = rest.rot;
            if (chain.Length == 0 || chain[0] == null) continue;

            {
                var middle = a.fingers[2].Length > 0 ? a.fingers[2][0] : null;
                // Spread is measured from the knuckle of a.fingers[2], which itself is only
                // straightened. For the thumb, the spread direction is taken from a.fingers[1].
                if (f != 2 && middle != null)
                {
                    var palmX = Vector3.ProjectOnPlane(
                        Vector3.ProjectOnPlane((f == 0 && a.fingers[1].Length > 0
                                                        && a.fingers[1][0] != null
                                                    ? a.fingers[1][0]
                                                    : chain[0]).position - middle.position,
                            normal), BoneDir(a, a.fingers[2], 0));
                    var axis = BoneDir(a, a.fingers[2], 0);
                    var dir = BoneDir(a, chain, 0);
                    if (axis.sqrMagnitude > 1e-10f && dir.sqrMagnitude > 1e-10f
                        && palmX.sqrMagnitude > 1e-12f)
                    {
                        // The spread angle is in degrees, and the last finger gets twice the
                        // finger spread.
                        float deg = f == 0 ? Plugin.TuskThumbSpread.Value
                                  : f == 4 ? 2f * Plugin.TuskFingerSpread.Value
                                  : Plugin.TuskFingerSpread.Value;
                        float t = deg * Mathf.Deg2Rad;
                        var target = axis.normalized * Mathf.Cos(t)
                                   + palmX.normalized * Mathf.Sin(t);
                        if (f == 0) target += normal * Plugin.TuskThumbBend.Value;
                        chain[0].rotation = Quaternion.FromToRotation(dir, target.normalized)
                                          * chain[0].rotation;
                    }
                }

                // Straighten: each later joint is lined up with the one before.
                for (int j = 1; j < chain.Length; j++)
                {
                    var tip = chain[j];
                    if (tip == null || chain[j - 1] == null) continue;
                    tip.rotation = Quaternion.FromToRotation(BoneDir(a, chain, j),
                        BoneDir(a, chain, j - 1)) * tip.rotation;
                }

                // the fingers curl at the joints past the knuckle
                if (f != 0)
                    for (int j = 1; j < chain.Length; j++)
                    {
                        var tip = chain[j];
                        if (tip == null) continue;
                        var axis = Vector3.Cross(BoneDir(a, chain, j), normal);
                        if (axis.sqrMagnitude > 1e-10f)
                            tip.rotation = Quaternion.AngleAxis(
                                -Plugin.TuskFingerCurl.Value, axis.normalized) * tip.rotation;
                    }

                // and the thumb across the palm
                if (f == 0)
                    for (int j = 0; j < chain.Length; j++)
                    {
                        var tip = chain[j];
                        if (tip == null) continue;
                        var axis = Vector3.Cross(BoneDir(a, chain, j), normal);
                        if (axis.sqrMagnitude > 1e-10f)
                            tip.rotation = Quaternion.AngleAxis(
                                Plugin.TuskThumbCurl.Value, axis.normalized) * tip.rotation;
                    }
            }
        }
    }


    // points the hand along the converging line, with the palm tilted about it
    // by the given angle, or the configured one
    public void PointHand(int side, Transform cam, float? tiltDegrees = null)
    {
        var a = arms[side];
        if (!a.Ok) return;
        float inward = side == 0 ? -1f : 1f;
        var along = TuskAlong(cam, inward);
        float tilt = (tiltDegrees ?? Plugin.TuskHandTilt.Value) * Mathf.Deg2Rad;
        // Tilt 0 faces the palm down the camera, and 90 faces it along cam.right times inward.
        var palm = (-cam.up * Mathf.Cos(tilt) + cam.right * inward * Mathf.Sin(tilt)).normalized;

        OrientHand(a, side, along, palm);
    }

    // forward, angled toward the other hand and a little up - the line the two
    // fingers converge along. Shared by PointHand and FingersAhead so the
    // hand swing and the slack correction can never disagree about it
    private static Vector3 TuskAlong(Transform cam, float inward)
        => (cam.forward + cam.right * inward * Plugin.TuskFingerIn.Value
                        + cam.up    * Plugin.TuskFingerPitch.Value).normalized;

    // swings the whole hand until its middle finger sits parallel to that line
    public void FingersAhead(int side, Transform cam)
    {
        var a = arms[side];
        if (!a.Ok) return;
        float inward = side == 0 ? -1f : 1f;
        // Measured to the estimated fingertip, so call this after the finger pose is set.
        var mid = (FingerTip(side, 2) - a.wrist.position);
        if (mid.sqrMagnitude <= 1e-10f) return;
        var want = TuskAlong(cam, inward);
        // Only the wrist turns, along the shortest arc.
        a.wrist.rotation = Quaternion.FromToRotation(mid.normalized, want) * a.wrist.rotation;
    }

    // general palm-point, for the idle, walk and sprint finger poses
    public void HandPose(int side, Vector3 along, Vector3 palm)
    {
        var a = arms[side];
        if (a.Ok) OrientHand(a, side, along, palm);
    }

    public void StraightFingers(int side)
    {
        var a = arms[side];
        if (!a.Ok) return;
        var normal = PalmNormal(side);
        for (int f = 0; f < 5; f++)
        {
            var chain = a.fingers[f];
            foreach (var bone in chain)
                if (bone != null && fingerRest.TryGetValue(bone, out var rest))
                    bone.localRotation = rest.rot;

            for (int j = 1; j < chain.Length; j++)
            {
                var tip = chain[j];
                if (tip == null || chain[j - 1] == null) continue;
                tip.rotation = Quaternion.FromToRotation(BoneDir(a, chain, j),
                    BoneDir(a, chain, j - 1)) * tip.rotation;
            }
            // Only the thumb gets the 25 degree bend at each joint.
            if (f != 0) continue;
            for (int j = 0; j < chain.Length; j++)
            {
                var tip = chain[j];
                if (tip == null) continue;
                var axis = Vector3.Cross(BoneDir(a, chain, j), normal);
                if (axis.sqrMagnitude > 1e-10f)
                    tip.rotation = Quaternion.AngleAxis(25f, axis.normalized) * tip.rotation;
            }
        }
    }

    // which way a finger comes off its last joint
    public Vector3 TipDir(int side, int finger)
    {
        var chain = arms[side].fingers[finger];
        // A missing last bone gives the hand's own finger direction, as FingerTip gives the wrist.
        if (chain[chain.Length - 1] == null) return FingerDir(side);
        return LastSegment(arms[side], chain).normalized;
    }

    // fingers have no bone past the last joint - their tip is estimated from
    // the last segment
    public Vector3 FingerTip(int side, int finger)
    {
        var chain = arms[side].fingers[finger];
        var tip = chain[chain.Length - 1];
        if (tip == null) return arms[side].wrist.position;
        // The tip is the last joint plus 0.8 of the last segment. A missing last bone returns the
        // wrist.
        return tip.position + LastSegment(arms[side], chain);
    }

    private static Vector3 LastSegment(Arm a, Transform[] chain)
    {
        int n = chain.Length;
        var last = chain[n - 1];
        var start = n > 1 && chain[n - 2] != null ? chain[n - 2].position : a.wrist.position;
        // Example: a last segment of 0.02 puts the tip 0.016 past the last joint.
        return (last.position - start) * 0.8f;
    }

    /// <summary>
    /// Bends every joint from rest by a fixed angle, with no ball to stop it.
    /// </summary>
    private void Relax(Arm a, int side)
    {
        var normal = PalmNormal(side);
        for (int f = 0; f < 5; f++)
        {
            var chain = a.fingers[f];
            foreach (var bone in chain)
                if (bone != null && fingerRest.TryGetValue(bone, out var rest))
                    bone.localRotation = rest.rot;

            for (int j = 0; j < chain.Length; j++)
            {
                var bone = chain[j];
                if (bone == null) continue;
                var axis = Vector3.Cross(BoneDir(a, chain, j), normal);
                if (axis.sqrMagnitude < 1e-10f) continue;
                // the thumb a touch less than the fingers
                float degrees = f == 0 ? 8f : 18f;
                bone.rotation = Quaternion.AngleAxis(degrees, axis.normalized) * bone.rotation;
            }
        }
    }

    private static Vector3 BoneDir(Arm a, Transform[] chain, int j)
    {
        var bone = chain[j];
        // Uses the next chain bone, else the first child, else the incoming segment at 0.7 of its
        // length. The length matters where Fan and Curl test distances.
        if (j + 1 < chain.Length && chain[j + 1] != null)
            return chain[j + 1].position - bone.position;
        if (bone.childCount > 0)
            return bone.GetChild(0).position - bone.position;
        var parent = j > 0 && chain[j - 1] != null ? chain[j - 1].position : a.wrist.position;
        return (bone.position - parent) * 0.7f;
    }

    // animation frames: wrist-local offset (X positive toward the mirrored off side
    // for either hand, Y up, Z forward), and how far the palm turns in, 0..1
    private static readonly Key[] ThrowKeys =
    {
        new(0.00f,  0f,   0f,   0f,    0f),
        new(0.10f, -0.06f, 0.14f, -0.24f, 0.15f),
        new(0.18f,  0.06f, 0.10f,  0.30f, 0.50f),
        new(0.30f,  0.03f, -0.04f, 0.14f, 0.30f),
        new(0.46f,  0f,   0f,   0f,    0f),
    };

    /// <summary>
    /// A charged throw lasts 0.85 seconds against 0.46 for a plain one.
    /// </summary>
    private static readonly Key[] ChargedKeys =
    {
        new(0.00f,  0f,   0f,   0f,    0f),
        new(0.20f, -0.12f, 0.42f, -0.30f, 0.10f),
        new(0.30f, -0.14f, 0.46f, -0.36f, 0.05f),
        new(0.40f,  0.08f, 0.06f,  0.40f, 0.55f),
        new(0.60f,  0.10f, -0.14f, 0.22f, 0.35f),
        new(0.85f,  0f,   0f,   0f,    0f),
    };

    private static Key Sample(Key[] keys, float t)
    {
        for (int i = 1; i < keys.Length; i++)
        {
            if (t <= keys[i].t)
            {
                var a = keys[i - 1];
                var b = keys[i];
                float u = Mathf.SmoothStep(0f, 1f, (t - a.t) / Mathf.Max(0.0001f, b.t - a.t));
                return new Key
                {
                    t = t,
                    off = Vector3.Lerp(a.off, b.off, u),
                    turn = Mathf.Lerp(a.turn, b.turn, u),
                };
            }
        }
        return keys[keys.Length - 1];
    }

    /// <summary>
    /// This restarts from zero even mid-animation, and Apply advances it.
    /// </summary>
    public void Play(int side, bool charged)
    {
        arms[side].anim = charged ? ChargedKeys : ThrowKeys;
        arms[side].animT = 0f;
    }
}
