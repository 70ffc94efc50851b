/*
 * Renders 2D effects into a 240×135 point-filtered texture shown by a sprite. Callers queue
 * particles, line segments and balls in frame coordinates centred on zero, as WorldToFrame
 * produces. Each LateUpdate clears the buffer, then ages and draws segments, then particles, then
 * balls, and uploads the texture. Balls last one frame, so they must be resubmitted every frame.
 * Create sets the singleton I.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Screen-space fire particles, lines and balls drawn into a low-resolution texture.</summary>
public class ScreenFx : MonoBehaviour
{
    public static ScreenFx I;
    const int CW = 240, CH = 135;

    Texture2D tex;
    Color32[] buf;
    Color32[] pal;
    readonly List<P> ps = new(1024);
    readonly List<Seg> segs = new();
    readonly List<Ball> balls = new();

    struct Ball { public Vector2 p; public float r; }
    struct P { public Vector2 p, v; public float age, life, r; public bool hot; }
    struct Seg { public Vector2 a, b; public float age, life, r; public bool sparks; }

    public static ScreenFx Create(Transform parent)
    {
        var go = new GameObject("ScreenFx") { layer = PixelView.HandLayer };
        go.transform.SetParent(parent, false);
        var fx = go.AddComponent<ScreenFx>();
        fx.Build();
        I = fx;
        return fx;
    }

    void Build()
    {
        pal = FireSim.LoadPalette();
        tex = new Texture2D(CW, CH, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        buf = new Color32[CW * CH];
        var spr = gameObject.AddComponent<SpriteRenderer>();
        // At 0.5 pixels per unit each texel spans 2 frame units, matching the halving in Fill.
        spr.sprite = Sprite.Create(tex, new Rect(0, 0, CW, CH), new Vector2(0.5f, 0.5f), 0.5f);
        spr.sharedMaterial = Hand.Mat2D;
        spr.sortingOrder = -10;
    }

    public static Vector2? WorldToFrame(Vector3 w)
    {
        var vp = PixelView.I.worldCam.WorldToViewportPoint(w);
        // Points behind or very near the camera return null.
        if (vp.z <= 0.05f) return null;
        return new Vector2((vp.x - 0.5f) * PixelView.W, (vp.y - 0.5f) * PixelView.H);
    }

    public void Sparks(Vector2 at, int n, float speed, float life)
    {
        for (int i = 0; i < n; i++)
            ps.Add(new P { p = at, v = Random.insideUnitCircle.normalized * Random.Range(speed * 0.4f, speed),
                           life = Random.Range(life * 0.5f, life), r = Random.Range(1, 2.2f) });
    }

    public void Flash(Vector2 at, float r, float life) => ps.Add(new P { p = at, life = life, r = r, hot = true });

    public void Flame(Vector2 at, float size)
    {
        int n = Mathf.CeilToInt(size);
        for (int i = 0; i < n; i++)
            ps.Add(new P { p = at + Random.insideUnitCircle * size * 0.6f,
                           v = new Vector2(Random.Range(-8f, 8f), Random.Range(20f, 45f) * Mathf.Max(0.6f, size * 0.25f)),
                           life = Random.Range(0.08f, 0.18f), r = Random.Range(1f, 1.6f) * Mathf.Max(1, size * 0.5f) });
    }

    public void Line(Vector2 a, Vector2 b, float life, float r, bool sparks)
        => segs.Add(new Seg { a = a, b = b, life = life, r = r, sparks = sparks });

    public void DrawBall(Vector2 p, float r) => balls.Add(new Ball { p = p, r = r });

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // Fully redrawn each frame.
        System.Array.Clear(buf, 0, buf.Length);
        for (int i = segs.Count - 1; i >= 0; i--)
        {
            var s = segs[i];
            s.age += dt;
            if (s.age > s.life) { segs.RemoveAt(i); continue; }
            segs[i] = s;
            float len = (s.b - s.a).magnitude;
            // About one stamp per 2 frame units; spark lines keep every third stamp, the colour
            // steps along the palette and the radius tapers to half.
            int steps = Mathf.Max(1, (int)(len / 2));
            for (int k = 0; k <= steps; k++)
            {
                float f = k / (float)steps;
                if (s.sparks && k % 3 != 0) continue;
                var c = pal[Mathf.Clamp((int)(f * 3) + (s.sparks ? 1 : 0), 0, pal.Length - 1)];
                Fill(Vector2.Lerp(s.a, s.b, f), s.r * (1 - f * 0.5f), c);
            }
        }
        for (int i = ps.Count - 1; i >= 0; i--)
        {
            var p = ps[i];
            p.age += dt;
            if (p.age >= p.life) { ps.RemoveAt(i); continue; }
            p.p += p.v * dt;
            // Drag removes 3·dt of velocity per frame.
            p.v *= 1 - 3 * dt;
            ps[i] = p;
        }
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            float f = p.age / p.life;
            // Hot particles stay on palette index 0; others move along the palette with age.
            int idx = p.hot ? 0 : Mathf.Clamp((int)(f * pal.Length), 0, pal.Length - 1);
            Fill(p.p, p.r * (p.hot ? 1 : 1 - f * 0.5f), pal[idx]);
        }
        foreach (var b in balls)
        {
            // Outer disc in pal[2] with a 60% core in pal[0].
            Fill(b.p, b.r, pal[2]);
            Fill(b.p, b.r * 0.6f, pal[0]);
        }
        balls.Clear();
        tex.SetPixels32(buf);
        tex.Apply(false);
    }

    void Fill(Vector2 at, float rPx, Color32 col)
    {
        // Offsets by CW and CH, then halves, so frame x from -CW to CW maps to texels 0 to CW.
        float fx = (at.x + CW) / 2, fy = (at.y + CH) / 2;
        float r = Mathf.Max(0.5f, rPx / 2);
        int x0 = Mathf.FloorToInt(fx - r), x1 = Mathf.CeilToInt(fx + r);
        int y0 = Mathf.FloorToInt(fy - r), y1 = Mathf.CeilToInt(fy + r);
        float r2 = r * r;
        for (int y = Mathf.Max(0, y0); y <= Mathf.Min(CH - 1, y1); y++)
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(CW - 1, x1); x++)
            {
                float dx = x + 0.5f - fx, dy = y + 0.5f - fy;
                // Later fills overwrite earlier ones, so balls draw over particles and particles
                // over segments.
                if (dx * dx + dy * dy <= r2) buf[y * CW + x] = col;
            }
    }

    /// <summary>
    /// The texture keeps its pixels until the next LateUpdate redraws it.
    /// </summary>
    public void Clear()
    {
        ps.Clear(); segs.Clear(); balls.Clear();
    }
}
