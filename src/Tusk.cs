using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SulfurBizarre
{
    //The combined Tusk item: all four acts in one, run one at a time. The game's inspect
    //(D-pad down) moves to the next act, after Act 4 back to Act 1.
    internal static class Tusk
    {
        /// <summary>
        /// A private field of EquipmentManager, read by name like fire and alt-fire in
        /// StandRunner; a renamed field fails when this class is first loaded.
        /// </summary>
        static readonly AccessTools.FieldRef<EquipmentManager, InputAction> inspectRef = AccessTools.FieldRefAccess<EquipmentManager, InputAction>("inspectAction");
        //0 to 3 for Acts 1 to 4.
        static int act;
        //The combined item held this frame, set by Show and forgotten by Tick.
        static Weapon shownOn;
        //The stand arm pieces of the last weapon shown, found once per weapon.
        static Weapon armsOf;
        static readonly List<MeshRenderer> arms = new List<MeshRenderer>();

        //The act in use, one of the tusk_act1..tusk_act4 stands.
        public static Stands.Info Current => Stands.ById("tusk_act" + (act + 1));

        //The combined item is held this frame as w: its stand arms show only in Act 4.
        public static void Show(Weapon w)
        {
            shownOn = w;
            ShowArms(w);
        }

        //Runs every frame after Show: inspect while the combined item is held changes act.
        public static void Tick()
        {
            Weapon w = shownOn;
            shownOn = null;
            if (w == null) return;
            var em = StaticInstance<GameManager>.Instance?.EquipmentManager;
            InputAction inspect = em != null ? inspectRef(em) : null;
            if (inspect == null || !inspect.WasPerformedThisFrame()) return;
            act = (act + 1) % 4;
            // The arms change at once; StandRunner takes up the new act on the next frame.
            ShowArms(w);
            Plugin.Log.LogInfo("Tusk: Act " + (act + 1));
        }

        //Switches the weapon's stand arm pieces on in Act 4 and off in Acts 1-3, which fire
        //from the item's own hands.
        static void ShowArms(Weapon w)
        {
            if (w != armsOf)
            {
                armsOf = w;
                arms.Clear();
                foreach (var r in w.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.name.StartsWith("SBR_StandArm_")) arms.Add(r);
            }
            bool on = act == 3;
            foreach (var r in arms)
                if (r != null && r.enabled != on) r.enabled = on;
        }
    }
}
