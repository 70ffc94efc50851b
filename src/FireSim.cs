using System.Collections.Generic;
using UnityEngine;

/// 炎の粒子シミュレーション。表示の半分の解像度のバッファへ
/// 前後2枚（back/front）に分けて粒子を円で塗り、テクスチャに反映する。
public class FireSim {
  public const int MaxP = 1600;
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

  public FireSim(float originX, float originY, int widthPx, int heightPx, Color32[] palette) {
    ox = originX; oy = originY;
    // Integer halving drops an odd last pixel, for example 301 px gives 150.
    cw = widthPx / 2; ch = heightPx / 2;
    back = NewTex(); front = NewTex();
    bufB = new Color32[cw * ch];
    bufF = new Color32[cw * ch];
    pal = palette;
  }
  Texture2D NewTex() {
    Texture2D t = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
    t.filterMode = FilterMode.Point;
    t.wrapMode = TextureWrapMode.Clamp;
    return t;
  }

  public void Step(float dt) {
    if (dt <= 0f) return;
    // The rates extrapolate above 1; at 1.4 the outline spawns 60 + 540 × 1.4 = 816 per second.
    float amt = Mathf.Clamp(amount, 0f, 1.4f);
    if (suck <= 0f && outline.Count > 0) {
      // Fractions carry between frames. At amount 1 and 1/60 s this adds 10 outline and about 1.83
      // core particles.
      accO += Mathf.LerpUnclamped(60f, 600f, amt) * spawnMul * dt;
      accA += Mathf.LerpUnclamped(20f, 110f, amt) * spawnMul * dt;
    }
    // Checks the raw amount, so a negative amount also drops the outline fraction.
    if (amount <= 0.001f) accO = 0f;  // 量0なら輪郭からの端数を捨てる
    // At the MaxP cap the leftover count waits for later frames.
    while (accO >= 1f && ps.Count < MaxP) { accO -= 1f; Spawn(false, amt); }
    while (accA >= 1f && ps.Count < MaxP) { accA -= 1f; Spawn(true, amt); }
    if (column > 0f) {
      column -= dt;
      // About 500 per second, and at least one per frame.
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
    // Runs backwards so RemoveAt does not skip the next particle.
    for (int i = ps.Count - 1; i >= 0; i--) {
      P p = ps[i];
      p.age += dt;
      if (p.age >= p.life) { ps.RemoveAt(i); continue; }
      // The 60 pull and the 0.85 damping apply per step, so the pull depends on frame rate. Blown
      // particles (kind 2) ignore it.
      if (suck > 0f && p.kind != 2) {
        Vector2 tgt = suckTarget ?? aorta;
        p.vx += (tgt.x - p.x) * 60f * dt; p.vy += (tgt.y - p.y) * 60f * dt;
        p.vx *= 0.85f; p.vy *= 0.85f;
      } else if (p.kind == 2) {   // 吹き飛ばした粒子は浮力・揺らぎを止めて減速
        p.vx *= 1f - 1.5f * dt; p.vy *= 1f - 1.5f * dt;
      } else {
        p.vy += buoy * dt;
        p.vx += (Mathf.PerlinNoise(p.y * 0.05f, t * 3f + i * 0.01f) - 0.5f) * 400f * dt;
        p.x += wind.x * dt; p.y += wind.y * dt;
      }
      p.x += p.vx * dt; p.y += p.vy * dt;
      // Column particles above this height have an 8% chance per step to end as an ember.
      if (p.kind == 3 && p.y > aorta.y + 120f * scale * columnBoost && Random.value < 0.08f) {
        if (onEmber != null) onEmber(new Vector2(p.x, p.y));
        ps.RemoveAt(i);
        continue;
      }
      ps[i] = p;
    }
  }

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
      // Life is measured from the current age, so each particle lasts another 0.2 to 0.4 s.
      p.life = p.age + Random.Range(0.2f, 0.4f);
      ps[i] = p;
    }
    Vector2 mid = outline.Count > 0 ? outline[outline.Count / 2] : aorta;
    // Up to 5 bursts of 14, so 70 extra particles, still limited by MaxP.
    for (int b = 0; b < 5; b++) {
      float ivx = dir.x * Random.Range(150f, 300f);
      float ivy = dir.y * Random.Range(80f, 220f) + Random.Range(-60f, 60f);
      float bx = mid.x + Random.Range(-14f, 14f), by = mid.y + Random.Range(-10f, 20f);
      for (int k = 0; k < 14 && ps.Count < MaxP; k++)
        ps.Add(new P { x = bx + Random.Range(-5f, 5f), y = by + Random.Range(-5f, 5f),
          vx = ivx, vy = ivy, life = Random.Range(0.25f, 0.45f), r = Random.Range(3f, 6f), kind = 2, front = Random.value < 0.5f });
    }
    accO = 0f; accA = 0f;
  }

  public void Draw() {
    System.Array.Clear(bufB, 0, bufB.Length);
    System.Array.Clear(bufF, 0, bufF.Length);
    for (int k = 0; k < ps.Count; k++) {
      P p = ps[k];
      float f = p.age / p.life;
      // The palette runs from first to last entry over a particle's life.
      int ci = Mathf.Clamp((int)(f * pal.Length), 0, pal.Length - 1);
      // The radius shrinks to 40% by the end and is halved for the buffer.
      float rr = Mathf.Max(0.5f, p.r * (1f - f * 0.6f) / 2f);  // バッファ上の半径（下限0.5）
      float cx = (p.x - ox) / 2f, cy = (p.y - oy) / 2f;
      // Later particles overwrite earlier ones with no blending.
      Fill(p.front ? bufF : bufB, cx, cy, rr, pal[ci]);
    }
    back.SetPixels32(bufB); back.Apply(false);
    front.SetPixels32(bufF); front.Apply(false);
  }
  void Fill(Color32[] buf, float cx, float cy, float r, Color32 col) {
    int x0 = Mathf.FloorToInt(cx - r), x1 = Mathf.CeilToInt(cx + r);
    int y0 = Mathf.FloorToInt(cy - r), y1 = Mathf.CeilToInt(cy + r);
    float r2 = r * r;
    for (int y = Mathf.Max(0, y0); y <= Mathf.Min(ch - 1, y1); y++)
      for (int x = Mathf.Max(0, x0); x <= Mathf.Min(cw - 1, x1); x++) {
        // Pixel centres are tested against the circle.
        float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
        if (dx * dx + dy * dy <= r2) buf[y * cw + x] = col;
      }
  }
  public static Color32[] LoadPalette() {
    Texture2D pal = Resources.Load<Texture2D>("Hand/fire_palette");
    Color32[] p = new Color32[6];
    // Takes the pixels at x = 0, 2, …, 10 of row 0, so the texture must be at least 11 pixels
    // wide.
    for (int i = 0; i < 6; i++) p[i] = pal.GetPixel(i * 2, 0);
    return p;
  }
}
