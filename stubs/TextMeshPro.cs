// Stand-in for TextMeshPro (TMPro): text components that hold their text and style; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public enum FontStyles { Normal }
    public struct VertexGradient { }
    public class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize, characterSpacing, wordSpacing, lineSpacing;
        public FontStyles fontStyle;
        public Color color;
        public bool enableVertexGradient, raycastTarget = true, richText = true, isRightToLeftText;
        public VertexGradient colorGradient;
        public TextAlignmentOptions alignment;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// isFocused is a settable field here, while TextMeshPro's TMP_InputField exposes it read-only.
    /// </summary>
    public class TMP_InputField : MonoBehaviour { public bool isFocused; }
}
