// Stand-in for TextMesh Pro (TMPro): a plain host that lets the plug-in's code run. It is not
// TextMesh Pro; a text keeps its markup and settings, and its preferred size is a plain estimate.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_SpriteAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_SpriteAsset defaultSpriteAsset { get; } = new TMP_SpriteAsset { name = "Default Sprite Asset" };
    }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514 }

    public class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]+>");

        public TMP_FontAsset font { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }

        public void ForceMeshUpdate() { }

        /// <summary>Each character half the font size wide, wrapped at width; lines 1.2 times the font size.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = (richText ? Tags.Replace(text ?? "", "") : text ?? "").Split('\n');
            float perLine = Math.Max(1f, (float)Math.Floor(width / (fontSize * 0.5f)));
            int count = lines.Sum(l => enableWordWrapping ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1);
            float longest = lines.Max(l => l.Length) * fontSize * 0.5f;
            return new Vector2(Math.Min(width, longest), count * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
