// Stand-in for TextMeshPro (TMPro): text components that keep what the plugin writes to them.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, BottomLeft = 1025 }
    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 16f, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public bool richText = true, enableAutoSizing;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
