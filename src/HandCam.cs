using System;
using System.IO;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// Look at each hand from several points around it and from the playing
    /// camera, and save what each of them sees. The numbers already tell us
    /// where each hand and its fingers are - this is the picture of the same
    /// thing, so the values can be checked against the real arm.
    /// </summary>
    static class HandCam
    {
        public static bool Requested;

        /// <summary>
        /// The layer is taken from hand 0's ball only, and is 0 without it.
        /// </summary>
        public static void Capture(ArmPose pose, MeshRenderer[] balls, Camera playerCam)
        {
            Vector3?[] centres = new Vector3?[2];
            for (int hand = 0; hand < 2; hand++)
            {
                if (balls[hand] != null) centres[hand] = balls[hand].transform.position;
            }
            Capture(pose, centres,
                    balls[0] != null ? balls[0].gameObject.layer : 0, playerCam);
        }

        /// <summary>
        /// Without a ball to aim at, put the centre of each hand between wrist
        /// and fingertip instead.
        /// </summary>
        public static void CaptureHands(ArmPose pose, int layer, Camera playerCam)
        {
            Vector3?[] centres = new Vector3?[2];
            for (int hand = 0; hand < 2; hand++)
            {
                if (pose.Has(hand))
                {
                    centres[hand] = (pose.WristPos(hand) + pose.FingerTip(hand, 2)) * 0.5f;
                }
            }
            Capture(pose, centres, layer, playerCam);
        }

        static void Capture(ArmPose pose, Vector3?[] centres, int layer, Camera playerCam)
        {
            // Cleared first, so it is off even when the capture throws.
            Requested = false;
            GameObject rig = null; RenderTexture tex = null; Texture2D tex2 = null;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(HandCam).Assembly.Location), "handshots");
                Directory.CreateDirectory(dir);
                rig = new GameObject("SBR_HandCam");
                Camera cam = rig.AddComponent<Camera>();
                // Disabled so it renders only on the explicit Render calls below.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
                cam.fieldOfView = 32f;
                cam.nearClipPlane = 0.005f;
                cam.farClipPlane = 5f;
                // Only the one layer is drawn, so the pictures show just what sits on the hand's
                // layer.
                cam.cullingMask = 1 << layer;
                tex = new RenderTexture(384, 384, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = tex;
                tex2 = new Texture2D(384, 384, TextureFormat.RGB24, false);
                for (int hand = 0; hand < 2; hand++)
                {
                    if (!centres[hand].HasValue || !pose.Has(hand)) continue;
                    Vector3 c = centres[hand].Value;
                    Vector3 ln = pose.PalmNormal(hand);
                    Vector3 fd = pose.FingerDir(hand);
                    // The thumb's side of the hand, mirrored for the left one.
                    Vector3 thumbSide = Vector3.Cross(ln, fd).normalized * (hand == 0 ? 1f : -1f);
                    // Never closer than 0.12; a palm of 0.08 gives 0.208.
                    float dist = Mathf.Max(0.12f, pose.PalmLength(hand) * 2.6f);
                    (string name, Vector3 at, Vector3 up)[] views =
                    {
                        ("palm",    c + ln * dist,                   fd),
                        ("thumb",   c + thumbSide * dist + ln * dist * 0.3f, ln),
                        ("tips",    c + fd * dist + ln * dist * 0.4f, ln),
                        ("player",  playerCam != null ? playerCam.transform.position : c - fd * dist,
                                    playerCam != null ? playerCam.transform.up : ln),
                    };
                    // File names are fixed, so each capture overwrites the previous eight
                    // pictures.
                    foreach (var view in views)
                    {
                        rig.transform.position = view.at;
                        rig.transform.rotation = Quaternion.LookRotation(c - view.at, view.up);
                        cam.fieldOfView = view.name == "player" ? 26f : 32f;
                        cam.Render();
                        // The active render texture is put back so later rendering does not read
                        // from this one.
                        RenderTexture prev = RenderTexture.active;
                        RenderTexture.active = tex;
                        tex2.ReadPixels(new Rect(0, 0, 384, 384), 0, 0);
                        tex2.Apply();
                        RenderTexture.active = prev;
                        File.WriteAllBytes(Path.Combine(dir, (hand == 0 ? "R" : "L") + "_" + view.name + ".png"),
                                           tex2.EncodeToPNG());
                    }
                }
                Plugin.Log.LogInfo("Hand shots saved to " + dir);
            }
            catch (Exception e) { Plugin.Log.LogError("Hand shots: " + e); }
            finally
            {
                // Runs on failure too, so the rig and its textures are not left in the scene.
                if (rig != null) UnityEngine.Object.Destroy(rig);
                if (tex2 != null) UnityEngine.Object.Destroy(tex2);
                if (tex != null) { tex.Release(); UnityEngine.Object.Destroy(tex); }
            }
        }
    }
}
