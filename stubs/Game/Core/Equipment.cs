// Stand-in of the game's equipment manager and walker: the held item, the fire / alt-fire / inspect
// actions read each frame, and the player's walking.
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core
{
    public class EquipmentManager : MonoBehaviour
    {
        public Camera weaponCamera;
        public bool alternativeMeleePressed;
        private InputAction fireAction;
        private InputAction altFireAction;
        private InputAction inspectAction;
        private Holdable current;
        private float nextAttack;
        private float reloadDone = -1f;

        internal void Init(Camera weaponCam, InputAction fire, InputAction altFire, InputAction inspect)
        {
            weaponCamera = weaponCam;
            fireAction = fire;
            altFireAction = altFire;
            inspectAction = inspect;
        }

        public Holdable GetCurrentHoldable()
        {
            return current;
        }

        // Puts the item's model in the hands (under the weapon camera); null or no model empties them.
        public Holdable Equip(ItemDefinition def)
        {
            if (current != null) Destroy(current.gameObject);
            current = null;
            var player = GetComponent<Player>();
            Renderer[] held = new Renderer[0];
            if (def != null && def.prefab != null)
            {
                var go = Instantiate(def.prefab, weaponCamera != null ? weaponCamera.transform : transform);
                go.name = def.prefab.name;
                current = go.GetComponent<Holdable>();
                if (current != null)
                {
                    go.transform.localPosition = current.weaponOffset;
                    go.transform.localRotation = Quaternion.Euler(current.weaponOffsetRotation);
                    current.inventoryItem = new InventoryItem(def, player);
                    if (current is Weapon w) w.iAmmoCurrent = (int)w.Stat(ItemAttributes.MagazineSize);
                }
                held = go.GetComponentsInChildren<Renderer>(true);
            }
            if (player != null) player.activeHoldableRenderers = held;
            nextAttack = 0f;
            reloadDone = -1f;
            return current;
        }

        // Guns fire at their rate and reload when empty; melee weapons swing on a press and block on alt.
        void Update()
        {
            var w = current as Weapon;
            var gm = GameManager.Instance;
            alternativeMeleePressed = false;
            if (w == null || gm == null || gm.gameState != GameState.Game || gm.PlayerUnit == null || !gm.PlayerUnit.IsAlive) return;
            bool fire = fireAction != null && fireAction.IsPressed();
            bool alt = altFireAction != null && altFireAction.IsPressed();
            if (inspectAction != null && inspectAction.WasPerformedThisFrame()) w.Inspect();
            if (w.IsMelee)
            {
                alternativeMeleePressed = alt;
                w.SetBlocking(alt);
                w.meleeHeld = fire ? w.meleeHeld + Time.deltaTime : 0f;
                if (fireAction != null && fireAction.WasPerformedThisFrame() && Time.time >= nextAttack)
                {
                    nextAttack = Time.time + 0.45f;
                    w.MeleeAttack();
                }
                return;
            }
            w.InAlternativeState = alt && w.ItemDefinition != null && w.ItemDefinition.adsEnabled;
            if (w.iAmmoCurrent <= 0)
            {
                if (reloadDone < 0f)
                {
                    reloadDone = Time.time + 1.2f;
                    GameSounds.Play("reload", w.transform.position);
                }
                else if (Time.time >= reloadDone)
                {
                    w.iAmmoCurrent = (int)w.Stat(ItemAttributes.MagazineSize);
                    reloadDone = -1f;
                }
                return;
            }
            if (fire && Time.time >= nextAttack)
            {
                nextAttack = Time.time + 1f / Mathf.Max(0.1f, w.Stat(ItemAttributes.FireRate));
                w.Shoot();
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Movement
{
    // Walks the player with WASD along the view, slowed while caught in a hazard, stopped by walls.
    public class ExtendedAdvancedWalkerController : MonoBehaviour
    {
        public float movementSpeed = 5f;

        void Update()
        {
            var kb = Keyboard.current;
            var gm = GameManager.Instance;
            var player = GetComponent<Player>();
            if (kb == null || gm == null || player == null || gm.gameState != GameState.Game || !player.IsAlive) return;
            float x = (kb[Key.D].isPressed ? 1f : 0f) - (kb[Key.A].isPressed ? 1f : 0f);
            float z = (kb[Key.W].isPressed ? 1f : 0f) - (kb[Key.S].isPressed ? 1f : 0f);
            Vector3 dir = transform.right * x + transform.forward * z;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return;
            float step = movementSpeed * (player.hazards.Count > 0 ? 0.35f : 1f) * Time.deltaTime;
            dir = dir.normalized;
            if (Physics.Raycast(transform.position + Vector3.up * 0.5f, dir, out _, step + 0.3f, gm.geometryMask, QueryTriggerInteraction.Ignore)) return;
            transform.position += dir * step;
        }
    }
}
