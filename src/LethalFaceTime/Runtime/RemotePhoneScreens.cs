using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalFaceTime.Bridges;
using Scoops.misc;
using UnityEngine;

namespace LethalFaceTime.Runtime
{
    /// <summary>
    /// Puts a display on the top screen of every OTHER connected player's phone,
    /// so someone on a call can see who else is using FaceTime.
    ///
    /// The list of screens is rebuilt on a 0.5s timer; drawing runs every tick.
    /// </summary>
    internal sealed class RemotePhoneScreens : IDisposable
    {
        // How often the list of connected players, and whether each one is on a call with a
        // phone out, is refreshed. Polling keeps up with joins, leaves and hang-ups without
        // putting the pass on the per-frame budget. Turning "show on other players' phones"
        // off, or leaving a round, removes every display at once — a display that is left
        // behind shows a leftover call and looks like a stuck call.
        private const float RescanInterval = 0.5f;

        private readonly FaceTimeConfig _config;
        private readonly MonoBehaviour _host;
        private readonly FacingSync _facingSync;
        private float _rescanTimer;

        private readonly Dictionary<PlayerControllerB, RemotePhoneScreen> _screens =
            new Dictionary<PlayerControllerB, RemotePhoneScreen>();

        // Reused for rescans and per-frame removals so the hot path does not allocate.
        private readonly List<PlayerControllerB> _stale = new List<PlayerControllerB>();

        public RemotePhoneScreens(FaceTimeConfig config, MonoBehaviour host, FacingSync facingSync)
        {
            _config = config;
            _host = host;
            _facingSync = facingSync;
        }

        public void Tick(float deltaTime)
        {
            // Turning ShowOtherPlayersPhoneScreens off tears every existing screen down; a
            // display that is left behind shows a leftover call and looks like a stuck call.
            if (!_config.ShowOtherPlayersPhoneScreens.Value)
            {
                // Checking the count first means Clear logs only once, not every frame while the
                // setting is off.
                if (_screens.Count > 0)
                    Clear("the setting was turned off");
                return;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null)
            {
                if (_screens.Count > 0)
                    Clear("the round ended");
                return;
            }

            // The timer starts at zero, so the first scan comes only after half a second of ticks.
            // A new call can take up to that long to get a screen.
            _rescanTimer += deltaTime;
            if (_rescanTimer >= RescanInterval)
            {
                // Setting the timer to zero drops any overshoot. With a 0.6s frame, the next scan
                // is still 0.5s later.
                _rescanTimer = 0f;
                Rescan(startOfRound);
            }

            // Drawing comes after the rescan, so a screen built in this tick is drawn in the same
            // tick.
            DrawAll();
        }

        private void Rescan(StartOfRound startOfRound)
        {
            PlayerControllerB local = startOfRound.localPlayerController;

            // Bring in anyone newly on a call with a phone out.
            foreach (PlayerControllerB candidate in startOfRound.allPlayerScripts)
            {
                if (candidate == null || candidate == local || !candidate.isPlayerControlled)
                    continue;
                // Skipping players who already have a screen stops a rebuild from replacing a live
                // screen without disposing it.
                if (_screens.ContainsKey(candidate))
                    continue;

                PlayerPhone phone = LethalPhonesBridge.GetPhoneFor(candidate);
                if (phone == null || !LethalPhonesBridge.ReadCall(phone).IsConnected)
                    continue;

                // A failed build leaves no entry, so the next rescan tries again and logs again
                // every half second while it keeps failing.
                try
                {
                    _screens[candidate] = new RemotePhoneScreen(_config, _host, _facingSync, candidate);
                    Plugin.LogVerbose($"Built a phone screen for {candidate.playerUsername}.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Could not build a remote phone screen: " + ex);
                }
            }

            // Drop anyone who has left, is no longer controlled, or hung up.
            _stale.Clear();
            foreach (KeyValuePair<PlayerControllerB, RemotePhoneScreen> entry in _screens)
            {
                PlayerControllerB player = entry.Key;
                // Unity's == counts a destroyed player as null, so players who left the game are
                // dropped here.
                if (player == null || player == local || !player.isPlayerControlled)
                {
                    _stale.Add(player);
                    continue;
                }

                PlayerPhone phone = LethalPhonesBridge.GetPhoneFor(player);
                if (phone == null || !LethalPhonesBridge.ReadCall(phone).IsConnected)
                    _stale.Add(player);
            }

            // Removal waits until the loop is done, because changing the dictionary during its
            // foreach throws.
            foreach (PlayerControllerB player in _stale)
                Drop(player);
            _stale.Clear();
        }

        private void DrawAll()
        {
            _stale.Clear();
            foreach (KeyValuePair<PlayerControllerB, RemotePhoneScreen> entry in _screens)
            {
                PlayerControllerB player = entry.Key;
                RemotePhoneScreen screen = entry.Value;

                if (player == null)
                {
                    _stale.Add(player);
                    continue;
                }

                PlayerPhone phone = LethalPhonesBridge.GetPhoneFor(player);
                // A hidden screen stays in the dictionary so it can show again without a rebuild.
                // Only Rescan, or Draw returning false, removes it.
                if (!screen.IsVisible(phone))
                {
                    screen.Hide();
                    continue;
                }

                try
                {
                    if (!screen.Draw(phone))
                        _stale.Add(player);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("A remote phone screen threw; dropping it: " + ex);
                    _stale.Add(player);
                }
            }

            foreach (PlayerControllerB player in _stale)
                Drop(player);
            _stale.Clear();
        }

        /// <summary>
        /// Lets every screen reframe itself late in the frame, once movement has settled.
        /// </summary>
        public void LateTick()
        {
            foreach (RemotePhoneScreen screen in _screens.Values)
            {
                try
                {
                    // A failed reframe is only logged and the screen is kept, unlike a failed
                    // Draw.
                    screen.LateTick();
                }
                catch (Exception ex)
                {
                    Plugin.LogVerbose($"A remote phone screen failed to reframe: {ex.Message}");
                }
            }
        }

        private void Drop(PlayerControllerB player)
        {
            // Casting to object tests for a real null reference and skips Unity's destroyed-object
            // check. A destroyed player can still be a key and must be removed here, but a real
            // null key would make TryGetValue throw.
            if ((object)player == null || !_screens.TryGetValue(player, out RemotePhoneScreen screen))
                return;

            _screens.Remove(player);
            try
            {
                screen.Dispose();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Error while removing a remote phone screen: " + ex.Message);
            }
        }

        private void Clear(string reason)
        {
            foreach (RemotePhoneScreen screen in _screens.Values)
            {
                try
                {
                    screen.Dispose();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Error while removing a remote phone screen: " + ex.Message);
                }
            }

            _screens.Clear();
            Plugin.LogVerbose($"Removed every remote phone screen because {reason}.");
        }

        public void Dispose()
        {
            Clear("shutting down");
        }
    }
}
