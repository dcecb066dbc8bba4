namespace LethalFaceTime;

/// <summary>The corners of a screen in ring order, so stepping by one moves to the neighbouring corner.</summary>
public enum ScreenCorner
{
    TopLeft = 0,
    TopRight = 1,
    BottomRight = 2,
    BottomLeft = 3,
}
