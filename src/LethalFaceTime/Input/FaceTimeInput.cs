/*
 * Declares two keybind actions, flipping the phone camera and moving the phone preview, each given
 * a default keyboard key and a display name by its attribute.
 */
using LethalCompanyInputUtils.Api;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine.InputSystem;

namespace LethalFaceTime.Input
{
    /// <summary>
    /// The phone-screen keybinds, registered through LethalCompanyInputUtils.
    /// </summary>
    internal sealed class FaceTimeInput : LcInputActions
    {
        [InputAction(KeyboardControl.F, Name = "Flip Phone Camera")]
        public InputAction FlipCamera { get; set; }

        [InputAction(KeyboardControl.R, Name = "Move Phone Preview")]
        public InputAction CyclePreviewCorner { get; set; }
    }
}
