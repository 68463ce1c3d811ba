// Stand-in for the Unity engine's UI (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro): canvas
// groups, images and texts kept as values; nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Material : Object { }
    public sealed class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    /// <summary>
    /// Only three alignments, numbered from zero; TextMeshPro's enum has many more, with values
    /// built from horizontal and vertical flags.
    /// </summary>
    public enum TextAlignmentOptions { MidlineLeft, Midline, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public sealed class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public sealed class TMP_SpriteAsset : Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
