// Stand-in of the game's assets, built in code: the item and unit databases with their prefabs (the
// first-person arms rig, guns and blades, NPC bodies), calibres and the language file.
using System.Collections.Generic;
using I2.Loc;
using NodeCanvas.BehaviourTrees;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    internal static class Content
    {
        private static Transform holder;
        private static Mesh cube;
        private static Mesh[] armMeshes;
        private static Material hands;
        private static RuntimeAnimatorController armClips;
        internal static GameObject webShreds;

        private static Material Lit(string name, Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            m.color = color;
            return m;
        }

        // The managers that live for the whole session, and the assets they hand out.
        internal static void Boot()
        {
            if (GameManager.Instance != null) return;
            var managers = new GameObject("GameManagers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<GameManager>();
            var loading = managers.AddComponent<AsyncAssetLoading>();
            managers.AddComponent<UI.UIManager>();
            managers.AddComponent<InteractionManager>();
            managers.AddComponent<DevTools.DevToolsManager>();

            // Prefabs wait, inactive, under one holder.
            var h = new GameObject("GamePrefabs");
            h.SetActive(false);
            Object.DontDestroyOnLoad(h);
            holder = h.transform;
            cube = BoxMesh("Cube", new[] { (new Vector3(0f, 0f, -0.5f), new Vector3(0f, 0f, 0.5f), 0.5f) }, new Rect(0f, 0f, 1f, 1f));
            webShreds = Piece("WebShreds", holder, Vector3.zero, new Vector3(1f, 0.05f, 1f), Lit("WebShreds", Color.white)).gameObject;

            float scale = 0.02f;
            for (var c = CaliberTypes.Pistol10mm; c < CaliberTypes.None; c++, scale += 0.006f)
            {
                var cal = ScriptableObject.CreateInstance<CaliberType>();
                cal.name = c.ToString();
                cal.bulletHoleMasks = new[] { new Texture2D(8, 8) };
                cal.bulletScaleRange = new Vector2(scale * 0.7f, c == CaliberTypes.Medium ? 0.06f : scale);
                AssetAccess.calibers[c] = cal;
            }

            loading.itemDatabase = new ItemDatabase(Items());
            loading.unitDatabase = new UnitDatabase(Units());
        }

        private static List<ItemDefinition> Items()
        {
            var gun = Lit("Gun", new Color(0.15f, 0.15f, 0.17f));
            var blade = Lit("Blade", new Color(0.8f, 0.82f, 0.85f));
            var pistols = Weapon("Weapon_StarAndWitness", "Star and Witness", "Two pistols, one for each hand.", WeaponTypes.Gun, DamageTypes.Piercing, 35f, 6f, 24f, new Vector2Int(2, 2));
            pistols.caliber = CaliberTypes.Pistol09x19Parabellum;
            pistols.adsEnabled = true;
            var root = Rig(pistols, new Vector3(0f, 0f, 0.02f));
            foreach (var x in new[] { ".R", ".L" })
            {
                var p = Piece("Pistol" + x, Find(root, "Wrist" + x), new Vector3(0f, 0.03f, 0.06f), new Vector3(0.03f, 0.05f, 0.16f), gun);
                Piece("Rounds", p, new Vector3(0f, -0.3f, -0.2f), new Vector3(0.6f, 0.3f, 0.3f), gun).gameObject.AddComponent<CaliberModelVisual>();
            }
            var barrel = new GameObject("Barrel").transform;
            barrel.SetParent(root, false);
            barrel.localPosition = new Vector3(0.14f, -0.14f, 0.48f);
            root.GetComponent<Weapon>().Setup(barrel, GameSounds.Clip("pistol_shot"));

            var sai = Weapon("Weapon_Sai", "Sai", "A pair of short tridents: quick stabs, a sure block.", WeaponTypes.Melee, DamageTypes.Piercing, 60f, 0f, 0f, new Vector2Int(1, 2));
            sai.meleeReach = 2f;
            root = Rig(sai, new Vector3(0f, -0.01f, 0f));
            foreach (var x in new[] { ".R", ".L" })
                Piece("Sai" + x, Find(root, "Wrist" + x), new Vector3(0f, 0f, 0.2f), new Vector3(0.015f, 0.015f, 0.3f), blade);

            var katana = Weapon("Weapon_Katana", "Katana", "A long blade with a long reach.", WeaponTypes.Melee, DamageTypes.Default, 90f, 0f, 0f, new Vector2Int(1, 4));
            katana.meleeReach = 2.6f;
            katana.blockShare = 0.75f;
            root = Rig(katana, new Vector3(0.02f, -0.02f, 0f));
            Piece("Katana", Find(root, "Wrist.R"), new Vector3(0f, 0.05f, 0.45f), new Vector3(0.02f, 0.04f, 0.8f), blade);

            var shoes = Item("Trinket_DoubleJumpShoes", "Double Jump Shoes", "Jump once more in the air.", new Vector2Int(2, 2));
            shoes.modifiersOnEquipNew.Add(new AttributeModifier { attribute = EntityAttributes.JumpHeightCount, value = 1f });
            var ration = Item("Consumable_Ration", "Ration", "Restores 30 health.", new Vector2Int(1, 1));
            ration.healOnConsume = 30f;
            ration.useSound = GameSounds.Clip("eat");
            var old = Weapon("Weapon_OldRevolver", "Old Revolver", "No longer made.", WeaponTypes.Gun, DamageTypes.Piercing, 40f, 2f, 6f, new Vector2Int(2, 1));
            old.deprecated = true;
            old.includedInSpawnAllItems = false;
            var watch = Item("Trinket_PocketWatch", "Pocket Watch", "It still ticks.", new Vector2Int(1, 1));

            // Database order is id order (ItemIds).
            var list = new List<ItemDefinition> { pistols, sai, katana, shoes, ration, old, watch };
            for (int i = 0; i < list.Count; i++)
            {
                list[i].id = new ItemId((ushort)(i + 1));
                LocalizationManager.Terms["Items/" + list[i].name] = list[i].displayName;
                LocalizationManager.Terms["Items/" + list[i].name + "_description"] = list[i].description;
            }
            return list;
        }

        private static T Define<T>(string name, string display, string description, Vector2Int size) where T : ItemDefinition
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = name;
            d.displayName = display;
            d.description = description;
            d.hasCustomDescription = true;
            d.inventorySize = size;
            return d;
        }

        private static ItemDefinition Item(string name, string display, string description, Vector2Int size)
        {
            return Define<ItemDefinition>(name, display, description, size);
        }

        private static WeaponSO Weapon(string name, string display, string description, WeaponTypes type, DamageTypes damageType,
            float damage, float fireRate, float magazine, Vector2Int size)
        {
            var w = Define<WeaponSO>(name, display, description, size);
            w.weaponType = type;
            w.slotType = type == WeaponTypes.Melee ? InventorySlot.Melee : InventorySlot.Weapon;
            w.damageType = damageType;
            w.baseAttributes.Add(new ItemAttributeContainer { attribute = ItemAttributes.Damage, value = damage });
            w.baseAttributes.Add(new ItemAttributeContainer { attribute = ItemAttributes.FireRate, value = fireRate });
            w.baseAttributes.Add(new ItemAttributeContainer { attribute = ItemAttributes.MagazineSize, value = magazine });
            return w;
        }

        private static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static Transform Piece(string name, Transform parent, Vector3 at, Vector3 size, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        // ---- the first-person arms: every held item's prefab carries its own copy of the rig

        private static Transform Bone(string name, Transform parent, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        // One arm, s = 1 right, -1 left: upper arm, forearm, wrist, then the thumb and finger joints.
        private static List<Transform> Arm(Transform rootBone, float s, string x)
        {
            var upper = Bone("UpperArm" + x, rootBone, new Vector3(0.2f * s, 0.15f, 0.05f));
            var fore = Bone("ForeArm" + x, upper, new Vector3(0.02f * s, 0f, 0.25f));
            var wrist = Bone("Wrist" + x, fore, new Vector3(-0.08f * s, 0.13f, 0.24f));
            var bones = new List<Transform> { upper, fore, wrist };
            var thumb = Bone("Thumb.01" + x, wrist, new Vector3(-0.03f * s, -0.015f, 0.025f));
            bones.Add(thumb);
            bones.Add(Bone("Thumb.02" + x, thumb, new Vector3(-0.012f * s, -0.005f, 0.03f)));
            string[] fingers = { "Index", "Middle", "Ring", "Little" };
            float[] across = { -0.022f, -0.005f, 0.012f, 0.027f };
            for (int f = 0; f < 4; f++)
            {
                var j1 = Bone(fingers[f] + ".01" + x, wrist, new Vector3(across[f] * s, 0f, 0.075f));
                var j2 = Bone(fingers[f] + ".02" + x, j1, new Vector3(0f, -0.008f, 0.035f));
                bones.Add(j1);
                bones.Add(j2);
                bones.Add(Bone(fingers[f] + ".03" + x, j2, new Vector3(0f, -0.008f, 0.025f)));
            }
            return bones;
        }

        // A weapon prefab with the arms rig, its skinned arm and hand meshes and its animator.
        private static Transform Rig(WeaponSO def, Vector3 offset)
        {
            var root = new GameObject(def.name);
            root.transform.SetParent(holder, false);
            def.prefab = root;
            var weapon = root.AddComponent<Weapon>();
            weapon.SetDefinition(def);
            weapon.weaponOffset = offset;
            var armature = Bone("Armature", root.transform, Vector3.zero);
            var rootBone = Bone("RootBone", armature, new Vector3(0f, -0.45f, -0.2f));
            var sides = new[] { Arm(rootBone, 1f, ".R"), Arm(rootBone, -1f, ".L") };
            if (armMeshes == null) BuildArms(sides);
            string[] names = { "Arm.R", "Hand.R", "Arm.L", "Hand.L" };
            for (int i = 0; i < 4; i++)
            {
                var bones = sides[i / 2];
                var go = new GameObject(names[i]);
                go.transform.SetParent(root.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = armMeshes[i];
                smr.sharedMaterial = hands;
                smr.rootBone = rootBone;
                smr.bones = i % 2 == 0 ? bones.GetRange(0, 2).ToArray() : bones.GetRange(2, bones.Count - 2).ToArray();
            }
            root.AddComponent<Animator>().runtimeAnimatorController = armClips;
            return root.transform;
        }

        // The shared meshes (bind poses from the first rig, built at the origin), hands material and clips.
        private static void BuildArms(List<Transform>[] sides)
        {
            var tex = new Texture2D(64, 16) { name = "T_Hands_BaseMap" };
            var px = new Color32[64 * 16];
            for (int i = 0; i < px.Length; i++)
            {
                int x = i % 64;
                px[i] = i / 64 % 8 == 0 ? new Color32(20, 20, 22, 255)
                    : x < 32 ? new Color32(250, 242, 140, 255) : x < 51 ? new Color32(99, 72, 60, 255) : new Color32(91, 65, 55, 255);
            }
            tex.SetPixels32(px);
            tex.Apply();
            hands = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Hands" };
            hands.SetTexture("_BaseMap", tex);

            armMeshes = new Mesh[4];
            for (int s = 0; s < 2; s++)
            {
                var b = sides[s];
                string x = s == 0 ? ".R" : ".L";
                armMeshes[s * 2] = BoxMesh("Arm" + x, new[]
                {
                    (b[0].position, b[1].position, 0.045f), (b[1].position, b[2].position, 0.035f),
                }, new Rect(0f, 0f, 0.5f, 1f));
                var hand = new List<(Vector3, Vector3, float)> { (b[2].position, b[8].position, 0.03f) };
                for (int j = 3; j < b.Count; j++)
                {
                    bool tip = j == 4 || (j > 4 && (j - 5) % 3 == 2);
                    Vector3 end = tip ? b[j].position + (b[j].position - b[j].parent.position).normalized * 0.02f : b[j + 1].position;
                    hand.Add((b[j].position, end, 0.009f));
                }
                armMeshes[s * 2 + 1] = BoxMesh("Hand" + x, hand.ToArray(), new Rect(0.5f, 0f, 0.5f, 1f));
                var arm = b.GetRange(0, 2);
                var rest = b.GetRange(2, b.Count - 2);
                armMeshes[s * 2].bindposes = arm.ConvertAll(t => t.worldToLocalMatrix).ToArray();
                armMeshes[s * 2 + 1].bindposes = rest.ConvertAll(t => t.worldToLocalMatrix).ToArray();
            }

            // Clips key bones by name, from their rest pose.
            Vector3 rootRest = sides[0][0].parent.localPosition;
            var wristR = sides[0][2].localPosition;
            var wristL = sides[1][2].localPosition;
            var still = Quaternion.identity;
            var idle = Clip("Idle");
            idle.SetBoneKeys("RootBone", new[] { 0f, 1f, 2f }, new[] { rootRest, rootRest + new Vector3(0f, 0.006f, 0f), rootRest }, null);
            idle.SetBoneKeys("Wrist.R", new[] { 0f, 2f }, new[] { wristR, wristR }, new[] { still, still });
            idle.SetBoneKeys("Wrist.L", new[] { 0f, 2f }, new[] { wristL, wristL }, new[] { still, still });
            var ads = Clip("IdleADS");
            Vector3 raised = rootRest + new Vector3(0f, 0.05f, 0.03f);
            ads.SetBoneKeys("RootBone", new[] { 0f, 1f }, new[] { raised, raised }, null);
            ads.SetBoneKeys("Wrist.R", new[] { 0f, 1f }, null, new[] { Quaternion.Euler(0f, -8f, 0f), Quaternion.Euler(0f, -8f, 0f) });
            ads.SetBoneKeys("Wrist.L", new[] { 0f, 1f }, null, new[] { Quaternion.Euler(0f, 8f, 0f), Quaternion.Euler(0f, 8f, 0f) });
            var kick = new[] { still, Quaternion.Euler(-25f, 0f, 0f), still };
            var fireL = Clip("FireLeft");
            fireL.SetBoneKeys("Wrist.L", new[] { 0f, 0.05f, 0.25f }, null, kick);
            var fireR = Clip("FireRight");
            fireR.SetBoneKeys("Wrist.R", new[] { 0f, 0.05f, 0.25f }, null, kick);
            var inspect = Clip("Inspect");
            var turned = Quaternion.Euler(0f, 0f, -80f);
            inspect.SetBoneKeys("Wrist.R", new[] { 0f, 0.5f, 1f, 1.5f }, null, new[] { still, turned, turned, still });
            armClips = new RuntimeAnimatorController { name = "Arms", animationClips = new[] { idle, ads, fireL, fireR, inspect } };
        }

        private static AnimationClip Clip(string name)
        {
            return new AnimationClip { name = name };
        }

        // Boxes around segments (a, b, half width), each face mapped to the uv rect.
        private static Mesh BoxMesh(string name, (Vector3 a, Vector3 b, float w)[] segments, Rect r)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            int[] faces = { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 };
            var corners = new Vector3[8];
            foreach (var (a, b, w) in segments)
            {
                Vector3 d = (b - a).normalized;
                Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) > 0.9f ? Vector3.right : Vector3.up).normalized * w;
                Vector3 s = Vector3.Cross(d, u).normalized * w;
                for (int i = 0; i < 8; i++) corners[i] = ((i & 4) != 0 ? b : a) + ((i & 1) != 0 ? u : -u) + ((i & 2) != 0 ? s : -s);
                for (int f = 0; f < faces.Length; f += 4)
                {
                    int n = v.Count;
                    for (int k = 0; k < 4; k++)
                    {
                        v.Add(corners[faces[f + k]]);
                        uv.Add(new Vector2(k == 1 || k == 2 ? r.x + r.width : r.x, k >= 2 ? r.y + r.height : r.y));
                    }
                    tris.AddRange(new[] { n, n + 1, n + 2, n, n + 2, n + 3 });
                }
            }
            var m = new Mesh { name = name };
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = tris.ToArray();
            m.RecalculateNormals();
            return m;
        }

        // ---- units

        private static List<UnitSO> Units()
        {
            return new List<UnitSO>
            {
                Unit("Villager", FactionIds.NONE, 120f, 1f, new Color(0.6f, 0.5f, 0.4f), 0f),
                Unit("CorruptedSoldier", FactionIds.GRAY_SOLDIER, 400f, 1f, new Color(0.45f, 0.47f, 0.5f), 10f),
                Unit("CaveSpider", FactionIds.CRITTER, 150f, 0.5f, new Color(0.2f, 0.15f, 0.1f), 6f),
                Unit("CondemnedGrunter", FactionIds.GRUNTER, 600f, 1.2f, new Color(0.4f, 0.25f, 0.2f), 15f),
            };
        }

        // An NPC prefab: hit parts (head and arms come off), an animator, a rigidbody and a behaviour
        // tree that stays off until the unit is activated.
        private static UnitSO Unit(string name, FactionIds faction, float health, float size, Color color, float hit)
        {
            var root = new GameObject(name);
            root.transform.SetParent(holder, false);
            var npc = root.AddComponent<Npc>();
            npc.maxHealth = health;
            npc.attackDamage = hit;
            npc.IsProtectedNpc = faction == FactionIds.NONE;
            npc.Rigidbody = root.AddComponent<Rigidbody>();
            npc.Rigidbody.mass = 80f * size;
            npc.animator = root.AddComponent<Animator>();
            root.AddComponent<BehaviourTreeOwner>().enabled = false;
            var mat = Lit(name, color);
            Part(npc, "Legs", new Vector3(0f, 0.45f, 0f) * size, new Vector3(0.4f, 0.9f, 0.3f) * size, false, 1f, mat);
            Part(npc, "Body", new Vector3(0f, 1.2f, 0f) * size, new Vector3(0.5f, 0.6f, 0.3f) * size, false, 1f, mat);
            Part(npc, "Head", new Vector3(0f, 1.65f, 0f) * size, new Vector3(0.25f, 0.25f, 0.25f) * size, true, 1.5f, mat);
            Part(npc, "Arm.L", new Vector3(-0.35f, 1.2f, 0f) * size, new Vector3(0.15f, 0.6f, 0.15f) * size, true, 1f, mat);
            Part(npc, "Arm.R", new Vector3(0.35f, 1.2f, 0f) * size, new Vector3(0.15f, 0.6f, 0.15f) * size, true, 1f, mat);
            var so = ScriptableObject.CreateInstance<UnitSO>();
            so.name = name;
            so.factionId = faction;
            so.prefab = root;
            return so;
        }

        private static void Part(Npc npc, string name, Vector3 at, Vector3 size, bool sheds, float multiplier, Material mat)
        {
            var t = Piece(name, npc.transform, at, size, mat);
            t.gameObject.AddComponent<BoxCollider>();
            var h = t.gameObject.AddComponent<Hitmesh>();
            h.owner = npc;
            h.disableOnHit = sheds;
            h.damageMultiplier = multiplier;
        }

        // A plain box in the level, on the given layer.
        internal static GameObject Block(string name, Vector3 at, Vector3 size, int layer, Color color)
        {
            var t = Piece(name, null, at, size, Lit(name, color));
            t.gameObject.layer = layer;
            t.gameObject.AddComponent<BoxCollider>();
            return t.gameObject;
        }
    }
}
