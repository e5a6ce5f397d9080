/*
 * Each frame the copy moves by its fixed velocity and shrinks from the scale it had at Init toward
 * 55% of it. When its life reaches zero, its renderers go back to the runner and the object
 * destroys itself.
 */
using UnityEngine;

namespace SulfurBizarre
{
    // A copy that drifts on from where it was placed and shrinks away, handing its
    // borrowed renderers back when it goes.
    internal class Afterimage : MonoBehaviour
    {
        Vector3 vel, scale0;
        float life, life0;
        public StandRunner runner;
        public Renderer[] pieces;

        public void Init(Vector3 offset, Vector3 velocity, float lifetime)
        {
            transform.position += offset;
            vel = velocity;
            life = life0 = lifetime;
            scale0 = transform.localScale;
        }

        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f)
            {
                if (runner != null && pieces != null)
                    foreach (var r in pieces) runner.RemoveFromHoldable(r);
                // Cleared so that OnDestroy, which runs after Destroy, does not pass the same
                // renderers to the runner a second time.
                pieces = null;
                Destroy(gameObject);
                return;
            }
            transform.position += vel * Time.deltaTime;
            // Example: with a lifetime of 2 and 1 second left, life / life0 is 0.5, so the scale
            // is 0.775 of the starting scale.
            transform.localScale = scale0 * Mathf.Lerp(0.55f, 1f, life / life0);
        }

        void OnDestroy()
        {
            if (runner != null && pieces != null)
                foreach (var r in pieces) runner.RemoveFromHoldable(r);
        }
    }
}
