// Stand-in for TextMesh Pro's world text component (not the package): it keeps its text and style, gives
// an instanced font material, and measures text with a plain fixed-advance font (advance half the line
// height, line height a tenth of the font size plus line spacing) wrapped word by word at the given width.
using System;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Bottom = 1026 }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshPro : MonoBehaviour
    {
        static Material _font;
        Material _instance;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        // The font's shared material is copied for this text the first time it is asked for, as TextMesh Pro does.
        public Material fontMaterial =>
            _instance ??= new Material(_font ??= new Material(new Shader("TextMeshPro/Distance Field", "_FaceColor", "_MainTex", "_ZTestMode")));

        public void SetText(string sourceText, bool syncTextInputBox = true) => text = sourceText;

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float line = fontSize * 0.1f * (1f + lineSpacing / 100f), advance = fontSize * 0.05f, widest = 0f;
            int lines = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                float at = 0f;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = word.Length * advance, gap = at > 0f ? advance : 0f;
                    if (enableWordWrapping && at > 0f && at + gap + w > width)
                    {
                        lines++;
                        at = w;
                    }
                    else at += gap + w;
                    widest = Math.Max(widest, at);
                }
            }
            return new Vector2(widest, lines * line);
        }
    }
}
