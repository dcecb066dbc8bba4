// Stand-in for Unity UI (UnityEngine.UI): Graphic, RawImage and Image.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RawImage : Graphic
    {
        public Texture? texture { get; set; }

        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// Unlike Unity's Image, this has no sprite or fill settings.
    /// </summary>
    public class Image : Graphic
    {
    }
}
