/*
 * Builds and animates a layered 2D hand sprite that holds a fire simulation, and drives both from
 * movement input passed in each tick. Create makes the object, and Build loads masks and textures,
 * seeds the FireSim with outline points and an aorta centre, and stacks sprite layers so the
 * fire's back and front textures sit around the heart art. Tick, given a frame delta, advances the
 * kill and warmer timers, the low-fire flicker and smoke, and either a spring-driven sway or a
 * scripted death slide. It then steps and draws the fire and moves pooled particle sprites.
 * OnDamage, OnKill, StealFire and Die only set timers, impulses and fire fields that Tick later
 * consumes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Hand : MonoBehaviour
{
    public static Material Mat2D;
    public FireSim fire;

    /// <summary>
    /// Rest position of root in parent space, and the point root slides to while dying.
    /// </summary>
    readonly Vector2 basePos = new Vector2(-310, -160);
    readonly Vector2 deathPos = new Vector2(-280, -210);
    Transform root;
    SpriteRenderer fireBack, fireFront;
    Sprite[] embers, sparks, wax, smoke;

    /// <summary>
    /// One particle in root-local units: g is added to v.y each tick, and fps 0 keeps a single
    /// randomly chosen frame for its whole life.
    /// </summary>
    class Fx { public SpriteRenderer sr; public Vector2 p, v; public float age, life, g, fps; public Sprite[] frames; }
    readonly List<Fx> fx = new();
    /// <summary>
    /// Disabled renderers kept for reuse; expired particles and ResetState push theirs back here.
    /// </summary>
    readonly Stack<SpriteRenderer> pool = new();

    SpriteRenderer warmerSr;
    /// <summary>
    /// -1 means the warmer overlay is inactive; otherwise this counts seconds since StealFire.
    /// </summary>
    float warmerT = -1;

    /// <summary>
    /// Spring state for the hand sway; impulse collects kicks until the next non-dying Tick applies
    /// and clears it.
    /// </summary>
    Vector2 off, offVel;
    Vector2 impulse;
    float bobPhase;
    bool wasGrounded = true;
    float tremorT;
    public bool visible = true;
    float lagX, lagY;

    public static Hand Create(Transform parent)
    {
        // One material is created on first use and shared by every instance and layer.
        if (Mat2D == null) Mat2D = new Material(Shader.Find("Svet/Unlit2D"));
        var go = new GameObject("Hand");
        go.transform.SetParent(parent, false);
        go.layer = PixelView.HandLayer;
        var h = go.AddComponent<Hand>();
        h.Build();
        return h;
    }

    static Sprite Spr(Texture2D t, Vector2 pivot, float ppu = 1)
        => Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu);

    SpriteRenderer Layer(string n, Sprite s, int order, Transform parent)
    {
        var go = new GameObject(n) { layer = PixelView.HandLayer };
        go.transform.SetParent(parent, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s; sr.sortingOrder = order; sr.sharedMaterial = Mat2D;
        return sr;
    }

    void Build()
    {
        root = new GameObject("HandRoot").transform; root.gameObject.layer = PixelView.HandLayer;
        root.SetParent(transform, false);
        var pal = FireSim.LoadPalette();
        fire = new FireSim(16f, -40f, 256, 360, pal);
        var mask = Resources.Load<Texture2D>("Hand/mask_heart_outline");
        var mp = mask.GetPixels32();
        // Samples every second pixel on both axes, so each red sample above 127 adds the centre of
        // its 2x2 block: pixel (4,6) adds (5,7).
        for (int y = 0; y < mask.height; y += 2)
            for (int x = 0; x < mask.width; x += 2)
                if (mp[y * mask.width + x].r > 127) fire.outline.Add(new Vector2(x + 1, y + 1));
        var ao = Resources.Load<Texture2D>("Hand/mask_aorta");
        var ap = ao.GetPixels32();
        Vector2 s = Vector2.zero; int n = 0;
        // The aorta point is the centroid of red pixels, measured at pixel centres, with (140,139)
        // used when the mask has none.
        for (int y = 0; y < ao.height; y++)
            for (int x = 0; x < ao.width; x++)
                if (ap[y * ao.width + x].r > 127) { s += new Vector2(x + 0.5f, y + 0.5f); n++; }
        fire.aorta = n > 0 ? s / n : new Vector2(140, 139);
        // Each ember the fire reports rises at 60 to 120 units/s with sideways drift, has no
        // gravity, and animates at 10 fps for 0.4 to 0.8 s.
        fire.onEmber = p => SpawnFx(embers, p, new Vector2(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(60f, 120f)), UnityEngine.Random.Range(0.4f, 0.8f), 0, 10);

        Layer("L1_hand_back", Spr(Resources.Load<Texture2D>("Hand/L1_hand_back"), Vector2.zero), 0, root);
        // Fire textures use 0.5 pixels per unit, so one texel spans two units, and they are
        // shifted by the fire's own origin.
        fireBack = Layer("L2_fire", Spr(fire.back, Vector2.zero, 0.5f), 1, root);
        fireBack.transform.localPosition = new Vector3(fire.ox, fire.oy, 0);
        Layer("L3_heart", Spr(Resources.Load<Texture2D>("Hand/L3_heart"), Vector2.zero), 2, root);
        fireFront = Layer("L4_fire", Spr(fire.front, Vector2.zero, 0.5f), 3, root);
        fireFront.transform.localPosition = new Vector3(fire.ox, fire.oy, 0);
        Layer("L5_fingers", Spr(Resources.Load<Texture2D>("Hand/L5_fingers"), Vector2.zero), 4, root);
        warmerSr = Layer("warmer_hands", Spr(Resources.Load<Texture2D>("Story/warmer_hands_overlay_160x160"), Vector2.zero), 6, root);
        warmerSr.gameObject.SetActive(false);
        embers = LoadSeq("FX/ember", 3); sparks = LoadSeq("FX/spark", 2); wax = LoadSeq("FX/wax_drip", 10); smoke = LoadSeq("FX/smoke_puff", 6);
    }

    static Sprite[] LoadSeq(string prefix, int n)
    {
        var a = new Sprite[n];
        // Frames load as prefix_01, prefix_02 and so on: two digits, counting from 1.
        for (int i = 0; i < n; i++) a[i] = Spr(Resources.Load<Texture2D>($"{prefix}_{i + 1:00}"), new Vector2(.5f, .5f));
        return a;
    }

    void SpawnFx(Sprite[] frames, Vector2 p, Vector2 v, float life, float g, float fps)
    {
        // Reuses a pooled renderer when one exists; order 5 draws particles above the fingers (4)
        // and below the warmer (6).
        var sr = pool.Count > 0 ? pool.Pop() : Layer("fx", null, 5, root);
        sr.gameObject.SetActive(true);
        sr.sprite = frames[fps > 0 ? 0 : UnityEngine.Random.Range(0, frames.Length)];
        fx.Add(new Fx { sr = sr, p = p, v = v, life = life, g = g, frames = frames, fps = fps });
    }

    public void SetVisible(bool v) { visible = v; root.gameObject.SetActive(v); }

    public Vector2 Offset => off;

    public void ResetState()
    {
        dying = false; deathT = 0; off = offVel = Vector2.zero;
        root.localScale = Vector3.one;
        warmerT = -1; if (warmerSr) warmerSr.gameObject.SetActive(false);
        fire.suckTarget = null; fire.ps.Clear(); fire.suck = 0; fire.column = 0; fire.spawnMul = 1;
        // Returns every live particle renderer to the pool before the list is cleared.
        foreach (var f in fx) { f.sr.gameObject.SetActive(false); pool.Push(f.sr); }
        fx.Clear();
    }

    public void OnDamage()
    {
        // Sparks and wax burst from 30 units below the aorta and fly mostly leftwards. Sparks keep
        // one random frame under gravity -200, while wax animates at 16 fps under gravity -600.
        fire.Blow(new Vector2(-1, -0.7f).normalized);
        var aorta = fire.aorta + new Vector2(0, -30f);
        for (int i = 0; i < 7; i++)
            SpawnFx(sparks, aorta + UnityEngine.Random.insideUnitCircle * 12, new Vector2(UnityEngine.Random.Range(-260f, -60f), UnityEngine.Random.Range(-160f, 80f)), UnityEngine.Random.Range(0.25f, 0.5f), -200, 0);
        for (int i = 0; i < 4; i++)
            SpawnFx(wax, aorta + UnityEngine.Random.insideUnitCircle * 10, new Vector2(UnityEngine.Random.Range(-200f, -40f), UnityEngine.Random.Range(-60f, 120f)), UnityEngine.Random.Range(0.4f, 0.7f), -600, 16);
        impulse += new Vector2(-10, -8);
        tremorT = 0.3f;
    }

    public void OnKill(bool first = false)
    {
        // The column is not raised here. Tick counts killDelay down and only then copies
        // killColumn into fire.column. A first kill uses 0.45 with a 1.7 boost; later kills use
        // 0.25 with 1.
        fire.columnBoost = first ? 1.7f : 1f;
        killColumn = first ? 0.45f : 0.25f;
        fire.suck = 0.08f;
        killDelay = 0.08f;
        impulse += new Vector2(0, 12);
    }

    public void StealFire()
    {
        warmerT = 0;
        warmerSr.gameObject.SetActive(true);
        tremorT = 0.3f;
    }

    void TickWarmer(float dt)
    {
        if (warmerT < 0) return;
        warmerT += dt;
        var dest = new Vector2(68, 2);
        // The off-screen start, 120 left and 170 below dest.
        var offscreen = dest + new Vector2(-120, -170);
        // The timeline runs 0 to 0.2 s sliding in, 0.2 to 0.8 s holding, and 0.8 to 1.0 s sliding
        // out. At 0.9 s the lerp factor is (0.9-0.8)/0.2 = 0.5, which is halfway back.
        Vector2 p = warmerT < 0.2f ? Vector2.Lerp(offscreen, dest, warmerT / 0.2f)
            : warmerT < 0.8f ? dest : Vector2.Lerp(dest, offscreen, (warmerT - 0.2f - 0.6f) / 0.2f);
        warmerSr.transform.localPosition = new Vector3(Snap(p.x), Snap(p.y), 0);
        // While holding, the fire is pulled toward dest plus (80,70), which is (148,72).
        if (warmerT > 0.2f && warmerT < 0.8f) { fire.suck = 0.05f; fire.suckTarget = dest + new Vector2(80, 70); }
        else fire.suckTarget = null;
        if (warmerT > 1f) { warmerT = -1; warmerSr.gameObject.SetActive(false); fire.suckTarget = null; }
    }

    public bool dying;
    float deathT;
    Action onDead;
    public void Die(Action done)
    {
        dying = true; deathT = 0; onDead = done;
        fire.amount = 0.15f;
    }

    float killDelay, killColumn = 0.25f;
    float lowTimer, smokeTimer;
    public void Tick(float dt, float speedFwd, float speedSide, float vy, bool grounded, bool sliding, float yawDelta, float pitchDelta, bool jumped)
    {
        // A zero or negative delta leaves every timer, spring and particle unchanged.
        if (dt <= 0) return;
        if (killDelay > 0) { killDelay -= dt; if (killDelay <= 0) fire.column = killColumn; }
        TickWarmer(dt);
        // While the fire burns low (between 0 and 0.25), the spawn rate is re-rolled every 0.05 s
        // and smoke puffs rise every 0.15 to 0.35 s.
        if (!dying && fire.amount < 0.25f && fire.amount > 0)
        {
            lowTimer -= dt;
            if (lowTimer <= 0) { lowTimer = 0.05f; fire.spawnMul = UnityEngine.Random.Range(0.15f, 1.2f); }
            smokeTimer -= dt;
            if (smokeTimer <= 0) { smokeTimer = UnityEngine.Random.Range(0.15f, 0.35f); SpawnSmoke(fire.aorta + new Vector2(UnityEngine.Random.Range(-14f, 14f), -6)); }
        }
        else if (!dying) fire.spawnMul = 1;

        Vector2 offset;
        if (dying)
        {
            deathT += dt;
            // The slide finishes at 0.12 s, and the scale doubles after 0.06 s. The fire amount,
            // 0.15 - 0.2t, reaches 0 at 0.75 s, which is also when spawning stops.
            float k = Mathf.Clamp01(deathT / 0.12f);
            offset = Vector2.zero;
            root.localScale = deathT > 0.06f ? new Vector3(2, 2, 1) : Vector3.one;
            Vector2 p = Vector2.Lerp(basePos, deathPos, k);
            fire.amount = Mathf.Max(0, 0.15f - deathT * 0.2f); fire.spawnMul = deathT < 0.75f ? 1 : 0;
            if (deathT > 0.3f && deathT < 2f)
            {
                smokeTimer -= dt;
                if (smokeTimer <= 0) { smokeTimer = 0.06f; SpawnSmoke(fire.aorta + new Vector2(UnityEngine.Random.Range(-3f, 3f), 0)); }
            }
            root.localPosition = new Vector3(Snap(p.x), Snap(p.y), 0);
            fire.wind = Vector2.zero;
            // Clearing dying makes the callback fire once, 2.4 s after Die.
            if (deathT > 2.4f) { dying = false; onDead?.Invoke(); }
        }
        else
        {
            float speed = new Vector2(speedFwd, speedSide).magnitude;
            // Bobbing applies only when grounded and not sliding, and reaches full strength at
            // speed 12. The y term uses |sin|, so the hand dips twice per x swing.
            float moveK = grounded && !sliding ? Mathf.Clamp01(speed / 12f) : 0;
            bobPhase += speed * dt * 1.1f;
            offset = new Vector2(Mathf.Sin(bobPhase) * 5f * moveK, -Mathf.Abs(Mathf.Sin(bobPhase)) * 6f * moveK);

            // Exponential smoothing toward a clamped look offset: at dt = 1/60 the factor
            // 1-exp(-0.2) is about 0.18.
            lagX = Mathf.Lerp(lagX, Mathf.Clamp(-yawDelta * 2.5f, -24f, 24f), 1 - Mathf.Exp(-12 * dt));
            lagY = Mathf.Lerp(lagY, Mathf.Clamp(-pitchDelta * 2.5f, -16f, 16f), 1 - Mathf.Exp(-12 * dt));
            if (jumped) impulse += new Vector2(0, 10);
            // A landing impulse fires only on the tick where grounded turns from false to true.
            if (grounded && !wasGrounded) impulse += new Vector2(0, -8);
            wasGrounded = grounded;
            offset += new Vector2(lagX, lagY) + (sliding ? new Vector2(0, -10) : Vector2.zero);

            // Wind pushes against strafing and yaw, downward with forward speed and rising, and
            // upward when falling. For example, speedFwd 10 with vy 0 gives y = -50.
            Vector2 wind = new Vector2(-speedSide * 6 - yawDelta * 3, -Mathf.Max(0, speedFwd) * 5 - Mathf.Max(0, vy) * 10 + Mathf.Max(0, -vy) * 4);
            if (sliding) wind.y -= 60;
            fire.wind = Vector2.Lerp(fire.wind, wind, 1 - Mathf.Exp(-10 * dt));
        }

        if (!dying)
        {
            // Damped spring: stiffness 300 toward the target offset, with exp(-18dt) decay. An
            // impulse of (0,10) adds 300 to the velocity at once.
            offVel += impulse * 30; impulse = Vector2.zero;
            offVel += (offset - off) * 300f * dt;
            offVel *= Mathf.Exp(-18 * dt);
            off += offVel * dt;
            // For 0.3 s after damage or StealFire, adds up to 3 units of random jitter each tick.
            var tr = tremorT > 0 ? UnityEngine.Random.insideUnitCircle * 3 : Vector2.zero;
            tremorT -= dt;
            var wb = basePos + off + tr;
            root.localPosition = new Vector3(Snap(wb.x), Snap(wb.y), 0);
        }

        fire.Step(dt);
        fire.Draw();

        // Iterates backwards so RemoveAt does not skip the next particle.
        for (int i = fx.Count - 1; i >= 0; i--)
        {
            var f = fx[i];
            f.age += dt;
            if (f.age >= f.life) { f.sr.gameObject.SetActive(false); pool.Push(f.sr); fx.RemoveAt(i); continue; }
            f.v.y += f.g * dt;
            f.p += f.v * dt;
            // The frame index is clamped, so a particle that outlives its animation holds the last
            // frame.
            if (f.fps > 0) f.sr.sprite = f.frames[Mathf.Min(f.frames.Length - 1, (int)(f.age * f.fps))];
            f.sr.transform.localPosition = new Vector3(Snap(f.p.x), Snap(f.p.y), 0);
        }
    }

    void SpawnSmoke(Vector2 p) => SpawnFx(smoke, p, new Vector2(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(40f, 70f)), .6f, 0, 10f);

    /// <summary>
    /// Rounds to the nearest multiple of 2, one fire texel: 3.2 becomes round(1.6) * 2 = 4.
    /// </summary>
    static float Snap(float v) => Mathf.Round(v / 2f) * 2f;
}
