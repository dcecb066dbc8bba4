namespace LethalFaceTime;

/// <summary>What happens to the phone camera when a call ends. The names are written to the config file by hand.</summary>
public enum TeardownMode
{
    DisableOnly,
    DisableThenDestroyWhenIdle,
    DestroyImmediately,
    Keep,
}
