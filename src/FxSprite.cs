/*
 * Plays one animated, camera-facing card built by Fx.Spawn, which calls Init after adding and
 * colouring the SpriteRenderer. Each LateUpdate ages the card, picks its frame, moves it, scales
 * and fades it, then faces it to the camera. When life is zero or less, the card never destroys
 * itself, never fades and stays at its starting scale.
 */
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// One card of an Fx sheet: steps through its frames, drifts or follows a
    /// transform, scales and fades over its life and turns to face the camera.
    /// </summary>
    class FxSprite : MonoBehaviour
    {
        Sprite[] frames;
        SpriteRenderer sr;
        float fps;
        float life;
        float age;
        float baseSize;
        bool loop;
        Color baseColor;

        public float roll;
        public float rollSpeed;
        public Vector3 velocity;
        public float drag;
        public Transform follow;
        public Vector3 followOffset;
        public int loopFrom;
        public float towardCamera;
        public float endScale = 1f;
        public bool fade = true;
        public bool billboard = true;

        public void Init(Sprite[] f, float size, float fps, float life, bool loop)
        {
            frames = f;
            this.fps = fps;
            this.life = life;
            this.loop = loop;
            baseSize = size;
            sr = GetComponent<SpriteRenderer>();
            // The colour set on the renderer before Init becomes the base that fading works from.
            baseColor = sr.color;
            sr.sprite = frames[0];
            transform.localScale = Vector3.one * size;
        }

        public float Size
        {
            get { return baseSize; }
            set { baseSize = value; }
        }

        public float Fps
        {
            get { return fps; }
            set { fps = value; }
        }

        public Color Color
        {
            get { return baseColor; }
            set { baseColor = value; }
        }

        void LateUpdate()
        {
            // Hidden cards keep ageing, so they still die on time.
            sr.enabled = Fx.Visible;
            float dt = Time.deltaTime;
            age += dt;
            // Once age reaches life, the object is destroyed before anything else this frame.
            if (life > 0f && age >= life)
            {
                Destroy(gameObject);
                return;
            }
            int frame = (int)(age * fps);
            int n = frames.Length;
            // Looping plays every frame once, then repeats from loopFrom: with 10 frames and
            // loopFrom 6, frame 13 maps to 6 + 7 % 4 = 9.
            sr.sprite = frames[!loop ? Mathf.Min(frame, n - 1)
                               : frame < n ? frame
                               : loopFrom + (frame - loopFrom) % Mathf.Max(1, n - loopFrom)];
            float t = life > 0f ? age / life : 0f;
            Camera cam = StaticInstance<GameManager>.Instance?.currentCamera;
            // Following a transform takes priority over velocity for that frame.
            if (follow != null)
            {
                Vector3 at = follow.position + followOffset;
                if (towardCamera > 0f && cam != null)
                    at += (cam.transform.position - at).normalized * towardCamera;
                transform.position = at;
            }
            else if (velocity != Vector3.zero)
            {
                transform.position += velocity * dt;
                // Clamped at zero so a large drag times dt stops the card rather than reversing
                // it.
                velocity *= Mathf.Max(0f, 1f - drag * dt);
            }
            transform.localScale = Vector3.one * (baseSize * Mathf.Lerp(1f, endScale, t));
            Color c = baseColor;
            // Alpha falls as 1 - t², so a card at half its life keeps 0.75 of its alpha.
            if (fade && life > 0f) c.a *= 1f - t * t;
            sr.color = c;
            roll += rollSpeed * dt;
            if (cam != null && billboard)
                transform.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, roll);
        }
    }
}
