// Stand-in for Unity UI: canvases and the image graphics on them, each with a RectTransform.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        internal override void Awake()
        {
            if (transform is not RectTransform) gameObject.AddComponent<RectTransform>();
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Concrete here, unlike Unity's abstract Graphic, and it adds no CanvasRenderer, only a
    /// RectTransform.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        internal override void Awake()
        {
            if (transform is not RectTransform) gameObject.AddComponent<RectTransform>();
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
