using Scoops.misc;

namespace LethalFaceTime.Bridges;

/// <summary>
/// One reading of a phone's call state. LethalPhones has no call events or call ids, so the
/// rest of the mod compares these readings to notice a call starting, changing or ending.
/// </summary>
internal readonly struct CallSnapshot
{
    public CallSnapshot(PhoneBehavior remotePhone, short remoteNumber, ulong identity)
    {
        IsConnected = true;
        RemotePhone = remotePhone;
        RemoteNumber = remoteNumber;
        Identity = identity;
    }

    /// <summary>True while a call is connected (not merely dialling or ringing).</summary>
    public bool IsConnected { get; }

    /// <summary>The phone at the other end, or null when not connected.</summary>
    public PhoneBehavior? RemotePhone { get; }

    /// <summary>The far phone's number, for the log and for other mods.</summary>
    public short RemoteNumber { get; }

    /// <summary>
    /// Nonzero and the same for as long as one call stays connected, different for the next one
    /// (even between the same two phones), so a redial is seen as a new call. 0 when not connected.
    /// </summary>
    public ulong Identity { get; }
}
