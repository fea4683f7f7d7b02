// Stand-in for TextMesh Pro, the game's text renderer: a text component that keeps its text and
// settings, and the font assets the game has loaded.
using UnityEngine;

namespace Il2CppTMPro
{
    /// <summary>
    /// Imitates TextMesh Pro: the text component only stores its settings.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Midline = 4610, CenterGeoAligned = 8706 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TextMeshPro : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyles fontStyle { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Empty here, whereas TextMesh Pro regenerates the text mesh at once.
        /// </summary>
        public void ForceMeshUpdate() { }

        internal override void Awake()
        {
            if (transform is not RectTransform) gameObject.AddComponent<RectTransform>();
        }
    }
}
