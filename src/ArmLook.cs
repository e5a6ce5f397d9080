/*
 * Run recolours the first-person arms by finding the first renderer under the katana prefab whose
 * shared material name starts with "Hands" and then assigning one new texture to each of that
 * material's eligible texture properties. When the DumpPrefabs setting is on, it first writes the
 * material's property values to the log and saves its textures and the left arm and hand UV
 * layouts as PNGs. The new texture comes from assets/arms.png when that file exists. Otherwise
 * Repaint builds it from a readable copy of the existing texture, using Classify to sort pixels
 * into sleeve, glove or pad and then mapping them onto a dark palette. Because sharedMaterial is
 * edited, every renderer using that material changes. Any exception is logged instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurBizarre
{
    // Recolours the first-person arms by replacing the textures of the katana
    // prefab's hands material, either with assets/arms.png or a repainted copy.
    internal static class ArmLook
    {
        /// <summary>
        /// Folder holding the plugin assembly, which is the root for both the dump and assets
        /// subfolders.
        /// </summary>
        private static string Dir => System.IO.Path.GetDirectoryName(typeof(ArmLook).Assembly.Location);

        public static void Run()
        {
            try
            {
                // If the asset or its prefab is missing, Run returns quietly with no log entry.
                var prefab = PerfectRandom.Sulfur.Core.AssetAccess.GetAsset(PerfectRandom.Sulfur.Core.ItemIds.Weapon_Katana)?.prefab;
                if (prefab == null)
                {
                    return;
                }

                Material mat = null;
                // The true argument includes inactive children, and the first matching renderer
                // wins.
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Hands"))
                    {
                        mat = r.sharedMaterial;
                        break;
                    }
                }

                if (mat == null)
                {
                    Plugin.Log.LogWarning("Arms: no hands material");
                    return;
                }

                // Dumping happens before any texture is replaced, so the saved PNGs show the
                // original textures.
                if (Plugin.DumpPrefabs.Value)
                {
                    Dump(mat);
                    foreach (var s in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (s.sharedMesh == null)
                        {
                            continue;
                        }
                        // Only the left arm and hand meshes get UV masks.
                        if (s.name == "Arm.L" || s.name == "Hand.L")
                        {
                            UvMask(s.sharedMesh, System.IO.Path.Combine(Dir, "dump", "uv_" + s.name + ".png"));
                        }
                    }
                }

                var props = TextureProps(mat);
                // With no eligible property there is nothing to replace, so no texture is loaded
                // or repainted.
                if (props.Count == 0)
                {
                    return;
                }

                // The repaint source is _MainTex when it is eligible, otherwise the first eligible
                // property found in shader order.
                Texture2D tex = System.IO.File.Exists(System.IO.Path.Combine(Dir, "assets", "arms.png"))
                    ? Assets.LoadTexture("arms.png")
                    : Repaint(mat.GetTexture(props.Contains("_MainTex") ? "_MainTex" : props[0]));
                tex.filterMode = FilterMode.Point;
                // The same texture goes into every listed property, not only the main colour map.
                foreach (var p in props)
                {
                    mat.SetTexture(p, tex);
                }

                Plugin.Log.LogInfo("Arms: repainted (" + string.Join(",", props) + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Arms: " + e);
            }
        }

        /// <summary>
        /// Target palette. The alpha values here are not used, because Repaint keeps each source
        /// pixel's alpha.
        /// </summary>
        private static readonly Color32 Sleeve = new Color32(26, 26, 30, 255);
        private static readonly Color32 Glove = new Color32(32, 33, 37, 255);
        private static readonly Color32 Pad = new Color32(58, 60, 66, 255);
        private static readonly Color32 Cuff = new Color32(138, 141, 147, 255);

        // Cuff areas, in coordinates scaled to a 2048x2048 texture
        private static readonly RectInt[] CuffBoxes =
        {
            new RectInt(540, 990, 580, 210),
            new RectInt(1320, 1940, 360, 108),
        };

        private static Texture2D Repaint(Texture src)
        {
            var t = Readable(src);
            var orig = t.GetPixels32();
            int w = t.width, h = t.height;
            // These factors scale pixel positions into the 2048 space of CuffBoxes; for a
            // 1024-wide texture ux is 2, so pixel column 300 maps to 600.
            float ux = 2048f / w, vy = 2048f / h;
            for (int i = 0; i < orig.Length; i++)
            {
                var o = orig[i];
                int region = Classify(o.r, o.g, o.b, out float ol);
                if (region < 0)
                {
                    continue;
                }
                var target = region == 0 ? Sleeve : region == 1 ? Glove : Pad;
                // GetPixels32 stores rows bottom-up, so h - 1 - i / w turns the row into one
                // counted from the top before scaling, which makes the cuff boxes top-down.
                if (region == 2)
                {
                    // pad pixels inside a cuff box become cuff
                    var u = new Vector2Int((int)((i % w) * ux), (int)((h - 1 - i / w) * vy));
                    target = Pad;
                    foreach (var b in CuffBoxes)
                    {
                        if (b.Contains(u))
                        {
                            target = Cuff;
                            break;
                        }
                    }
                }
                // k keeps the original shading: the pixel's mean over its region's base mean,
                // clamped to ±15%. A pad pixel with mean 100 gives 100/70.33 ≈ 1.42, clamped to
                // 1.15, so Pad becomes (66,69,75) after truncation.
                float k = Mathf.Clamp((o.r + o.g + o.b) / 3f / ol, 0.85f, 1.15f);
                orig[i] = new Color32(
                    (byte)Mathf.Min(255, target.r * k),
                    (byte)Mathf.Min(255, target.g * k),
                    (byte)Mathf.Min(255, target.b * k), o.a);
            }

            // Apply uploads the edits; the source texture itself is left unchanged.
            t.SetPixels32(orig);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Returns 0 for sleeve, 1 for glove, 2 for pad or -1 for keep, and sets baseLum to the
        /// mean of that region's base colour. The glove range is tested before the pad range, so
        /// overlapping pixels such as (95,67,55) count as glove.
        /// </summary>
        private static int Classify(int r, int g, int b, out float baseLum)
        {
            // exact baked colour ranges
            if (r > 215 && g > 205 && b < 165)
            {
                baseLum = (250 + 242 + 140) / 3f;
                return 0;
            }
            if (r >= 94 && r <= 104 && g >= 66 && g <= 78 && b >= 54 && b <= 70)
            {
                baseLum = 77;
                return 1;
            }
            if (r >= 84 && r < 96 && g >= 58 && g < 70 && b >= 48 && b < 62)
            {
                baseLum = (91 + 65 + 55) / 3f;
                return 2;
            }
            // everything near neutral-dark stays
            baseLum = 1;
            if (r < 60 && g < 60 && b < 60)
            {
                return -1;
            }
            // otherwise nearest of the three base colours
            // (sleeve 250,242,140 vs glove 99,72,60 vs pad 91,65,55)
            int s = Sq(r - 250, g - 242, b - 140);
            int gl = Sq(r - 99, g - 72, b - 60);
            int p = Sq(r - 91, g - 65, b - 55);
            // The nearest base is chosen by squared RGB distance, and ties favour sleeve and then
            // glove.
            if (s <= gl && s <= p)
            {
                baseLum = (250 + 242 + 140) / 3f;
                return 0;
            }
            if (gl <= p)
            {
                baseLum = 77;
                return 1;
            }
            baseLum = (91 + 65 + 55) / 3f;
            return 2;
        }

        private static int Sq(int a, int b, int c) => a * a + b * b + c * c;

        /// <summary>
        /// Textures loaded by the game are usually not CPU-readable, so the texture is blitted into
        /// a temporary sRGB render target and read back. ReadPixels reads from
        /// RenderTexture.active, which is why active is swapped and then restored. The copy has
        /// mipmaps, which Apply regenerates.
        /// </summary>
        private static Texture2D Readable(Texture t)
        {
            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var r = new Texture2D(t.width, t.height, TextureFormat.RGBA32, true);
            r.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            r.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return r;
        }

        /// <summary>
        /// Keeps texture-type shader properties whose assigned value is a Texture2D wider than 4
        /// pixels. Unset slots, other texture kinds and tiny textures are excluded.
        /// </summary>
        private static List<string> TextureProps(Material m)
        {
            var names = new List<string>();
            var sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) == ShaderPropertyType.Texture && m.GetTexture(sh.GetPropertyName(i)) != null
                    && m.GetTexture(sh.GetPropertyName(i)) is Texture2D t2 && t2.width > 4)
                {
                    names.Add(sh.GetPropertyName(i));
                }
            }
            return names;
        }

        /// <summary>
        /// Writes one log line per shader property, formatted by its type. Each assigned texture is
        /// also saved as dump/arms_&lt;property&gt;.png.
        /// </summary>
        private static void Dump(Material m)
        {
            var dir = System.IO.Path.Combine(Dir, "dump");
            System.IO.Directory.CreateDirectory(dir);
            var log = new StringBuilder("Arms material " + m.name + ", shader " + m.shader.name + ":");
            var sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string n = sh.GetPropertyName(i);
                switch (sh.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        log.Append($"\n  {n} = color {m.GetColor(n)}");
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        log.Append($"\n  {n} = {m.GetFloat(n)}");
                        break;
                    case ShaderPropertyType.Vector:
                        log.Append($"\n  {n} = {m.GetVector(n)}");
                        break;
                    case ShaderPropertyType.Texture:
                        var t = m.GetTexture(n);
                        log.Append($"\n  {n} = texture {(t != null ? t.name + " " + t.width + "x" + t.height : "none")}");
                        if (t != null)
                        {
                            Save(t, System.IO.Path.Combine(dir, "arms_" + n + ".png"));
                        }
                        break;
                }
            }
            Plugin.Log.LogInfo(log.ToString());
        }

        // Rasterises the mesh's UV triangles into a white-on-black 512x512 mask
        private static void UvMask(Mesh m, string path)
        {
            try
            {
                // UVs in the 0–1 range are scaled to pixels, and row y is written directly, so the
                // bottom image row is v = 0, matching Texture2D's bottom-up layout.
                var uv = m.uv;
                var tris = m.triangles;
                const int W = 512;
                var pix = new Color32[W * W];
                for (int i = 0; i < pix.Length; i++)
                {
                    pix[i] = new Color32(0, 0, 0, 255);
                }
                for (int t = 0; t < tris.Length; t += 3)
                {
                    Vector2 a = uv[tris[t]] * W, b = uv[tris[t + 1]] * W, c = uv[tris[t + 2]] * W;
                    // The triangle's bounding box is clamped to the image, so UVs outside 0–1 are
                    // only partly drawn.
                    int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                    int maxX = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                    int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                    int maxY = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            var p = new Vector2(x + 0.5f, y + 0.5f);
                            float d1 = Edge(a, b, p), d2 = Edge(b, c, p), d3 = Edge(c, a, p);
                            // A pixel centre is inside when the three edge signs never disagree.
                            // This works for either winding and includes points exactly on an
                            // edge.
                            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
                            if (!(neg && pos))
                            {
                                pix[y * W + x] = new Color32(255, 255, 255, 255);
                            }
                        }
                    }
                }
                var tex = new Texture2D(W, W, TextureFormat.RGBA32, false);
                tex.SetPixels32(pix);
                tex.Apply();
                System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                // A failing mesh only logs a warning, so the other mask and the rest of Run still
                // go ahead.
                Plugin.Log.LogWarning($"Arms: UV mask {m.name}: {e.Message}");
            }
        }

        /// <summary>
        /// Computes the 2D cross product of a→b and a→p, whose sign tells which side of the edge p
        /// lies on.
        /// </summary>
        private static float Edge(Vector2 a, Vector2 b, Vector2 p)
            => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);

        /// <summary>
        /// Uses the same blit-and-read approach as Readable, with the default render-texture colour
        /// space and no mipmaps. It writes a PNG and then destroys the temporary copy.
        /// </summary>
        private static void Save(Texture t, string path)
        {
            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var r = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            r.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            r.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            System.IO.File.WriteAllBytes(path, r.EncodeToPNG());
            UnityEngine.Object.Destroy(r);
        }
    }
}
