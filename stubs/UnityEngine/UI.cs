// A plain stand-in for uGUI: canvases, rect transform layout and hit tests, and text measured with a
// fixed advance per character and a fixed line height, both in proportion to the font size.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Models uGUI layout with plain fields: a RectTransform works out its local position and rect
    /// from its parent's rect, while canvases and aspect-ratio fitters are laid out only when a
    /// canvas property is set or ForceUpdateCanvases runs, not on their own as in Unity.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>Marks the components that turn their object's Transform into a RectTransform.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class RequireRectTransform : Attribute { }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        float z;

        RectTransform P => parentT as RectTransform;
        Vector2 AnchorRef(Rect pr) => pr.min + (Vector2)Vector3.Scale(pr.size, anchorMin + (Vector2)Vector3.Scale(anchorMax - anchorMin, pivot));

        /// <summary>Under a RectTransform the position follows the anchors, pivot and anchoredPosition.</summary>
        public override Vector3 localPosition
        {
            get { if (P == null) return base.localPosition; var a = AnchorRef(P.rect); return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, z); }
            set { if (P == null) { base.localPosition = value; return; } var a = AnchorRef(P.rect); anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); z = value.z; }
        }

        public Rect rect
        {
            get
            {
                var s = sizeDelta;
                if (P != null) s += (Vector2)Vector3.Scale(P.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - (Vector2)Vector3.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += (Vector2)Vector3.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + (Vector2)Vector3.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += (Vector2)Vector3.Scale(d, pivot); }
        }
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); c[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            c[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); c[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The point in the pixels of the canvas's camera (screen pixels with none) falls in the rect.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 p, Camera cam)
        {
            Vector3 o = new Vector3(p.x, p.y, -1), d = Vector3.forward;
            if (cam != null)
            {
                var t = cam.transform;
                // Screen points are always mapped through an orthographic view here, whereas Unity
                // casts a ray through the camera and so also handles perspective cameras.
                float k = 2 * cam.orthographicSize / cam.pixelHeight;
                o = t.position + t.right * ((p.x - cam.pixelWidth / 2f) * k) + t.up * ((p.y - cam.pixelHeight / 2f) * k);
                d = t.forward;
            }
            var n = rt.forward;
            float den = Vector3.Dot(d, n);
            if (Mathf.Abs(den) < 1e-6f) return false;
            var local = rt.InverseTransformPoint(o + d * (Vector3.Dot(rt.position - o, n) / den));
            return rt.rect.Contains(local);
        }
    }

    [RequireRectTransform]
    public class Canvas : Behaviour
    {
        RenderMode mode;
        Camera cam;
        float plane = 100;
        public bool pixelPerfect;
        public int sortingOrder;
        public RenderMode renderMode { get => mode; set { mode = value; Sync(); } }
        public Camera worldCamera { get => cam; set { cam = value; Sync(); } }
        public float planeDistance { get => plane; set { plane = value; Sync(); } }

        /// <summary>Lays screen-space canvases over the screen or their camera's view, then fits aspect-ratio fitters.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) c.Sync();
            foreach (var f in FindObjectsByType<AspectRatioFitter>(FindObjectsSortMode.None)) f.Fit();
        }

        void Sync()
        {
            var rt = (RectTransform)transform;
            if (mode == RenderMode.WorldSpace) return;
            rt.pivot = new Vector2(.5f, .5f);
            rt.localScale = Vector3.one;
            if (mode == RenderMode.ScreenSpaceOverlay || cam == null)
            {
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                return;
            }
            var t = cam.transform;
            rt.sizeDelta = new Vector2(cam.pixelWidth, cam.pixelHeight);
            rt.rotation = t.rotation;
            rt.position = t.position + t.forward * plane;
            float s = 2 * cam.orthographicSize / cam.pixelHeight;   // the game's UI camera is orthographic
            rt.localScale = new Vector3(s, s, s);
        }
    }

    /// <summary>
    /// Its mode and scale factor are only stored and never change the canvas, unlike Unity's
    /// CanvasScaler, which sets the canvas scale.
    /// </summary>
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public float scaleFactor = 1;
    }
}

namespace UnityEngine.UI
{
    [RequireRectTransform]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Sliced exist here, while Unity's Image.Type also has Tiled and Filled.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    /// <summary>
    /// This stub only holds its settings and draws nothing, unlike Unity's Outline, which adds an
    /// outline to the graphic.
    /// </summary>
    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Text : Graphic
    {
        public Font font;
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;

        const float Advance = 0.5f, LineHeight = 1.2f;
        /// <summary>The text as shown: rich-text tags are not counted.</summary>
        string VisibleText => supportRichText ? Regex.Replace(text ?? "", "<[^>]+>", "") : text ?? "";

        /// <summary>The widest hard-broken line.</summary>
        public float preferredWidth
        {
            get { int n = 0; foreach (var l in VisibleText.Split('\n')) n = Math.Max(n, l.Length); return n * Advance * fontSize; }
        }
        /// <summary>The lines times the line height, wrapping at the rect's width under Wrap.</summary>
        public float preferredHeight => Lines().Count * LineHeight * fontSize;

        List<string> Lines()
        {
            var res = new List<string>();
            int max = horizontalOverflow == HorizontalWrapMode.Wrap ? Math.Max(1, (int)(rectTransform.rect.width / (Advance * fontSize))) : int.MaxValue;
            foreach (var hard in VisibleText.Split('\n'))
            {
                string line = "";
                foreach (var w in hard.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + w.Length > max) { res.Add(line); line = w; }
                    else line = line.Length > 0 ? line + " " + w : w;
                }
                res.Add(line);
            }
            return res;
        }
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1;

        /// <summary>FitInParent: the largest rect of the ratio centred within the parent.</summary>
        internal void Fit()
        {
            var rt = (RectTransform)transform;
            // Every mode but FitInParent leaves the rect as it is here, while Unity also fits by
            // width, by height and by enveloping the parent.
            if (aspectMode != AspectMode.FitInParent || !(rt.parent is RectTransform p)) return;
            var ps = p.rect.size;
            var s = ps.x / ps.y > aspectRatio ? new Vector2(ps.y * aspectRatio, ps.y) : new Vector2(ps.x, ps.x / aspectRatio);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = s - ps;
        }
    }
}

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}
