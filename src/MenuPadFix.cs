/*
 * Each frame, outside the Game state, this repairs gamepad menu focus once the pad shows intent: a
 * south press, or d-pad or left stick past magnitude 0.5. If the selected object has no
 * Selectable, focus moves to its first active, interactable child Selectable, and a south press
 * also clicks it when it is a Button. If nothing active is selected, it selects the best-scoring
 * on-screen Selectable.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using PerfectRandom.Sulfur.Core;

namespace SulfurBizarre
{
    internal class MenuPadFix : MonoBehaviour
    {
        void Update()
        {
            var pad = Gamepad.current;
            var es = EventSystem.current;
            var gm = StaticInstance<GameManager>.Instance;
            // sqrMagnitude above 0.25 means magnitude above 0.5; a stick at (0.4, 0.4) gives 0.32
            // and counts.
            bool padWantsUi = pad != null && (pad.buttonSouth.wasPressedThisFrame
                || pad.dpad.ReadValue().sqrMagnitude > 0.25f
                || pad.leftStick.ReadValue().sqrMagnitude > 0.25f);

            if (pad == null || es == null) return;
            if (gm != null && gm.gameState == GameState.Game) return; // in-run: leave their PHM

            var current = es.currentSelectedGameObject;
            if (padWantsUi && current != null && current.activeInHierarchy
                && current.GetComponent<Selectable>() == null)
            {
                // captured by an inert graphic: take the best selectable under it
                Selectable pick = null;
                foreach (var s in current.GetComponentsInChildren<Selectable>())
                    if (s.isActiveAndEnabled && s.interactable) { pick = s; break; }
                if (pick != null)
                {
                    es.SetSelectedGameObject(pick.gameObject);
                    // The same press that moved focus also fires the button.
                    if (pad.buttonSouth.wasPressedThisFrame && pick is Button b) b.onClick.Invoke();
                    return;
                }
            }
            if (current != null && current.activeInHierarchy) return; // their PHM is on the job

            // only recover a dead focus when the player actually tried the pad —
            // never do UI navigation (or scroll the list) on a mouse click
            if (!padWantsUi) return;

            // dead focus + live pad: pick the highest-on-screen active selectable
            Selectable best = null;
            float bestScore = float.MinValue;
            foreach (var sel in Selectable.allSelectablesArray)
            {
                if (sel == null || !sel.isActiveAndEnabled || !sel.interactable) continue;
                var rt = sel.transform as RectTransform;
                if (rt == null) continue;
                var canvas = sel.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen conversion.
                var sp = RectTransformUtility.WorldToScreenPoint(
                    canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null,
                    rt.position);
                // Off-screen selectables are never chosen.
                if (sp.x < 0 || sp.y < 0 || sp.x > Screen.width || sp.y > Screen.height) continue;
                // Root sorting order dominates, then height, then leftness; order 1 at y=100
                // scores about 100100 and beats order 0 at y=1000.
                float score = (canvas != null ? canvas.rootCanvas.sortingOrder : 0) * 100000f + sp.y - sp.x * 0.01f;
                if (score > bestScore) { bestScore = score; best = sel; }
            }
            if (best != null) es.SetSelectedGameObject(best.gameObject);
        }
    }
}
