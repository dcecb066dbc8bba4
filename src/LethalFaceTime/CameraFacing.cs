namespace LethalFaceTime;

/// <summary>Which way the far end's camera points. Sent over the network as a byte, so the values are fixed.</summary>
public enum CameraFacing
{
    Front = 0,
    Rear = 1,
}
