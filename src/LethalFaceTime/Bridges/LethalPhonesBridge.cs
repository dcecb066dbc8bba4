using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Scoops.gameobjects;
using Scoops.misc;
using Scoops.service;
using UnityEngine;

namespace LethalFaceTime.Bridges;

/// <summary>
/// The only place the mod reads LethalPhones. Everything here uses the mod's public members, so a
/// change in LethalPhones is fixed in one file, and a failed read is logged and answered with
/// "nothing" instead of breaking the caller.
/// </summary>
internal static class LethalPhonesBridge
{
    /// <summary>What LethalPhones names the phone object it puts on each player.</summary>
    private const string PlayerPhoneObjectName = "PhonePrefab(Clone)";

    private const string SwitchboardScreenName = "SwitchboardScreen";

    private static readonly Dictionary<PlayerControllerB, PlayerPhone> PhonesByPlayer = new();

    /// <summary>Per phone, the far phone of the connected call last seen and the identity given to that call.</summary>
    private static readonly Dictionary<PhoneBehavior, (PhoneBehavior Remote, ulong Identity)> Calls = new();

    private static ulong _lastIdentity;
    private static SwitchboardPhone? _switchboard;

    /// <summary>The local player's phone, or null before LethalPhones has handed one out.</summary>
    public static PlayerPhone? GetLocalPhone()
    {
        PhoneNetworkHandler handler = PhoneNetworkHandler.Instance;
        PlayerPhone? phone = handler != null ? handler.localPhone : null;
        return phone != null ? phone : null;
    }

    /// <summary>
    /// A player's phone. LethalPhones keeps no player-to-phone table, so the answer is searched
    /// for once and cached per player until <see cref="ForgetPhones"/>.
    /// </summary>
    public static PlayerPhone? GetPhoneFor(PlayerControllerB? player)
    {
        if (player == null)
        {
            return null;
        }

        if (PhonesByPlayer.TryGetValue(player, out PlayerPhone cached) && cached != null)
        {
            return cached;
        }

        try
        {
            PlayerPhone? phone = FindPhoneOf(player);
            if (phone != null)
            {
                PhonesByPlayer[player] = phone;
                return phone;
            }
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not look up " + player.playerUsername + "'s phone: " + e.Message);
        }

        return null;
    }

    /// <summary>Whether the phone is raised (open) rather than stowed.</summary>
    public static bool IsPhoneOpen(PlayerPhone? phone)
    {
        return phone != null && phone.toggled;
    }

    /// <summary>
    /// Reads whether the phone is in a connected call, and with whom. LethalPhones has no call id,
    /// so one is made here: drawn when a new connection is first seen, dropped once the phone reads
    /// as not connected, so a redial between the same two phones still counts as a new call.
    /// </summary>
    public static CallSnapshot ReadCall(PhoneBehavior? phone)
    {
        if (phone == null)
        {
            return default;
        }

        try
        {
            PhoneBehavior? remote = phone.IsActive() ? phone.GetCallerPhone() : null;
            if (remote == null)
            {
                Calls.Remove(phone);
                return default;
            }

            if (!Calls.TryGetValue(phone, out (PhoneBehavior Remote, ulong Identity) call) || call.Remote != remote)
            {
                call = (remote, ++_lastIdentity);
                Calls[phone] = call;
            }

            return new CallSnapshot(remote, remote.phoneNumber, call.Identity);
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not read a phone's call state: " + e.Message);
            return default;
        }
    }

    /// <summary>
    /// Who holds the phone: a player (with their third-person phone model), the switchboard, or
    /// a creature (whatever the phone is parented to).
    /// </summary>
    public static CallTarget ResolveTarget(PhoneBehavior? phone)
    {
        if (phone == null)
        {
            return CallTarget.None;
        }

        try
        {
            if (phone is PlayerPhone playerPhone)
            {
                PlayerControllerB player = playerPhone.player;
                if (player == null)
                {
                    return CallTarget.None;
                }

                GameObject model = playerPhone.serverPhoneModel;
                return CallTarget.ForPlayer(player, model != null ? model.transform : null);
            }

            if (phone is SwitchboardPhone)
            {
                return CallTarget.ForObject(phone.transform, "the switchboard");
            }

            Transform holder = phone.transform.parent != null ? phone.transform.parent : phone.transform;
            return CallTarget.ForObject(holder, holder.name);
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not work out who holds a phone: " + e.Message);
            return CallTarget.None;
        }
    }

    /// <summary>The line's interference, 0 (clean) to 1 (no signal); 0 when there is no phone.</summary>
    public static float GetInterference(PhoneBehavior? phone)
    {
        if (phone == null)
        {
            return 0f;
        }

        try
        {
            return Mathf.Clamp01(phone.GetTotalInterference());
        }
        catch (Exception e)
        {
            Plugin.LogVerbose("Could not read a phone's interference: " + e.Message);
            return 0f;
        }
    }

    /// <summary>The ship's switchboard, cached until <see cref="ForgetSwitchboard"/> or until it is destroyed.</summary>
    public static SwitchboardPhone? ResolveSwitchboard()
    {
        if (_switchboard != null)
        {
            return _switchboard;
        }

        PhoneNetworkHandler handler = PhoneNetworkHandler.Instance;
        SwitchboardPhone? switchboard = handler != null ? handler.switchboard : null;
        _switchboard = switchboard != null ? switchboard : null;
        return _switchboard;
    }

    /// <summary>The switchboard's screen object, which holds its canvas; null when it has none.</summary>
    public static Transform? FindSwitchboardScreen(SwitchboardPhone? switchboard)
    {
        if (switchboard == null)
        {
            return null;
        }

        Transform screen = switchboard.transform.Find(SwitchboardScreenName);
        return screen != null ? screen : null;
    }

    /// <summary>The layer of the local first-person handset, so a call camera can leave it out; -1 when there is none.</summary>
    public static int GetLocalHandsetLayer()
    {
        PlayerPhone? phone = GetLocalPhone();
        GameObject? model = phone != null ? phone.localPhoneModel : null;
        return model != null ? model.layer : -1;
    }

    /// <summary>Drops the cached phones and call identities.</summary>
    public static void ForgetPhones()
    {
        PhonesByPlayer.Clear();
        Calls.Clear();
    }

    public static void ForgetSwitchboard()
    {
        _switchboard = null;
    }

    /// <summary>The phone object LethalPhones puts on the player, else a scan of every phone for one held by them.</summary>
    private static PlayerPhone? FindPhoneOf(PlayerControllerB player)
    {
        Transform child = player.transform.Find(PlayerPhoneObjectName);
        PlayerPhone? phone = child != null ? child.GetComponent<PlayerPhone>() : null;
        if (phone != null)
        {
            return phone;
        }

        foreach (PhoneBehavior candidate in PhoneNetworkHandler.allPhoneBehaviors)
        {
            if (candidate is PlayerPhone playerPhone && playerPhone != null && playerPhone.player == player)
            {
                return playerPhone;
            }
        }

        return null;
    }
}
