/*
 * Builds the game's whole screen UI in code and drives keyboard and mouse navigation of its menus.
 * Build must run first: it creates one camera-space canvas, four full-screen panels and a
 * countdown label, and records each menu panel's rows in the items map. ShowOnly switches the
 * visible panel and resets the selection. TickMenu, called each frame, moves that selection and
 * reports activations and value changes through onActivate as (panel, row, delta). ShowCloseup
 * fills the closeup panel with a texture and text sized to fit a region of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// Экранный UI игры: главное меню, настройки, пауза, крупный план и обратный отсчёт.
public class GameUI : MonoBehaviour {
  public static readonly Color ColNormal = Level.Hex("7A5BA8");  // светло-фиолетовый
  public static readonly Color ColSel    = Level.Hex("F5D547");  // подсвеченная строка — жёлтая, контраст
  public static readonly Color ColBg     = Level.Hex("140F24");
  public Font  font;
  Canvas     canvas;
  RectTransform root;
  public GameObject menuPanel, settingsPanel, pausePanel, closeupPanel;
  public Text   countdown;
  RawImage   closeupImg;
  Text       closeupText, closeupTitle;
  int        sel;
  float      repeatT;
  /// <summary>
  /// Set to true only for the duration of an onActivate call caused by auto-repeat, and cleared
  /// right after, so a handler can tell held-key steps from fresh presses.
  /// </summary>
  public bool repeating;            // true — удерживаемая клавиша (←/→ автоповтор), а не одиночное нажатие
  /// <summary>
  /// A delta of 0 means the row was activated, while -1 or +1 asks to decrease or increase its
  /// value.
  /// </summary>
  public Action<GameObject, int, int> onActivate;   // (panel, index, delta)

  public void Build(Camera uiCam) {
    font = Resources.Load<Font>("Fonts/DoubleHomicide-Cyrillic");
    // Point filtering is reapplied each time this font's glyph atlas is rebuilt, so the pixel font
    // stays sharp.
    Font.textureRebuilt += f => { if (f == font && f.material.mainTexture != null) f.material.mainTexture.filterMode = FilterMode.Point; };
    var cgo = new GameObject("UICanvas") { layer = PixelView.UILayer };
    cgo.transform.SetParent(transform, false);
    canvas = cgo.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceCamera;
    canvas.worldCamera = uiCam;
    // With ConstantPixelSize at scale 1 and pixelPerfect, one UI unit maps to one pixel of what
    // uiCam renders.
    canvas.planeDistance = 5;
    canvas.pixelPerfect = true;
    var scaler = cgo.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
    scaler.scaleFactor = 1;
    root = (RectTransform)cgo.transform;

    // ---- главное меню ----
    menuPanel = Panel("Menu", true, ColBg);
    Place(MakeText(menuPanel.transform, "Светлая, 14", 32, ColSel, TextAnchor.MiddleCenter).rectTransform, 0, 60, 400, 50);
    Items(menuPanel, new[] { "Играть", "Настройки", "Выйти из игры" }, -10);

    // ---- настройки ----
    settingsPanel = Panel("Settings", true, ColBg);
    Place(MakeText(settingsPanel.transform, "Настройки", 24, ColSel, TextAnchor.MiddleCenter).rectTransform, 0, 80, 400, 40);
    // Seven blank setting rows that SetItemText can fill at runtime, followed by the back row.
    Items(settingsPanel, new[] { "", "", "", "", "", "", "", "Назад" }, 46);

    // ---- пауза ----
    pausePanel = Panel("Pause", false, ColBg);
    var band = new GameObject("band", typeof(RectTransform)) { layer = PixelView.UILayer };
    band.transform.SetParent(pausePanel.transform, false);
    var bi = band.AddComponent<Image>(); bi.color = ColBg;
    // An opaque 220x100 strip centred on screen. Because the pause panel has no background, only
    // this band hides the scene, and it spans y -50..50, which covers the three rows at 25, 3 and
    // -19.
    Place(bi.rectTransform, 0, 0, 220, 100);
    Items(pausePanel, new[] { "Продолжить", "Настройки", "Главное меню" }, 25);

    // ---- крупный план: картинка с заголовком и текстом ----
    closeupPanel = Panel("Closeup", false, Color.black);
    var img = new GameObject("img", typeof(RectTransform)) { layer = PixelView.UILayer };
    img.transform.SetParent(closeupPanel.transform, false);
    closeupImg = img.AddComponent<RawImage>();
    Stretch(closeupImg.rectTransform);
    closeupTitle = MakeText(closeupPanel.transform, "", 16, Color.black, TextAnchor.UpperCenter);
    closeupText = MakeText(closeupPanel.transform, "", 16, Color.black, TextAnchor.UpperLeft);

    // обратный отсчёт
    countdown = MakeText(root, "", 52, Level.Hex("FFF7DA"), TextAnchor.MiddleCenter);
    Place(countdown.rectTransform, 0, 20, 120, 70);
    countdown.gameObject.SetActive(false);
    // Every panel starts hidden and Current starts null, so TickMenu does nothing until a panel is
    // shown.
    ShowOnly(null);
  }

  GameObject Panel(string n, bool bg, Color c) {
    var go = new GameObject(n, typeof(RectTransform)) { layer = PixelView.UILayer };
    go.transform.SetParent(root, false);
    Stretch((RectTransform)go.transform);
    // Without a background the panel is transparent. The closeup panel passes bg false, so its
    // colour argument is ignored.
    if (bg) go.AddComponent<Image>().color = c;
    return go;
  }
  static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
  static void Place(RectTransform r, float x, float y, float w, float h) { r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); }
  Text MakeText(Transform parent, string s, int size, Color c, TextAnchor a) {
    var go = new GameObject("text", typeof(RectTransform)) { layer = PixelView.UILayer };
    go.transform.SetParent(parent, false);
    var t = go.AddComponent<Text>();
    t.font = font; t.fontSize = size; t.color = c; t.alignment = a; t.text = s; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
    // Hit testing is done by hand in TickMenu, so text never blocks or receives UI raycasts.
    t.raycastTarget = false;
    return t;
  }

  // вертикальный список пунктов, центрированный на top
  readonly Dictionary<GameObject, List<Text>> items = new Dictionary<GameObject, List<Text>>();
  void Items(GameObject panel, string[] labels, float top) {
    var list = new List<Text>();
    for (int i = 0; i < labels.Length; i++) {
      var t = MakeText(panel.transform, labels[i], 16, ColNormal, TextAnchor.MiddleCenter);
      // Rows are 22 units apart, starting at top. For example, the main menu at -10 puts its rows
      // at -10, -32 and -54.
      Place(t.rectTransform, 0, top - i * 22, 260, 20);
      list.Add(t);
    }
    // Only panels built through Items get an entry here. The closeup panel has none, so TickMenu
    // ignores it and SetItemText on it would throw.
    items[panel] = list;
  }

  public GameObject Current { get; private set; }
  public void ShowOnly(GameObject p) {
    // Each panel is shown only if it is p, so passing null hides all four.
    foreach (var g in new[] { menuPanel, settingsPanel, pausePanel, closeupPanel }) if (g != null) g.SetActive(g == p);   // перепроверка: UI мог уничтожиться
    Current = p;
    sel = 0;
  }

  public void SetItemText(GameObject panel, int i, string s) { items[panel][i].text = s; }

  // крупный план. Текст кладётся в прямоугольник на картинке; координаты — от левого верхнего угла.
  public void ShowCloseup(string name) {
    ShowOnly(closeupPanel);
    closeupImg.texture = Resources.Load<Texture2D>("Closeups/" + name);
    RectInt reg; Color c;
    // The text region and ink colour are picked per image. Any other name, including the diploma,
    // uses the default region.
    if (name == "closeup_ad_a") { reg = new RectInt(90, 60, 300, 150); c = Level.Hex("33301A"); }
    else if (name == "closeup_ad_b") { reg = new RectInt(90, 56, 300, 150); c = Level.Hex("383826"); }
    else { reg = new RectInt(100, 44, 280, 140); c = Level.Hex("201C13"); }
    closeupTitle.color = closeupText.color = c;
    if (name == "closeup_diploma") {
      closeupTitle.text = "СПРАВКА";
      closeupText.text = "Выдана пациенту отделения № 3\nпсихиатрической больницы № 7 в том, что он\nпрошёл полный курс лечения и признан\nИЗЛЕЧИВШИМСЯ от шизофрении.\nРекомендовано: регулярный приём препаратов,\nнаблюдение у участкового психиатра.\nДата выписки: 12 ноября.\nГлавный врач: (подпись)";
      closeupText.horizontalOverflow = HorizontalWrapMode.Overflow;
      int sz = 13; closeupText.fontSize = sz;
      // The body font shrinks one step at a time, down to no less than 6, until the text fits the
      // width and the height left after the title. At 13 the title is 26 units tall, so 30 units
      // are reserved.
      while (sz > 6 && (closeupText.preferredWidth > reg.width || closeupText.preferredHeight > reg.height - sz * 2 - 4)) { sz--; closeupText.fontSize = sz; }
      closeupTitle.fontSize = sz * 2;
      int th = closeupTitle.fontSize + 4;
      SetZone(closeupTitle.rectTransform, reg.x, reg.y, reg.width, th);
      // The body starts directly under the title band of height th.
      SetZone(closeupText.rectTransform, reg.x, reg.y + th, reg.width, reg.height - th);
    } else {
      closeupTitle.text = "";
      closeupText.text = name == "closeup_ad_a"
        ? "Проблемы в жизни? Не оставайтесь одни, позвоните на горячую линию помощи 45-12-03"
        : "Требуются операторы на горячую линию помощи, адрес ул. Светлая, 14, вход со двора, 3 этаж";
      closeupText.horizontalOverflow = HorizontalWrapMode.Wrap;
      // The zone is set before measuring, because the wrapped preferredHeight depends on the rect
      // width.
      SetZone(closeupText.rectTransform, reg.x, reg.y, reg.width, reg.height);
      int sz = 26; closeupText.fontSize = sz;
      // If the text is too tall at 26, it drops straight to 13 with no further check.
      if (closeupText.preferredHeight > reg.height) { sz = 13; closeupText.fontSize = sz; }
    }
  }

  static void SetZone(RectTransform r, int x, int y, int w, int h) {
    r.anchorMin = r.anchorMax = new Vector2(0, 1);
    r.pivot = new Vector2(0, 1);
    // Anchors and pivot sit at the top-left corner, and y is negated because UI y grows upward, so
    // the region's top-down coordinates map directly.
    r.anchoredPosition = new Vector2(x, -y);
    r.sizeDelta = new Vector2(w, h);
  }

  // ---- ввод экранного меню: клавиатура + мышь.
  public void TickMenu() {
    if (Current == null || !items.ContainsKey(Current)) return;
    var list = items[Current];
    var k = Keyboard.current; var m = Mouse.current;
    if (k != null) {
      // The selection wraps around. With three rows, pressing up from 0 gives (0+3-1)%3 = 2.
      if (k.upArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame) sel = (sel + list.Count - 1) % list.Count;
      if (k.downArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame) sel = (sel + 1) % list.Count;
      if (k.enterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame || k.eKey.wasPressedThisFrame) onActivate?.Invoke(Current, sel, 0);
      // ←/→ — смена значения в настройках, с автоповтором при удержании
      int d = 0;
      bool lh = k.leftArrowKey.isPressed || k.aKey.isPressed, rh = k.rightArrowKey.isPressed || k.dKey.isPressed;
      // A fresh press fires once at once and arms a 0.35 s delay. If the key is held, it fires
      // again every 0.08 s after that. Unscaled time keeps this working while timeScale is 0.
      if (k.leftArrowKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame) { d = -1; repeatT = 0.35f; }
      else if (k.rightArrowKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame) { d = 1; repeatT = 0.35f; }
      else if (lh || rh) {
        repeatT -= Time.unscaledDeltaTime;
        // When both directions are held, left wins.
        if (repeatT <= 0) { repeatT = 0.08f; d = lh ? -1 : 1; repeating = true; }
      }
      if (d != 0) onActivate?.Invoke(Current, sel, d);
      repeating = false;
    }
    if (m != null) {
      Vector2 p = PixelView.I.MouseToFrame(m.position.ReadValue()); // позиция мыши в координатах пиксельного кадра
      for (int i = 0; i < list.Count; i++) {
        if (RectTransformUtility.RectangleContainsScreenPoint(list[i].rectTransform, p, canvas.worldCamera)) {
          // Hover changes the selection only while the mouse moves, so a still cursor does not
          // override keyboard choice.
          if (m.delta.ReadValue().sqrMagnitude > 0) sel = i;
          if (m.leftButton.wasPressedThisFrame) { sel = i; onActivate?.Invoke(Current, i, 0); }
          if (m.rightButton.wasPressedThisFrame) { sel = i; onActivate?.Invoke(Current, i, -1); }   // ПКМ — назад/уменьшить
        }
      }
      // колесо: смена значения выбранного пункта
      float scroll = m.scroll.ReadValue().y;
      // The wheel adjusts the selected row by one step per frame, whatever the scroll amount.
      if (scroll != 0) { onActivate?.Invoke(Current, sel, scroll > 0 ? 1 : -1); }
    }
    if (Current == null || !items.ContainsKey(Current)) return;   // обработчик мог закрыть текущую панель
    list = items[Current];
    // The selected row is drawn yellow and all others violet, after any handler has run.
    for (int i = 0; i < list.Count; i++) list[i].color = i == sel ? ColSel : ColNormal;
  }
}
