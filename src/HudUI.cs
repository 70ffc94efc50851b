/*
 * Builds a pixel-scale HUD canvas entirely in code and drives it afterwards: a dialog line, three
 * answer plates under a shrinking fuse, up to three upgrade cards, hint, tutorial and banner text,
 * a black overlay and credits. Build must run once before any other method, because every other
 * member reads the objects it creates. The pickers poll digit keys and left clicks each frame,
 * convert the mouse through PixelView.I.MouseToFrame, and hit-test against the canvas camera. Big
 * and Hint start countdowns that Update ends, and HideAll returns everything to a blank state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class HudUI : MonoBehaviour
{
    public static readonly Color AliceCol = Level.Hex("A9C6E8"), HimCol = Level.Hex("FFD127");
    /// <summary>
    /// PlateCol is the idle plate tint and PlateHover the tint LateUpdate applies while the mouse
    /// is over a plate.
    /// </summary>
    static readonly Color PlateCol = new Color32(20, 24, 33, 255), PlateHover = Level.Hex("3D5A80");
    public Font font;
    Canvas canvas;
    RectTransform root;
    public Text dialog, hint, bigText, credits, tutorial;
    public Image black;
    public GameObject platesRoot, cardsRoot;
    readonly List<Image> plates = new List<Image>();
    readonly List<Text> plateTexts = new List<Text>();
    readonly List<GameObject> cards = new List<GameObject>();
    readonly List<RawImage> cardIcons = new List<RawImage>();
    readonly List<Text> cardNames = new List<Text>(), cardDescs = new List<Text>();
    RawImage fuseCord;
    Image fuseTip;
    Material plateMat, cardMat;
    /// <summary>
    /// bigT and hintT are seconds left before the banner or hint hides; fuseTop is the fuse row's
    /// y, written by ShowPlates and read by SetFuse.
    /// </summary>
    float bigT, hintT, fuseTop;

    public void Build(Camera uiCam, Font f)
    {
        font = f;
        var go = new GameObject("HudCanvas"); go.layer = PixelView.UILayer; go.transform.SetParent(transform, false);
        canvas = go.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = uiCam; canvas.planeDistance = 4; canvas.pixelPerfect = true; canvas.sortingOrder = 5;
        // Constant pixel size at scale 1 makes every Place and Zone coordinate below a raw pixel
        // offset.
        var scaler = go.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = 1;
        root = (RectTransform)go.transform;
        var sh = Shader.Find("Prinetro/UIPal");
        // plateMat gets palette 2 once and is used only by the fuse cord and tip; cardMat gets its
        // palette on each ShowCards call.
        plateMat = new Material(sh); SetPal(plateMat, Level.Palette(2));
        cardMat = new Material(sh);
        dialog = MakeText(root, "", 13, AliceCol, TextAnchor.UpperLeft);
        Place(dialog.rectTransform, 0, -80, 456, 100);
        dialog.horizontalOverflow = HorizontalWrapMode.Wrap;
        dialog.supportRichText = true;
        TextBg.Add(dialog, false, 4f, null);
        // choice plates
        platesRoot = Node("Plates");
        var plateTex = Resources.Load<Texture2D>("UI/02_answer_plate_240x24");
        // The 8 px border lets the sliced plate stretch to any size without scaling its corners.
        var plateSpr = Sprite.Create(plateTex, new Rect(0, 0, plateTex.width, plateTex.height), new Vector2(.5f, .5f), 1, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
        // Exactly three plates are built, and ShowPlates, LateUpdate and PickPlate all index 0 to
        // 2.
        for (int i = 0; i < 3; i++)
        {
            var node = new GameObject("plate" + i, typeof(RectTransform)); node.layer = PixelView.UILayer;
            node.transform.SetParent(platesRoot.transform, false);
            var img = node.AddComponent<Image>();
            img.sprite = plateSpr; img.type = Image.Type.Sliced;
            img.color = PlateCol;
            plates.Add(img);
            var txt = MakeText(node.transform, "", 13, AliceCol, TextAnchor.MiddleCenter);
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            var trt = txt.rectTransform;
            // Stretching the text over the plate with a 10 px side and 3 px vertical inset makes
            // its wrap width follow the plate width.
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.offsetMin = new Vector2(10, 3); trt.offsetMax = new Vector2(-10, -3);
            plateTexts.Add(txt);
        }
        var fuse = new GameObject("fuse", typeof(RectTransform)); fuse.layer = PixelView.UILayer;
        fuse.transform.SetParent(platesRoot.transform, false);
        fuseCord = fuse.AddComponent<RawImage>(); fuseCord.texture = Resources.Load<Texture2D>("UI/05_fuse_cord_240x8");
        fuseCord.material = plateMat;
        var tip = new GameObject("tip", typeof(RectTransform)); tip.layer = PixelView.UILayer;
        tip.transform.SetParent(platesRoot.transform, false);
        var tipTex = Resources.Load<Texture2D>("UI/06_fuse_charred_tip_8x8");
        fuseTip = tip.AddComponent<Image>(); fuseTip.sprite = Sprite.Create(tipTex, new Rect(0, 0, 8, 8), new Vector2(.5f, .5f), 1);
        fuseTip.material = plateMat;
        platesRoot.SetActive(false);
        // card panels
        cardsRoot = Node("Cards");
        var cardTex = Resources.Load<Texture2D>("UI/01_upgrade_card_96x128");
        for (int i = 0; i < 3; i++)
        {
            var go2 = new GameObject("card" + i, typeof(RectTransform)); go2.layer = PixelView.UILayer;
            go2.transform.SetParent(cardsRoot.transform, false);
            var ri = go2.AddComponent<RawImage>(); ri.texture = cardTex; ri.material = cardMat;
            // Initial spacing of 112 gives x = -112, 0, 112; ShowCards repositions cards by item
            // count.
            Place(ri.rectTransform, -112 + 112 * i, 0, 96, 128);
            var icon = new GameObject("icon", typeof(RectTransform)) { layer = PixelView.UILayer };
            icon.transform.SetParent(go2.transform, false);
            var iri = icon.AddComponent<RawImage>();
            // The icon is pinned to the card's top-left corner, 32 px in and 18 px down, at 32x32.
            var irt = iri.rectTransform; irt.anchorMax = irt.anchorMin = new Vector2(0, 1); irt.pivot = new Vector2(0, 1);
            irt.anchoredPosition = new Vector2(32, -18); irt.sizeDelta = new Vector2(32, 32);
            var nameT = MakeText(go2.transform, "", 13, Color.white, TextAnchor.UpperCenter);
            nameT.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Starting 25 px left of the card with width 146 lets the text overhang both sides
            // evenly: -25 + 146 = 121 = 96 + 25. A y of 134 puts the name just under the 128 px
            // tall card.
            Zone(nameT.rectTransform, -25, 134, 146, 18);
            TextBg.Add(nameT, false, 2f, null);
            var descT = MakeText(go2.transform, "", 13, Color.white, TextAnchor.UpperCenter);
            descT.horizontalOverflow = HorizontalWrapMode.Wrap;
            Zone(descT.rectTransform, -25, 158, 146, 60);
            TextBg.Add(descT, false, 2f, null);
            cards.Add(go2); cardIcons.Add(iri); cardNames.Add(nameT); cardDescs.Add(descT);
        }
        cardsRoot.SetActive(false);
        hint = MakeText(root, "", 13, Color.white, TextAnchor.MiddleCenter);
        Place(hint.rectTransform, 0, -40, 400, 20);
        TextBg.Add(hint, false, 3f, null);
        tutorial = MakeText(root, "", 13, Color.white, TextAnchor.UpperLeft);
        Zone(tutorial.rectTransform, 8, 8, 250, 90);
        tutorial.horizontalOverflow = HorizontalWrapMode.Wrap;
        TextBg.Add(tutorial, false, 3f, null);
        bigText = MakeText(root, "", 26, Level.Hex("FFD127"), TextAnchor.MiddleCenter);
        Place(bigText.rectTransform, 0, 40, 460, 50);
        TextBg.Add(bigText, false, 4f, null);
        // black overlay
        var bk = new GameObject("black", typeof(RectTransform)); bk.layer = PixelView.UILayer; bk.transform.SetParent(root, false);
        // The overlay is added after the other HUD texts so it draws over them. Credits are
        // created after it so they stay visible on top of the black.
        black = bk.AddComponent<Image>(); black.color = Color.black;
        var brt = black.rectTransform; brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one; brt.offsetMax = brt.offsetMin = Vector2.zero;
        bk.SetActive(false);
        credits = MakeText(root, "", 13, Color.white, TextAnchor.MiddleCenter);
        Place(credits.rectTransform, 0, 0, 460, 200);
        credits.horizontalOverflow = HorizontalWrapMode.Wrap;
        credits.gameObject.SetActive(false);
    }

    /// <summary>
    /// Creates an empty container stretched over the whole canvas, so toggling it shows or hides a
    /// group at once.
    /// </summary>
    GameObject Node(string n) {
        var go = new GameObject(n, typeof(RectTransform)) { layer = PixelView.UILayer };
        go.transform.SetParent(root, false);
        var rt = (RectTransform)go.transform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        return go;
    }
    /// <summary>
    /// The palette must hold at least four colours.
    /// </summary>
    static void SetPal(Material m, Color[] p) { m.SetColor("_P0", p[0]); m.SetColor("_P1", p[1]); m.SetColor("_P2", p[2]); m.SetColor("_P3", p[3]); }

    Text MakeText(Transform parent, string s, int size, Color c, TextAnchor a) {
        var go = new GameObject("text", typeof(RectTransform)) { layer = PixelView.UILayer };
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>(); t.font = font; t.fontSize = size; t.color = c; t.alignment = a; t.text = s;
        t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        return t;
    }
    /// <summary>
    /// Anchors at the parent's centre, so x and y are pixel offsets from the middle.
    /// </summary>
    static void Place(RectTransform r, float x, float y, float w, float h) { r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.pivot = new Vector2(.5f, .5f); r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); }
    /// <summary>
    /// Anchors at the parent's top-left with y measured downward, so y = 158 puts the top edge 158
    /// px below the parent's top.
    /// </summary>
    static void Zone(RectTransform r, float x, float y, float w, float h) { r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h); }

    /// <summary>
    /// texts needs at least three entries. Each plate is sized to its wrapped text, then the three
    /// are stacked with 4 px gaps and the fuse is placed above them at full length.
    /// </summary>
    public void ShowPlates(string[] texts)
    {
        platesRoot.SetActive(true);
        var h = new float[3];
        float total;
        for (int i = 0; i < 3; i++)
        {
            plateTexts[i].text = texts[i];
            var rt2 = plates[i].rectTransform;
            rt2.anchorMin = rt2.anchorMax = new Vector2(0.5f, 0.5f); rt2.pivot = new Vector2(0.5f, 1f);
            rt2.sizeDelta = new Vector2(440, 24);
            // Forcing a canvas update makes preferredHeight reflect the new text at the 440 px
            // width before it is measured.
            Canvas.ForceUpdateCanvases();
            // Height is rounded up to an even number plus 8 px of padding, never below 24. For
            // example, a text height of 31 gives ceil(15.5)=16, then 32+8=40. A height of 15 gives
            // 16+8=24.
            h[i] = Mathf.Max(24f, Mathf.Ceil(plateTexts[i].preferredHeight / 2f) * 2f + 8f);
            rt2.sizeDelta = new Vector2(440, h[i]);
        }
        // The extra 8 is the two 4 px gaps between plates.
        total = h[0] + h[1] + h[2] + 8;
        // With the top pivot, ty is each plate's top edge. For three 24 px plates, total is 80 and
        // ty starts at 40+10-6=44. That puts the tops at 44, 16 and -12.
        float ty = total / 2 + 10;
        ty -= 6; // 6px up
        for (int i = 0; i < 3; i++)
        {
            plates[i].rectTransform.anchoredPosition = new Vector2(0, Mathf.Round(ty / 2f) * 2f);
            ty -= h[i] + 4;
        }
        var frt = fuseCord.rectTransform;
        frt.anchorMin = frt.anchorMax = new Vector2(0.5f, 0.5f); frt.pivot = new Vector2(0, 0.5f);
        // The cord's left end is at x=-120, so a full 240 px cord spans -120 to 120. Its y of
        // total/2+22 sits 18 px above the first plate's top, for example 62 when total is 80.
        frt.anchoredPosition = new Vector2(-120, total / 2 + 22);
        fuseTop = total / 2 + 22;
        SetFuse(1f);
    }
    /// <summary>
    /// k is the fraction of fuse left and is clamped to 0..1. Width is rounded to an even pixel
    /// count, so k=0.5 gives 120 px and k=0 hides the cord. The charred tip and the flame effect
    /// are moved to the cord's right end.
    /// </summary>
    public void SetFuse(float k)
    {
        k = Mathf.Clamp01(k);
        var frt = fuseCord.rectTransform;
        frt.sizeDelta = new Vector2(Mathf.Round(240 * k / 2f) * 2f, 8);
        fuseCord.uvRect = new Rect(0, 0, k, 1);   // sourceRect proportional to length, burned end left
        var trt = fuseTip.rectTransform;
        trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f); trt.sizeDelta = new Vector2(8, 8);
        trt.anchoredPosition = new Vector2(-120 + frt.sizeDelta.x, fuseTop);
        // The flame is drawn 4 px above the tip, and only when a ScreenFx instance exists.
        if (ScreenFx.I != null) ScreenFx.I.Flame(new Vector2(-120 + frt.sizeDelta.x, fuseTop + 4), 2.2f);
    }
    public void HidePlates() { platesRoot.SetActive(false); }

    void LateUpdate() {
        // Hover tinting runs only while the plates are shown and a mouse exists.
        if (!platesRoot.activeSelf || Mouse.current == null) return;
        var m = PixelView.I.MouseToFrame(Mouse.current.position.ReadValue());
        for (int i = 0; i < 3; i++)
            plates[i].color = RectTransformUtility.RectangleContainsScreenPoint(plates[i].rectTransform, m, canvas.worldCamera) ? PlateHover : PlateCol;
    }

    /// <summary>Returns 0/1/2 for choice, or -1.</summary>
    public int PickPlate()
    {
        // Keys are checked before the mouse, so a digit press wins over a click in the same frame.
        // A click outside every plate also yields -1.
        var k = Keyboard.current; var ms = Mouse.current;
        if (k != null) {
            if (k.digit1Key.wasPressedThisFrame) return 0;
            if (k.digit2Key.wasPressedThisFrame) return 1;
            if (k.digit3Key.wasPressedThisFrame) return 2;
        }
        if (ms != null && ms.leftButton.wasPressedThisFrame)
        {
            Vector2 mp = PixelView.I.MouseToFrame(ms.position.ReadValue());
            for (int i = 0; i < 3; i++)
                if (RectTransformUtility.RectangleContainsScreenPoint(plates[i].rectTransform, mp, canvas.worldCamera)) return i;
        }
        return -1;
    }

    /// <summary>
    /// items may hold at most three entries, since each index is used directly on the three cards.
    /// Unused cards are hidden.
    /// </summary>
    public void ShowCards(int lvl, (Texture2D icon, string name, string text)[] items)
    {
        SetPal(cardMat, Level.Palette(lvl));
        var pal = Level.Palette(lvl);
        cardsRoot.SetActive(true);
        for (int i = 0; i < 3; i++)
        {
            bool on = i < items.Length;
            cards[i].SetActive(on);
            // Names take palette colour 3 and descriptions colour 2, matching the level's palette
            // applied to the card art.
            if (on) { cardIcons[i].texture = items[i].icon; cardNames[i].text = items[i].name; cardNames[i].color = pal[3]; cardDescs[i].text = items[i].text; cardDescs[i].color = pal[2]; }
        }
        for (int i = 0; i < items.Length; i++)
            cards[i].GetComponent<RectTransform>().anchoredPosition = new Vector2((i - (items.Length - 1) / 2f) * 155f, 40);
    }
    /// <summary>
    /// count should equal the number of cards shown. Digits and clicks beyond it are ignored, and
    /// -1 means no pick this frame.
    /// </summary>
    public int PickCard(int count)
    {
        var k = Keyboard.current; var ms = Mouse.current;
        if (k != null)
        {
            if (k.digit1Key.wasPressedThisFrame && count > 0) return 0;
            if (k.digit2Key.wasPressedThisFrame && count > 1) return 1;
            if (k.digit3Key.wasPressedThisFrame && count > 2) return 2;
        }
        if (ms != null && ms.leftButton.wasPressedThisFrame)
        {
            Vector2 mp = PixelView.I.MouseToFrame(ms.position.ReadValue());
            for (int i = 0; i < count; i++)
                if (RectTransformUtility.RectangleContainsScreenPoint(cards[i].GetComponent<RectTransform>(), mp, canvas.worldCamera)) return i;
        }
        return -1;
    }
    public void HideCards() { cardsRoot.SetActive(false); }

    /// <summary>
    /// The banner hides itself after t seconds through Update.
    /// </summary>
    public void Big(string s, float t = 1.5f) { bigText.text = s; bigT = t; bigText.gameObject.SetActive(true); }
    /// <summary>
    /// The short default of 0.1 s means a hint stays visible only while it is re-sent every frame
    /// or so.
    /// </summary>
    public void Hint(string s, float t = 0.1f) { hint.text = s; hintT = t; hint.gameObject.SetActive(true); }
    void Update() {
        // Unscaled time keeps the timers running even when Time.timeScale is 0.
        float dt = Time.unscaledDeltaTime;
        // A t of zero or less starts no countdown, so the text stays up until HideAll.
        if (bigT > 0) { bigT -= dt; if (bigT <= 0) bigText.gameObject.SetActive(false); }
        if (hintT > 0) { hintT -= dt; if (hintT <= 0) hint.gameObject.SetActive(false); }
    }
    public void HideAll()
    {
        // Dialog and tutorial are cleared rather than deactivated, so setting their text later
        // shows them again without reactivation.
        dialog.text = ""; tutorial.text = ""; HidePlates(); HideCards();
        bigText.gameObject.SetActive(false); hint.gameObject.SetActive(false); black.gameObject.SetActive(false); credits.gameObject.SetActive(false);
    }
}
