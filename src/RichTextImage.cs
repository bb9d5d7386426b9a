/*
 * Turns TextMesh Pro markup into a texture that an IMGUI caller can draw. The caller calls Request
 * with text, a pixel width and a font size, then calls Update once per frame. On the first Update
 * that finds a game font, Setup builds the hidden camera, canvas and text objects once, and they
 * are kept from then on. The caller then checks Shows for the exact arguments it requested and
 * draws Texture cropped to Uv. Dispose tears down the objects and the render texture.
 */
using System.Linq;
using TMPro;
using UnityEngine;

namespace MT2StartPicker
{
    // Renders TextMesh Pro markup to a texture, because IMGUI cannot draw any of it.
    //
    // The text is one TMP element under a private world-space canvas that a private,
    // disabled orthographic camera renders into a RenderTexture on request.
    //
    // Requests are queued and rendered on the next Update.
    internal sealed class RichTextImage
    {
        /// <summary>
        /// Size is the side of the square texture and the cap on text width and height in pixels;
        /// Layer 31 is the only layer the private camera culls to.
        /// </summary>
        const int Size = 1024, Layer = 31;
        GameObject root; Camera cam; TextMeshProUGUI tmp;
        RenderTexture rt; TMP_FontAsset font; TMP_SpriteAsset sprites;
        /// <summary>
        /// pendingKey stays non-null while a render is waiting; renderedKey holds the key of the
        /// last render, whether it succeeded or failed.
        /// </summary>
        string pendingText, renderedKey, pendingKey;
        float pendingWidth, pendingFontSize;

        public Texture Texture => rt;
        public bool Ready { get; private set; }
        public float PixelWidth { get; private set; }
        public float PixelHeight { get; private set; }

        public void Request(string text, float pixelWidth, float pixelFontSize)
        {
            // Rounding and clamping make nearby widths share one key, e.g. 300.4 and 299.6 both
            // give "…|300|…"; Shows applies the same normalisation so its keys match.
            pixelWidth = Mathf.Min(Mathf.Round(pixelWidth), Size);
            var key = text + "|" + pixelWidth + "|" + pixelFontSize;
            // A request equal to the current or queued one is dropped; a different one overwrites
            // the queue, so only the latest request gets rendered.
            if (key == renderedKey || key == pendingKey) return;
            pendingKey = key; pendingText = text; pendingWidth = pixelWidth; pendingFontSize = pixelFontSize;
            Ready = false;
        }

        /// <summary>
        /// True only once a finished render matches these exact arguments, so the caller never
        /// draws stale text for a new request.
        /// </summary>
        public bool Shows(string text, float pixelWidth, float pixelFontSize)
            => Ready && renderedKey == text + "|" + Mathf.Min(Mathf.Round(pixelWidth), Size) + "|" + pixelFontSize;

        public void Update()
        {
            if (pendingKey == null) return;
            try
            {
                // pendingKey is left set on this early return, so the same request is retried on
                // every later Update.
                if (!Setup()) return;                               // no font before the game's first TMP_Text
                tmp.fontSize = pendingFontSize;
                // The rect is made Size tall so wrapping depends only on the width and no line is
                // cut off before measuring.
                tmp.rectTransform.sizeDelta = new Vector2(pendingWidth, Size);
                tmp.text = pendingText;
                tmp.ForceMeshUpdate();
                // Height is the preferred height rounded up plus two pixels of padding, capped at
                // Size; a preferred 87.3 gives 88 + 2 = 90.
                var h = Mathf.Min(Mathf.Ceil(tmp.GetPreferredValues(pendingText, pendingWidth, 0).y) + 2f, Size);
                // The canvas must rebuild the new mesh before the camera renders, or the texture
                // shows the previous text.
                Canvas.ForceUpdateCanvases();
                cam.Render();
                PixelWidth = pendingWidth; PixelHeight = h;
                renderedKey = pendingKey; Ready = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("rich text render failed: " + e.Message);
                Ready = false;
                // The failed key is stored as rendered so the same request is not retried every
                // frame; Ready stays false, so Shows returns false for it.
                renderedKey = pendingKey;
            }
            pendingKey = null;
        }

        // The text sits in the top left of the Size x Size texture.
        public Rect Uv => new Rect(0, 1f - PixelHeight / Size, PixelWidth / Size, PixelHeight / Size);

        bool Setup()
        {
            if (font == null) FindGameFont();                       // retried every time it fails
            if (font == null) return false;                         // the first TMP_Text has not been built yet
            // After the first build, later calls skip both the font search and the object
            // creation.
            if (root != null) return true;

            root = new GameObject("MT2StartPicker_RichText");
            Object.DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.layer = Layer;
            root.transform.position = new Vector3(0, -20000, 0);

            // ARGB32 keeps an alpha channel, so the transparent clear colour survives around the
            // glyphs.
            rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave };

            var cg = new GameObject("Camera") { layer = Layer };
            cg.transform.SetParent(root.transform, false);
            // The camera sits 100 units in front of the canvas, inside the 1 to 1000 clip range
            // set below.
            cg.transform.localPosition = new Vector3(0, 0, -100);
            cam = cg.AddComponent<Camera>();
            // Disabled so it draws only when Update calls Render explicitly.
            cam.enabled = false;
            cam.orthographic = true;
            // Half of Size (512) makes the view 1024 units tall. On the square texture that
            // matches the 1024-unit canvas at scale 1, so one canvas unit becomes one texel.
            cam.orthographicSize = Size / 2f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << Layer;
            cam.nearClipPlane = 1;
            cam.farClipPlane = 1000;
            cam.targetTexture = rt;

            // World space, filmed by the orthographic camera.
            var cv = new GameObject("Canvas", typeof(RectTransform)) { layer = Layer };
            cv.transform.SetParent(root.transform, false);
            var canvas = cv.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = cam;
            var crt = (RectTransform)cv.transform;
            crt.sizeDelta = new Vector2(Size, Size);
            crt.localPosition = Vector3.zero;
            crt.localScale = Vector3.one;

            var go = new GameObject("Text", typeof(RectTransform)) { layer = Layer };
            go.transform.SetParent(cv.transform, false);
            tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = font;
            if (sprites != null) tmp.spriteAsset = sprites;
            tmp.richText = true;
            tmp.enableWordWrapping = true;
            tmp.alignment = TextAlignmentOptions.TopLeft;
            tmp.color = new Color(0.93f, 0.93f, 0.95f);
            tmp.raycastTarget = false;
            var trt = tmp.rectTransform;
            // With pivot and anchors at the canvas's top-left corner, the text starts at the
            // texture's top left, which is the region Uv selects.
            trt.pivot = trt.anchorMin = trt.anchorMax = new Vector2(0, 1);   // growing down from the top-left corner
            trt.anchoredPosition = Vector2.zero;
            return true;
        }

        // Takes the font and sprites of a live TMP_Text, preferring one that shows CJK text.
        void FindGameFont()
        {
            foreach (var t in Object.FindObjectsOfType<TMP_Text>())
            {
                if (t == null || t.font == null || string.IsNullOrEmpty(t.text)) continue;
                // Any character in U+4E00–U+9FFF, the CJK Unified Ideographs block, counts as CJK
                // text.
                var cjk = t.text.Any(ch => ch >= 0x4E00 && ch <= 0x9FFF);
                // The first usable font is kept as a fallback; a CJK match replaces it and ends
                // the search.
                if (font == null || cjk)
                {
                    font = t.font; sprites = t.spriteAsset;
                }
                if (cjk) break;
            }
            // Falls back to TMP's default sprite asset when the chosen text carries none.
            if (sprites == null) sprites = TMP_Settings.defaultSpriteAsset;
        }

        public void Dispose()
        {
            if (root != null) Object.Destroy(root);
            // Release frees the GPU memory before the asset object is destroyed.
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
        }
    }
}
