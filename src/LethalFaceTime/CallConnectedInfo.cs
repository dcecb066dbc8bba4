/*
 * Carries a connected call's local phone, the remote phone, the remote number and whether the
 * remote side is a player, as read-only fields of an immutable struct.
 */
namespace LethalFaceTime;

public readonly struct CallConnectedInfo
{
    public readonly Scoops.misc.PlayerPhone LocalPhone;
    public readonly Scoops.misc.PhoneBehavior RemotePhone;
    public readonly short RemoteNumber;
    public readonly bool RemoteIsPlayer;

    internal CallConnectedInfo(
        Scoops.misc.PlayerPhone localPhone,
        Scoops.misc.PhoneBehavior remotePhone,
        short remoteNumber,
        bool remoteIsPlayer)
    {
        LocalPhone = localPhone;
        RemotePhone = remotePhone;
        RemoteNumber = remoteNumber;
        RemoteIsPlayer = remoteIsPlayer;
    }
}
