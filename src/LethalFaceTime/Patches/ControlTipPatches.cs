using System;
using HarmonyLib;
using LethalFaceTime.Bridges;
using LethalFaceTime.Input;
using Scoops.misc;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace LethalFaceTime.Patches
{
    /// <summary>
    /// Adds LethalFaceTime's phone keybinds to the HUD's own control-tip lines instead of a panel of our own.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPhone))]
    internal static class ControlTipPatches
    {
        /// <summary>
        /// What Unity's Input System shows for an action with no binding. It can arrive as part of a LONGER string - GetBindingDisplayString joins the display strings with | - so it is checked with "contains", not as an exact match.
        /// </summary>
        private const string UnboundMarker = "Not-Bound";
        private const int MaxTipLines = 8;
        private static bool _warnedNoRoom;

        [HarmonyPostfix]
        [HarmonyPatch("ToggleActive")]
        private static void ToggleActivePostfix(PlayerPhone __instance, bool active)
        {
            try
            {
                // Tips are added only when the phone opens. Closing it does nothing here.
                if (!active) return;
                // Other players' phones also run ToggleActive. Only the local player's phone adds
                // tips.
                if (__instance != LethalPhonesBridge.GetLocalPhone()) return;
                AddTips();
            }
            catch (Exception e)
            {
                // Caught here so a failure only costs the tips and does not escape into the game's
                // own ToggleActive call.
                Plugin.Log.LogError("LethalFaceTime failed to add its control tips: " + e);
            }
        }

        private static void AddTips()
        {
            FaceTimeInput keybinds = Plugin.Keybinds;
            HUDManager hud = HUDManager.Instance;
            TextMeshProUGUI[] lines = hud != null ? hud.controlTipLines : null;
            if (keybinds == null || lines == null) return;

            string flip = Describe(keybinds.FlipCamera, "Flip Camera");
            string move = Describe(keybinds.CyclePreviewCorner, "Move Preview");
            if (flip == null && move == null) return;

            int free = CountFreeSlots(lines);
            // Both tips go straight in when two lines are free, or when only one tip exists and
            // one line is free. With one free line and two tips, the panel is grown instead, so
            // neither tip is dropped.
            if (free >= 2 || (free >= 1 && (flip == null || move == null)))
            {
                if (flip != null) Write(lines, flip);
                if (move != null) Write(lines, move);
                return;
            }

            // Not enough free lines: add lines to the panel and write into those.
            if (TryGrowTipLines(hud, ref lines))
            {
                if (flip != null) Write(lines, flip);
                // After growing, the flip tip takes the earliest free line. If a line was already
                // free, the new line is still empty for the move tip. If no line was free, flip
                // used the new line, so one more line is grown, still capped at MaxTipLines.
                if (move != null && CountFreeSlots(lines) > 0) Write(lines, move);
                else if (move != null && TryGrowTipLines(hud, ref lines)) Write(lines, move);
                return;
            }

            // No line could be added, but the one free line still takes the first tip.
            if (free == 1) { Write(lines, flip); return; }

            // _warnedNoRoom is static and never reset, so this note is logged at most once per
            // game session, however often the phone is opened.
            if (_warnedNoRoom) return;
            _warnedNoRoom = true;
            Plugin.Log.LogInfo("The HUD's " + lines.Length + " control-tip lines are all in use and a new one could not be added, so LethalFaceTime's keybinds are not shown there. They still work, and are listed under Settings > Keybinds.");
        }

        /// <summary>
        /// The HUD owns an array of text components (HUDManager.controlTipLines), so "adding a control tip" means cloning the last of THOSE
        /// and handing the HUD a longer array.
        /// </summary>
        private static bool TryGrowTipLines(HUDManager hud, ref TextMeshProUGUI[] lines)
        {
            if (lines == null || lines.Length == 0) return false;
            // Each opening that finds no room adds lines, so this cap stops the panel from growing
            // past 8 lines.
            if (lines.Length >= MaxTipLines) return false;   // already at the limit - make no more

            try
            {
                TextMeshProUGUI source = lines[lines.Length - 1];
                if (source == null) return false;
                Transform panel = source.transform.parent;
                if (panel == null) return false;

                // The clone copies the source line's text and active state, which is why the text
                // is cleared and the clone is activated before use.
                GameObject clone = Object.Instantiate(source.gameObject, panel);
                clone.name = "LethalFaceTime.ControlTipLine";
                TextMeshProUGUI added = clone.GetComponent<TextMeshProUGUI>();
                // A clone without the text component is destroyed, so no stray object is left on
                // the panel.
                if (added == null) { Object.Destroy(clone); return false; }

                added.text = string.Empty;
                clone.SetActive(true);
                // Place the new line one step past the last one, at the spacing between the last two.
                if (lines.Length >= 2 && lines[lines.Length - 2] != null)
                {
                    RectTransform latest = source.rectTransform;
                    RectTransform previous = lines[lines.Length - 2].rectTransform;
                    // Example: lines at y = -20 and y = -40 give a step of (0, -20), so the new
                    // line sits at y = -60.
                    Vector2 step = latest.anchoredPosition - previous.anchoredPosition;
                    added.rectTransform.anchoredPosition = latest.anchoredPosition + step;
                }

                TextMeshProUGUI[] grown = new TextMeshProUGUI[lines.Length + 1];
                Array.Copy(lines, grown, lines.Length);
                grown[lines.Length] = added;
                // The longer array is handed to the HUD and also returned through ref, so the
                // caller's next Write can see the new line.
                hud.controlTipLines = grown;
                lines = grown;

                Plugin.LogVerbose("Added a control-tip line for LethalFaceTime's keybinds (now " + grown.Length + ").");
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("Could not add a control-tip line: " + e.Message);
                return false;
            }
        }

        private static void Write(TextMeshProUGUI[] lines, string text)
        {
            // First free line only - never overwrite a tip that is already there.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] == null) continue;
                // Whitespace-only text counts as free, matching CountFreeSlots. If the two rules
                // differed, AddTips could count a line that Write then skips.
                if (string.IsNullOrWhiteSpace(lines[i].text))
                {
                    lines[i].text = text;
                    return;
                }
            }
        }

        private static int CountFreeSlots(TextMeshProUGUI[] lines)
        {
            int free = 0;
            foreach (TextMeshProUGUI line in lines)
                if (line != null && string.IsNullOrWhiteSpace(line.text)) free++;
            return free;
        }

        private static string Describe(InputAction action, string label)
        {
            string key = KeyOf(action);
            // Example: "Flip Camera : [R]". A null key means no tip at all.
            return key == null ? null : label + " : [" + key + "]";
        }

        /// <summary>
        /// The action's display name ("R", "Mouse5"). Unbound actions produce nothing, so no tip is shown for them.
        /// </summary>
        private static string KeyOf(InputAction action)
        {
            if (action == null) return null;
            try
            {
                // The first binding's display string first, then each part of the action's joined display string.
                if (action.bindings.Count > 0)
                {
                    InputBinding binding = action.bindings[0];
                    string own = binding.ToDisplayString();
                    if (IsShowable(own)) return own.Trim();
                }

                // Example: "Not-Bound | Mouse5" splits into two parts, and the trimmed "Mouse5" is
                // returned.
                foreach (string part in action.GetBindingDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions).Split('|'))
                    if (IsShowable(part)) return part.Trim();
                return null;
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("Could not read a keybind's display string: " + e.Message);
                return null;
            }
        }

        /// <summary>A display string worth showing: non-empty, and not the Input System's "Not-Bound" marker.</summary>
        private static bool IsShowable(string display)
        {
            return !string.IsNullOrWhiteSpace(display) && !display.Contains(UnboundMarker);
        }
    }
}
