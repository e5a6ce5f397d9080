/*
 * Each late update adds elapsed time and places the piece along the straight path by the fraction
 * of its lifetime spent. The trail runs from a quarter of the path behind up to the piece. At the
 * end the renderers go back to the runner once, then the trail object and the piece are destroyed.
 */
using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SulfurBizarre
{
    //Moves a piece from one point to another in its parent's own space over its
    //lifetime, drawing a short trail behind it, then removes itself.
    internal class LocalFlight : MonoBehaviour
    {
        Vector3 a, b;
        float life, t;
        public LineRenderer trail;
        public GameObject trailObject;
        public StandRunner runner;
        public Renderer[] pieces;

        public void Init(Vector3 from, Vector3 to, float lifetime)
        {
            // The floor of 0.01 seconds keeps t / life from dividing by zero or a negative
            // lifetime.
            a = from; b = to; life = Mathf.Max(0.01f, lifetime);
            transform.localPosition = a;
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            if (t >= life)
            {
                Release();
                if (trailObject != null) Destroy(trailObject);
                Destroy(gameObject);
                return;
            }
            float k = Mathf.Clamp01(t / life);
            transform.localPosition = Vector3.Lerp(a, b, k);
            if (trail != null)
            {
                // Example: at k = 0.6 the trail's tail is at the 0.35 point of the path; while k
                // is under 0.25 the tail stays at the start.
                trail.SetPosition(0, Vector3.Lerp(a, b, Mathf.Max(0f, k - 0.25f)));
                trail.SetPosition(1, transform.localPosition);
            }
        }

        void Release()
        {
            if (runner == null || pieces == null) return;
            foreach (var r in pieces) runner.RemoveFromHoldable(r);
            // Nulled so that the OnDestroy call that follows Destroy hands nothing back twice.
            pieces = null;
        }

        void OnDestroy() => Release();
    }
}
