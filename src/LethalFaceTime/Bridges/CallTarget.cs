using GameNetcodeStuff;
using UnityEngine;

namespace LethalFaceTime.Bridges;

/// <summary>
/// Who or what holds the phone at one end of a call: what the camera is aimed at. A player,
/// the ship's switchboard or a creature; <see cref="None"/> when nothing could be resolved.
/// </summary>
internal readonly struct CallTarget
{
    private readonly string? _label;

    private CallTarget(PlayerControllerB? player, Transform? root, Transform? phoneModel, string? label)
    {
        Player = player;
        Root = root;
        PhoneModel = phoneModel;
        _label = label;
    }

    /// <summary>No subject: the phone is missing or gone.</summary>
    public static CallTarget None => default;

    /// <summary>The player holding the phone, or null for the switchboard and creatures.</summary>
    public PlayerControllerB? Player { get; }

    /// <summary>The subject's root: the player's, the switchboard's, or the creature's transform.</summary>
    public Transform? Root { get; }

    /// <summary>The far player's third-person phone model, which a camera can be mounted on; null otherwise.</summary>
    public Transform? PhoneModel { get; }

    /// <summary>False once the subject is destroyed, as well as for <see cref="None"/>.</summary>
    public bool IsValid => Root != null;

    public bool IsPlayer => IsValid && Player != null;

    /// <summary>A held phone's subject: the player, with their third-person phone model.</summary>
    public static CallTarget ForPlayer(PlayerControllerB player, Transform? phoneModel)
    {
        return new CallTarget(player, player.transform, phoneModel, null);
    }

    /// <summary>A subject that is not a player, such as the switchboard or a creature.</summary>
    public static CallTarget ForObject(Transform root, string label)
    {
        return new CallTarget(null, root, null, label);
    }

    /// <summary>For the log: "player &lt;name&gt;", "the switchboard", the creature's name, or "nothing".</summary>
    public string Describe()
    {
        if (!IsValid)
        {
            return "nothing";
        }

        return IsPlayer ? "player " + Player!.playerUsername : _label ?? Root!.name;
    }
}
