// Stand-in of the libraries the game ships with: its localisation lookup, its NPCs' behaviour trees
// and its camera shake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        // The game's language file: term -> text.
        public static readonly Dictionary<string, string> Terms = new Dictionary<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetTranslation(string Term, out string Translation)
        {
            Translation = null;
            if (string.IsNullOrEmpty(Term)) return false;
            return Terms.TryGetValue(Term, out Translation);
        }
    }
}

namespace NodeCanvas.BehaviourTrees
{
    // An NPC's behaviour tree; the NPC acts only while it is enabled.
    public class BehaviourTreeOwner : MonoBehaviour
    {
    }
}

namespace EZCameraShake
{
    public class CameraShakeInstance
    {
        public float Magnitude, Roughness, FadeIn, FadeOut;
        internal float age;

        public CameraShakeInstance(float magnitude, float roughness, float fadeIn, float fadeOut)
        {
            Magnitude = magnitude;
            Roughness = roughness;
            FadeIn = fadeIn;
            FadeOut = fadeOut;
        }
    }

    public static class CameraShakePresets
    {
        public static CameraShakeInstance Bump => new CameraShakeInstance(2.5f, 4f, 0.1f, 0.75f);
    }

    // Shakes the camera it sits on: its rest place plus noise (magnitude in centimetres) fading in and out.
    public class CameraShaker : MonoBehaviour
    {
        public static CameraShaker Instance;
        public Vector3 RestPositionOffset;
        private readonly List<CameraShakeInstance> shakes = new List<CameraShakeInstance>();

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            RestPositionOffset = transform.localPosition;
        }

        public CameraShakeInstance Shake(CameraShakeInstance shake)
        {
            shakes.Add(shake);
            return shake;
        }

        void Update()
        {
            Vector3 offset = Vector3.zero;
            for (int i = shakes.Count - 1; i >= 0; i--)
            {
                var s = shakes[i];
                s.age += Time.deltaTime;
                if (s.age >= s.FadeIn + s.FadeOut)
                {
                    shakes.RemoveAt(i);
                    continue;
                }
                float k = s.age < s.FadeIn ? s.age / s.FadeIn : 1f - (s.age - s.FadeIn) / s.FadeOut;
                float t = s.age * s.Roughness;
                offset += new Vector3(Mathf.PerlinNoise(t, 0f) - 0.5f, Mathf.PerlinNoise(0f, t) - 0.5f, 0f) * (s.Magnitude * k * 0.01f);
            }
            transform.localPosition = RestPositionOffset + offset;
        }
    }
}
