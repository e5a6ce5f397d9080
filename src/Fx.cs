using System.Collections.Generic;
using System.IO;
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// Sprite-sheet effects and sounds from the assets folder. Each sheet is
    /// one strip of square frames laid out across the width of the image.
    /// </summary>
    static class Fx
    {
        /// <summary>
        /// Each name is a file in the assets folder without its ".png" or ".wav" ending.
        /// </summary>
        public const string Burst = "fx_burst";
        public const string Spark = "fx_spark";
        public const string Halo  = "fx_halo";
        public const string Lines = "fx_lines";
        public const string Golden = "fx_golden";
        public const string Wave = "fx_wave";

        static readonly Dictionary<string, Sprite[]> sheets = new Dictionary<string, Sprite[]>();
        static Material material;

        /// <summary>Whether effect cards are drawn at all.</summary>
        public static bool Visible = true;

        /// <summary>
        /// White leaves the sheet's own colours unchanged, because the renderer multiplies by this
        /// tint.
        /// </summary>
        public static readonly Color Gold = Color.white;
        public static readonly Color Pale = new Color(0.8f, 0.88f, 1f, 1f);

        /// <summary>
        /// Loaded once per sheet name and cached. Example: a 512x64 strip gives 8 frames of 64x64;
        /// pixels past the last whole square are not used.
        /// </summary>
        public static Sprite[] Frames(string sheet)
        {
            if (sheets.TryGetValue(sheet, out var f)) return f;
            var tex = Assets.LoadTexture(sheet + ".png");
            // Point filtering keeps pixel edges hard; Clamp stops the first and last frames
            // sampling the far end of the strip.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            int h = tex.height, n = tex.width / h;
            f = new Sprite[n];
            for (int i = 0; i < n; i++)
                f[i] = Sprite.Create(tex, new Rect(i * h, 0, h, h), new Vector2(0.5f, 0.5f), h, 0, SpriteMeshType.FullRect);
            sheets[sheet] = f;
            return f;
        }

        // One material shared by every card; the shader's name is logged so a
        // missing one shows up.
        static Material Material
        {
            get
            {
                if (material != null) return material;
                // With neither shader found nothing is cached, so the search and its log line run
                // again on the next spawn.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                Plugin.Log.LogInfo("Fx shader: " + (sh != null ? sh.name : "(sprite renderer default)"));
                if (sh != null) material = new Material(sh);
                return material;
            }
        }

        public static FxSprite Spawn(string sheet, Vector3 pos, float size, float fps,
                                     float life, Color? color = null, Transform parent = null,
                                     Renderer layerFrom = null, bool loop = true)
        {
            var go = new GameObject("SBR_Fx_" + sheet);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var sr = go.AddComponent<SpriteRenderer>();
            if (Material != null) sr.sharedMaterial = Material;
            sr.color = color ?? Color.white;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
            // Copying layer and rendering layer mask lets the card be drawn by whatever draws that
            // renderer.
            if (layerFrom != null)
            {
                go.layer = layerFrom.gameObject.layer;
                sr.renderingLayerMask = layerFrom.renderingLayerMask;
            }
            var f = go.AddComponent<FxSprite>();
            f.Init(Frames(sheet), size, fps, life, loop);
            return f;
        }

        /// <summary>The bloom at a point: plays through once, with sparks thrown off.</summary>
        public static void BurstAt(Vector3 pos, float size, bool gold = false, Renderer layerFrom = null)
        {
            // 18 fps over a third of a second shows 6 frames; gold throws 6 sparks, pale 3.
            var s = Spawn(Burst, pos, size, 18f, 1f / 3f,
                          gold ? Gold : Pale, null, layerFrom, loop: false);
            s.roll = Random.Range(0f, 360f);
            Sparks(pos, gold ? 6 : 3, size * 4f, layerFrom);
        }

        /// <summary>A flat disc of light pushed outward, played once.</summary>
        public static FxSprite WaveAt(Vector3 pos, float size, Color color, Renderer layerFrom = null)
        {
            // 20 fps for 0.4 s covers 8 frames.
            return Spawn(Wave, pos, size, 20f, 0.4f, color, null, layerFrom, loop: false);
        }

        /// <summary>
        /// The golden glow: plays its start-up frames once, then keeps looping
        /// the rest for its life.
        /// </summary>
        public static FxSprite GoldenAt(Vector3 pos, float size, float life, Renderer layerFrom = null)
        {
            // At 24 fps the 6 start-up frames take a quarter of a second.
            var s = Spawn(Golden, pos, size, 24f, life, Gold, null, layerFrom, loop: true);
            s.loopFrom = 6; // the flickering part, not the start-up frames
            s.roll = Random.Range(-25f, 25f);
            return s;
        }

        /// <summary>Single stars thrown from a point and left to fade.</summary>
        public static void Sparks(Vector3 pos, int count = 3, float speed = 3f, Renderer layerFrom = null)
        {
            for (int i = 0; i < count; i++)
            {
                // Each spark lives 0.2 to 0.4 s and loops its frames for that time.
                var s = Spawn(Spark, pos, 0.05f, 12f, Random.Range(0.2f, 0.4f),
                              Gold, null, layerFrom, loop: true);
                // A random direction in 3D at 40 to 100 percent of the given speed.
                s.velocity = Random.onUnitSphere * speed * Random.Range(0.4f, 1f);
                s.drag = 4f;
            }
        }


        // ---------------------------------------------------------- sound

        static AudioClip bounce;

        public static void PlayBounce(Vector3 pos, float volume = 0.6f)
        {
            // The object cast compares the reference alone. A failed load leaves it null, so
            // loading is tried again on the next call.
            if ((object)bounce == null) bounce = LoadWav("ball_bounce.wav");
            if (bounce != null) AudioSource.PlayClipAtPoint(bounce, pos, volume);
        }

        /// <summary>A clip from the assets folder, by its file name.</summary>
        public static AudioClip LoadSound(string name) { return LoadWav(name); }

        static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

        /// <summary>A clip from the assets folder by name, kept once loaded; null when there is no such file.</summary>
        public static AudioClip Clip(string name)
        {
            // A missing file is cached as null too, so each name is looked up on disk once.
            if (!sounds.TryGetValue(name, out var c))
            {
                try
                {
                    // Checking first means a missing optional sound is not logged as a warning by
                    // LoadWav.
                    c = File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Fx).Assembly.Location), "assets", name + ".wav"))
                        ? LoadWav(name + ".wav") : null;
                }
                catch { c = null; }
                sounds[name] = c;
            }
            return c;
        }

        /// <summary>
        /// Plays a clip, or the fallback when it is missing, at the game camera
        /// with the stand volume applied. Returns the clip's length, or 0 when
        /// nothing was played.
        /// </summary>
        public static float Sound(string name, float volume = 0.6f, string fallback = null)
        {
            var clip = Clip(name) ?? (fallback != null ? Clip(fallback) : null);
            Camera cam = StaticInstance<GameManager>.Instance?.currentCamera;
            if (clip == null || cam == null) return 0f;
            AudioSource.PlayClipAtPoint(clip, cam.transform.position, volume * Plugin.StandVolume.Value);
            return clip.length;
        }

        /// <summary>Reads a 16-bit PCM WAV file from the assets folder into a clip; null on any failure.</summary>
        static AudioClip LoadWav(string name)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Fx).Assembly.Location), "assets", name));
                // Fixed offsets of the standard WAV header; this expects the fmt chunk right after
                // the RIFF header. Bits per sample are not read, so data is always taken as
                // 16-bit.
                int channels = System.BitConverter.ToInt16(bytes, 22);
                int rate = System.BitConverter.ToInt32(bytes, 24);
                // Step over the chunks after the RIFF header until the "data" one.
                int at = 12;
                // Each chunk is a 4-byte id, a 4-byte size and its body; a "LIST" chunk of size 26
                // moves the position by 34.
                while (at + 8 <= bytes.Length && System.Text.Encoding.ASCII.GetString(bytes, at, 4) != "data")
                    at += 8 + System.BitConverter.ToInt32(bytes, at + 4);
                // Example: 88200 data bytes give 44100 samples, and in stereo 22050 sample frames.
                int count = System.BitConverter.ToInt32(bytes, at + 4) / 2;
                var samples = new float[count];
                for (int i = 0; i < count; i++)
                    samples[i] = System.BitConverter.ToInt16(bytes, at + 8 + i * 2) / 32768f;
                var clip = AudioClip.Create(name, count / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Sound " + name + ": " + e.Message);
                return null;
            }
        }
    }
}
