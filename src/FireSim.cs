/*
 * Holds three independent helpers: a 2D fire particle simulation, a backdrop that follows a UI
 * Text, and a pooled sound player. FireSim emits particles from an outline and a core point
 * (aorta), moves them with buoyancy, noise, wind and suction in Step, and Draw paints them as
 * circles coloured by age into half-resolution back and front textures. Blow turns every particle
 * into short-lived debris flying one way. TextBg resizes a sibling Image each LateUpdate to cover
 * the text. Sfx reuses idle AudioSources and, on first use, gives each enemy kind a shuffled group
 * of three voice clips.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// 炎の粒子シミュレーション。表示の半分の解像度のバッファへ
/// 前後2枚（back/front）に分けて粒子を円で塗り、テクスチャに反映する。
public class FireSim {
  public const int MaxP = 1600;
  /// <summary>
  /// kind is 0 for outline, 1 for core, 2 for blown and 3 for column particles; positions are in
  /// display units, halved only when drawn.
  /// </summary>
  public struct P { public float x, y, vx, vy, age, life, r; public byte kind; public bool front; }
  public List<P> ps = new List<P>(2048);
  public List<Vector2> outline = new List<Vector2>();
  public readonly int cw, ch;                      // バッファ解像度＝表示の半分
  public readonly float ox, oy;                    // 表示座標の原点
  public Texture2D back, front;                    // 粒子の前後分離
  Color32[] bufB, bufF;
  float accO, accA;                                // 生成数の端数の累積
  public Vector2 aorta;                            // 芯の粒子が湧き出す点
  public Color32[] pal;
  public Vector2 wind;
  public float suck;        // > 0 の間は生成せず、粒子を引き寄せる
  public float column;      // > 0 の間は芯からほぼ垂直に白炎を噴き上げる
  public Vector2? suckTarget;               // null ＝ aorta に引く
  public System.Action<Vector2> onEmber;    // 上がりきった白炎の粒子が消える位置
  public float frontShare = 0.4f;   // 外側の粒子が前面に描かれる割合
  public float amount = 1f;         // 炎の量（0〜1.4に丸めて使う）
  public float spawnMul = 1f;       // 粒子の生まれ方の倍率
  public float scale = 1f;          // 速度の係数
  public float columnBoost = 1f;    // 列粒子の速度・寿命の係数

  /// <summary>
  /// Odd sizes round down, e.g. 301 by 200 gives a 150 by 100 buffer; the palette array is kept as
  /// passed.
  /// </summary>
  public FireSim(float originX, float originY, int widthPx, int heightPx, Color32[] palette) {
    ox = originX; oy = originY;
    cw = widthPx / 2; ch = heightPx / 2;
    back = NewTex(); front = NewTex();
    bufB = new Color32[cw * ch];
    bufF = new Color32[cw * ch];
    pal = palette;
  }
  Texture2D NewTex() {
    Texture2D t = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
    // Point filtering keeps the half-resolution circles blocky when scaled up.
    t.filterMode = FilterMode.Point;
    t.wrapMode = TextureWrapMode.Clamp;
    return t;
  }

  public void Step(float dt) {
    if (dt <= 0f) return;
    float amt = Mathf.Clamp(amount, 0f, 1.4f);
    // Nothing spawns without an outline or during suction, including core particles; e.g. amount 1
    // gives 600 outline and 110 core per second, and 1.4 extrapolates to 816 and 146.
    if (suck <= 0f && outline.Count > 0) {
      accO += Mathf.LerpUnclamped(60f, 600f, amt) * spawnMul * dt;
      accA += Mathf.LerpUnclamped(20f, 110f, amt) * spawnMul * dt;
    }
    // Only the outline fraction is dropped; pending core particles still spawn.
    if (amount <= 0.001f) accO = 0f;  // 量0なら輪郭からの端数を捨てる
    // At MaxP the leftover counts wait for later frames.
    while (accO >= 1f && ps.Count < MaxP) { accO -= 1f; Spawn(false, amt); }
    while (accA >= 1f && ps.Count < MaxP) { accA -= 1f; Spawn(true, amt); }
    if (column > 0f) {
      column -= dt;
      // Rounds up, so at least one per frame: at 60 fps ceil(8.33) = 9, about 540 per second.
      int n = Mathf.CeilToInt(500f * dt);
      for (int i = 0; i < n && ps.Count < MaxP; i++)
        ps.Add(new P {
          x = aorta.x + Random.Range(-3f, 3f), y = aorta.y,
          vx = Random.Range(-15f, 15f), vy = Random.Range(260f,380f) * scale * columnBoost,
          life = Random.Range(0.3f, 0.45f) * columnBoost, r = Random.Range(3f, 6f), kind = 3, front = Random.value < 0.5f
        });
    }
    if (suck > 0f) suck -= dt;
    float buoy = Mathf.LerpUnclamped(60f, 260f, amt) * scale;
    float t = Time.time;
    // Runs backward so RemoveAt does not skip the next particle; since P is a struct, changes
    // count only once written back.
    for (int i = ps.Count - 1; i >= 0; i--) {
      P p = ps[i];
      p.age += dt;
      if (p.age >= p.life) { ps.RemoveAt(i); continue; }
      // Every kind except blown particles is pulled toward the target and damped by 0.85 each
      // frame.
      if (suck > 0f && p.kind != 2) {
        Vector2 tgt = suckTarget ?? aorta;
        p.vx += (tgt.x - p.x) * 60f * dt; p.vy += (tgt.y - p.y) * 60f * dt;
        p.vx *= 0.85f; p.vy *= 0.85f;
      } else if (p.kind == 2) {   // 吹き飛ばした粒子は浮力・揺らぎを止めて減速
        p.vx *= 1f - 1.5f * dt; p.vy *= 1f - 1.5f * dt;
      } else {
        p.vy += buoy * dt;
        // Perlin noise keyed on height and index adds sideways acceleration of up to about 200;
        // wind moves the position directly rather than the velocity.
        p.vx += (Mathf.PerlinNoise(p.y * 0.05f, t * 3f + i * 0.01f) - 0.5f) * 400f * dt;
        p.x += wind.x * dt; p.y += wind.y * dt;
      }
      p.x += p.vx * dt; p.y += p.vy * dt;
      // Once above aorta plus 120 times scale and columnBoost, a column particle has an 8% chance
      // each frame to end, reporting where to onEmber.
      if (p.kind == 3 && p.y > aorta.y + 120f * scale * columnBoost && Random.value < 0.08f) {
        if (onEmber != null) onEmber(new Vector2(p.x, p.y));
        ps.RemoveAt(i);
        continue;
      }
      ps[i] = p;
    }
  }

  /// <summary>
  /// frac is the clamped amount: more fire means faster, bigger, longer-lived particles; only
  /// outline particles use frontShare, core ones split evenly.
  /// </summary>
  void Spawn(bool fromAorta, float frac) {
    P p = new P();
    if (fromAorta) {       // 芯から上がる粒子
      p.x = aorta.x + Random.Range(-2f, 2f); p.y = aorta.y;
      p.vy = Mathf.LerpUnclamped(30f, 120f, frac) * scale;
      p.vx = Random.Range(-10f, 10f);
      p.r = Mathf.LerpUnclamped(1.5f, 4f, frac) * Random.Range(0.7f, 1.2f);
      p.life = Mathf.LerpUnclamped(0.15f, 0.55f, frac) * Random.Range(0.7f, 1.2f);
      p.kind = 1;
      p.front = Random.value < 0.5f;
    } else {               // 輪郭から出る外側の粒子
      Vector2 o = outline[Random.Range(0, outline.Count)];
      p.x = o.x + Random.Range(-1f, 1f); p.y = o.y + Random.Range(-1f, 1f);
      p.vy = Mathf.LerpUnclamped(10f, 70f, frac) * scale;
      p.vx = Random.Range(-12f, 12f);
      p.r = Mathf.LerpUnclamped(1.5f, 6f, frac) * Random.Range(0.6f, 1.3f);
      p.life = Mathf.LerpUnclamped(0.1f, 0.5f, frac) * Random.Range(0.7f, 1.3f);
      p.kind = 0;
      p.front = Random.value < frontShare;
    }
    ps.Add(p);
  }

  /// 現在の炎を吹き飛ばして外へ広げて消す
  public void Blow(Vector2 dir) {
    for (int i = 0; i < ps.Count; i++) {   // 残っている粒子を吹き飛ばし方向へ飛ばして消す
      P p = ps[i];
      p.kind = 2;
      p.vx = dir.x * Random.Range(200f, 320f) + Random.Range(-40f, 40f);
      p.vy = dir.y * Random.Range(150f, 250f) + Random.Range(-40f, 40f);
      // Life is set from the current age, so each particle lives another 0.2 to 0.4 s.
      p.life = p.age + Random.Range(0.2f, 0.4f);
      ps[i] = p;
    }
    // Adds 5 clumps of up to 14 particles near the middle outline point by index, or the aorta if
    // there is no outline, stopping at MaxP.
    Vector2 mid = outline.Count > 0 ? outline[outline.Count / 2] : aorta;
    for (int b = 0; b < 5; b++) {
      float ivx = dir.x * Random.Range(150f, 300f);
      float ivy = dir.y * Random.Range(80f, 220f) + Random.Range(-60f, 60f);
      float bx = mid.x + Random.Range(-14f, 14f), by = mid.y + Random.Range(-10f, 20f);
      for (int k = 0; k < 14 && ps.Count < MaxP; k++)
        ps.Add(new P { x = bx + Random.Range(-5f, 5f), y = by + Random.Range(-5f, 5f),
          vx = ivx, vy = ivy, life = Random.Range(0.25f, 0.45f), r = Random.Range(3f, 6f), kind = 2, front = Random.value < 0.5f });
    }
    // Clears spawn fractions so no backlog bursts out after the blow.
    accO = 0f; accA = 0f;
  }

  public void Draw() {
    System.Array.Clear(bufB, 0, bufB.Length);
    System.Array.Clear(bufF, 0, bufF.Length);
    // Later particles overwrite earlier ones where they overlap.
    for (int k = 0; k < ps.Count; k++) {
      P p = ps[k];
      float f = p.age / p.life;
      // Colour index follows life fraction; with 6 colours, f 0.5 gives index 3.
      int ci = Mathf.Clamp((int)(f * pal.Length), 0, pal.Length - 1);
      // Radius shrinks to 40% by end of life and is halved for the buffer; e.g. r 6 at f 0.5 gives
      // 2.1.
      float rr = Mathf.Max(0.5f, p.r * (1f - f * 0.6f) / 2f);  // バッファ上の半径（下限0.5）
      float cx = (p.x - ox) / 2f, cy = (p.y - oy) / 2f;
      Fill(p.front ? bufF : bufB, cx, cy, rr, pal[ci]);
    }
    back.SetPixels32(bufB); back.Apply(false);
    front.SetPixels32(bufF); front.Apply(false);
  }
  /// <summary>
  /// Sets each pixel whose centre lies in the circle, clipped to the buffer, row-major from the
  /// bottom row.
  /// </summary>
  void Fill(Color32[] buf, float cx, float cy, float r, Color32 col) {
    int x0 = Mathf.FloorToInt(cx - r), x1 = Mathf.CeilToInt(cx + r);
    int y0 = Mathf.FloorToInt(cy - r), y1 = Mathf.CeilToInt(cy + r);
    float r2 = r * r;
    for (int y = Mathf.Max(0, y0); y <= Mathf.Min(ch - 1, y1); y++)
      for (int x = Mathf.Max(0, x0); x <= Mathf.Min(cw - 1, x1); x++) {
        float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
        if (dx * dx + dy * dy <= r2) buf[y * cw + x] = col;
      }
  }
  public static Color32[] LoadPalette() {
    Texture2D pal = Resources.Load<Texture2D>("Hand/fire_palette");
    Color32[] p = new Color32[6];
    // Reads 6 colours from every other pixel of the bottom row (x 0 to 10), so the texture must be
    // readable and at least 11 px wide.
    for (int i = 0; i < 6; i++) p[i] = pal.GetPixel(i * 2, 0);
    return p;
  }
}

public class TextBg : MonoBehaviour
{
    public Text text;
    public Image bg;

    public static TextBg Add(Text t, bool fillRect = false, float pad = 4, Color? color = null)
    {
        // The Image takes the Text's sibling index, pushing the Text after it so the backdrop
        // draws behind; it starts hidden and does not catch raycasts.
        GameObject obj = new GameObject("bg", typeof(RectTransform)) { layer = t.gameObject.layer };
        obj.transform.SetParent(t.transform.parent, false);
        obj.transform.SetSiblingIndex(t.transform.GetSiblingIndex());
        Image img = obj.AddComponent<Image>();
        img.color = color ?? DefaultColor;
        img.raycastTarget = false;
        obj.SetActive(false);

        TextBg tb = t.gameObject.AddComponent<TextBg>();
        tb.text = t;
        tb.bg = img;
        tb.pad = pad;
        tb.fillRect = fillRect;
        return tb;
    }

    public float pad = 4;
    public bool fillRect;

    public static Color DefaultColor = new Color32(20, 24, 33, 255);

    /// <summary>
    /// Hides the backdrop with the text, since the backdrop is a separate object.
    /// </summary>
    private void OnDisable() { if (bg != null) bg.gameObject.SetActive(false); }

    private void LateUpdate()
    {
        // Shown only while the text is active, enabled and non-empty.
        bool on = text.gameObject.activeInHierarchy && text.enabled && !string.IsNullOrEmpty(text.text);
        if (bg.gameObject.activeSelf != on) bg.gameObject.SetActive(on);
        if (!on) return;

        RectTransform trt = text.rectTransform, rt = bg.rectTransform;
        Rect r = trt.rect;

        float w, h; Vector2 c;
        if (fillRect)
        {
            w = r.width; h = r.height; c = r.center;
        }
        else
        {
            // Otherwise sized to the text's preferred size, width capped at the rect unless it
            // overflows horizontally.
            w = text.horizontalOverflow == HorizontalWrapMode.Overflow ? text.preferredWidth : Mathf.Min(text.preferredWidth, r.width);
            h = text.preferredHeight;
            TextAnchor a = text.alignment;
            float ax = .5f, ay = .5f;
            if (a == TextAnchor.UpperLeft || a == TextAnchor.MiddleLeft || a == TextAnchor.LowerLeft) ax = 0;
            if (a == TextAnchor.UpperRight || a == TextAnchor.MiddleRight || a == TextAnchor.LowerRight) ax = 1;
            if (a == TextAnchor.UpperLeft || a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight) ay = 1;
            if (a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight) ay = 0;
            // Places the box by alignment: left alignment gives centre xMin + w/2, right gives
            // xMax - w/2, centred gives the rect centre.
            c = new Vector2(r.xMin + ax * r.width + (1/2f-ax) * w, r.yMin + ay * r.height + (1/2f-ay) * h);
        }

        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1/2f, 1/2f);
        rt.localScale = trt.localScale;
        rt.rotation = trt.rotation;
        // Pads each side and rounds to whole units; copying scale and rotation lets it follow a
        // transformed text.
        rt.sizeDelta = new Vector2(Mathf.Round(w + pad * 2), Mathf.Round(h + pad * 2));
        rt.position = trt.TransformPoint(c);
    }
}
public static class Sfx
{
    public static float volume = .8f;
    static List<AudioSource> pool = new List<AudioSource>();
    static Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
    static GameObject host;

    static AudioClip Clip(string n)
    {
        // Missing clips are cached as null and not loaded again.
        if (!cache.TryGetValue(n, out var c)) { c = Resources.Load<AudioClip>("Sfx/" + n); cache[n] = c; }
        return c;
    }

    static AudioSource Free()
    {
        if (host == null) host = new GameObject("Sfx");
        // Reuses the first idle source and skips destroyed ones; otherwise the pool grows under a
        // lazily made host.
        foreach (var s in pool) if (s != null && !s.isPlaying) return s;
        var go = new GameObject("src");
        go.transform.SetParent(host.transform);
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false; a.spatialBlend = 0;
        pool.Add(a);
        return a;
    }

    public static AudioSource Play(string prefix, int count = 1, float vol = 1f)
    {
        // Picks a random variant from 1 to count, e.g. count 3 picks prefix_1 to prefix_3; a
        // missing clip returns null.
        int i = Random.Range(1, count + 1);
        AudioClip c = Clip(prefix + "_" + i);
        if (c == null) return null;
        var s = Free();
        s.spatialBlend = 0;
        s.clip = c;
        s.pitch = Random.Range(.97f, 1.03f);
        // 10^(±1/20) scales volume by about 0.89 to 1.12.
        s.volume = volume * vol * Mathf.Pow(10, Random.Range(-1f, 1f) / 20); // ±1 dB jitter
        s.Play();
        return s;
    }

    static Dictionary<EKind, int> voiceOf = new Dictionary<EKind, int>();
    static List<AudioClip[]> voiceGroups;

    public static void EnemyVoice(EKind kind, int slot, Vector3 pos)
    {
        if (voiceGroups == null)
        {
            var all = new List<AudioClip>(Resources.LoadAll<AudioClip>("EnemyVoices"));
            all.Sort((a, b) => System.String.CompareOrdinal(a.name, b.name));
            voiceGroups = new List<AudioClip[]>();
            // Clips sorted by ordinal name are cut into consecutive triples, dropping one or two
            // leftovers; the group order is then shuffled.
            for (int i = 0; i + 2 < all.Count; i += 3) voiceGroups.Add(new[] { all[i], all[i + 1], all[i + 2] });
            var order = new List<int>();
            for (int i = 0; i < voiceGroups.Count; i++) order.Add(i);
            for (int i = 0; i < order.Count; i++) { int j = Random.Range(i, order.Count); (order[i], order[j]) = (order[j], order[i]); }
            int k = 0;                              // kinds round-robin around the shuffled pool
            if (order.Count > 0)
                foreach (EKind kd in System.Enum.GetValues(typeof(EKind))) voiceOf[kd] = order[k++ % order.Count];
        }
        // With no groups voiceOf stays empty, so the call ends here.
        if (voiceGroups.Count == 0) return;
        AudioClip c = voiceGroups[voiceOf[kind]][Mathf.Clamp(slot, 0, 2)];
        var s = Free();
        s.transform.position = pos;
        // Slot is clamped to 0 to 2; voices play in 3D with linear falloff between 2 and 30 units.
        s.spatialBlend = 1;         // sounds come from where they are
        s.minDistance = 2;
        s.maxDistance = 30;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.clip = c;
        s.pitch = Random.Range(.97f, 1.03f);
        s.volume = volume;
        s.Play();
    }
}
