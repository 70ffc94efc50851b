/*
 * Drives the first-person right-hand sprite. Each Tick moves the sprite with a damped spring
 * toward a target built from walk bob, look lag and jump or landing impulses. It then plays any
 * weapon-switch dip, advances live fireballs, and runs a four-phase fire cycle timed from
 * Run.FireRate. Attacks spend Game.I.fire through Run.ShotCost and resolve as hitscan rays, swept
 * fireball projectiles or a melee kill. Every flame, flash and line goes to ScreenFx in frame
 * coordinates taken from the root's position. Create runs Build, which must happen before SetFrame
 * or Tick touch sr and root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class RightHand : MonoBehaviour
{
    SpriteRenderer sr;
    Transform root;
    /// <summary>
    /// off is the spring's displacement from basePos and offVel its velocity; impulse gathers kicks
    /// during a tick and is zeroed once it has been added to offVel.
    /// </summary>
    Vector2 off, offVel;
    Vector2 impulse;
    float bobPhase;
    /// <summary>
    /// Smoothed offsets that push the hand opposite the camera's yaw and pitch change.
    /// </summary>
    float lagX, lagY;
    /// <summary>
    /// While positive, the hand jitters by up to 3 units each tick.
    /// </summary>
    float tremorT;
    /// <summary>
    /// Keyed "move_frame" (e.g. "horns_windup") plus the two phone keys; SetFrame builds the same
    /// keys.
    /// </summary>
    readonly Dictionary<string, Sprite> sprites = new();

    enum Ph { Idle, Windup, Action, Return }
    Ph ph = Ph.Idle;
    /// <summary>
    /// phT is the time spent in the current phase; period is the seconds per whole shot cycle.
    /// </summary>
    float phT;
    float period;
    bool hornLeft;
    int shotCount;
    bool wasGrounded = true;
    /// <summary>
    /// -1 means no switch is running; otherwise it holds the seconds since SwitchTo.
    /// </summary>
    float switchT = -1;
    Move switchTo;
    public bool phoneMode;
    string phoneSprite;
    public bool visible = true;

    public static RightHand Create(Transform parent)
    {
        var go = new GameObject("RightHand") { layer = PixelView.HandLayer };
        go.transform.SetParent(parent, false);
        var rh = go.AddComponent<RightHand>();
        rh.Build();
        return rh;
    }

    void Build()
    {
        root = new GameObject("RightRoot").transform;
        root.gameObject.layer = PixelView.HandLayer;
        root.SetParent(transform, false);
        var spriteGo = new GameObject("sprite") { layer = PixelView.HandLayer };
        spriteGo.transform.SetParent(root, false);
        sr = spriteGo.AddComponent<SpriteRenderer>();
        sr.sharedMaterial = Hand.Mat2D;
        sr.sortingOrder = 20;
        // Loads 4 moves × 4 frames = 16 sprites; the names must match MoveKey output and the frame
        // names passed to SetFrame.
        foreach (var m in new[] { "finger", "fireball", "horns", "punch" })
            foreach (var f in new[] { "idle", "windup", "action", "return" })
                sprites[$"{m}_{f}"] = Load($"RightHand/hand_{m}_{f}");
        sprites["phone_hero"] = Load("RightHand/hand_phone_hero");
        sprites["phone_operator"] = Load("RightHand/hand_phone_operator");
        SetFrame("idle");
    }

    /// <summary>
    /// Bottom-left pivot at 1 pixel per unit, so root offsets count in texture pixels.
    /// </summary>
    static Sprite Load(string p)
    {
        var t = Resources.Load<Texture2D>(p);
        return Sprite.Create(t, new Rect(0, 0, t.width, t.height), Vector2.zero, 1);
    }

    /// <summary>
    /// Any other move, Punch included, maps to "punch".
    /// </summary>
    static string MoveKey(Move m) => m switch { Move.Horns => "horns", Move.Fireball => "fireball", Move.Finger => "finger", _ => "punch" };

    /// <summary>
    /// In phone mode the frame name is ignored and the stored phone sprite is shown.
    /// </summary>
    void SetFrame(string f) => sr.sprite = phoneMode ? sprites[phoneSprite] : sprites[$"{MoveKey(Run.active)}_{f}"];

    public void SetVisible(bool v) { visible = v; root.gameObject.SetActive(v); }

    public void SetPhone(string which)
    {
        // Passing null leaves phone mode.
        phoneMode = which != null;
        phoneSprite = which;
        SetFrame("idle");
    }

    /// <summary>
    /// Cancels the fire cycle and any switch, drops fireballs in flight and settles the spring;
    /// lag, bob phase and tremor keep their values.
    /// </summary>
    public void ResetState()
    {
        ph = Ph.Idle;
        switchT = -1;
        fireballs.Clear();
        off = offVel = Vector2.zero;
        SetFrame("idle");
    }

    /// <summary>
    /// Only records the target; Tick changes Run.active once switchT reaches 0.25.
    /// </summary>
    public void SwitchTo(Move m)
    {
        switchTo = m;
        switchT = 0;
    }

    readonly Vector2 basePos = new(32, -166);
    /// <summary>
    /// Flame points in sprite-canvas pixels measured from the top-left. Keys that are absent, such
    /// as every punch frame and every windup or return frame, emit nothing.
    /// </summary>
    static readonly Dictionary<string, Vector2[]> Emit = new()
    {
        ["finger_idle"] = new[] { new Vector2(50, 70) },
        ["finger_action"] = new[] { new Vector2(70, 34) },
        ["horns_idle"] = new[] { new Vector2(66, 20), new Vector2(130, 22) },
        ["horns_action"] = new[] { new Vector2(66, 22), new Vector2(122, 18) },
        ["fireball_idle"] = new[] { new Vector2(81, 70) },
        ["fireball_action"] = new[] { new Vector2(96, 58) },
    };

    /// <summary>
    /// Flips y against a 214-pixel canvas height and adds the root position, e.g. (50,70) becomes
    /// root + (50,144).
    /// </summary>
    Vector2 FrameToScreen(Vector2 canvasTopLeft)
    {
        return (Vector2)root.localPosition + new Vector2(canvasTopLeft.x, 214 - canvasTopLeft.y);
    }

    /// <summary>
    /// p is the position, v the velocity and t the age; hit holds enemies already damaged.
    /// </summary>
    class Ballp { public Vector3 p, v; public float t; public HashSet<Enemy> hit = new(); }
    readonly List<Ballp> fireballs = new();

    public void Tick(float dt, Player pl, bool allowFire)
    {
        // With a zero or negative dt nothing runs, not even effect spawning.
        if (dt <= 0) return;
        // ---------- inertia ----------
        Vector2 v = pl.LocalSpeed();
        float fwd = v.magnitude;
        bool grounded = pl.cc.isGrounded;
        // Bob strength rises to full at 12 units/s, and there is none in the air or while sliding.
        float speedF = (grounded && !pl.sliding) ? Mathf.Clamp01(fwd / 12f) : 0;
        bobPhase += fwd * dt * 1.1f;
        // The y term uses the absolute sine, so it only dips and does so twice per side-to-side
        // swing.
        Vector2 bob = new(-Mathf.Sin(bobPhase) * 5 * speedF, -Mathf.Abs(Mathf.Sin(bobPhase)) * 6 * speedF);
        // Frame-rate-independent smoothing: at dt=1/60 the lerp factor is 1-exp(-0.2) ≈ 0.18.
        lagX = Mathf.Lerp(lagX, Mathf.Clamp(-pl.yawDelta * 2.5f, -24, 24), 1 - Mathf.Exp(-12 * dt));
        lagY = Mathf.Lerp(lagY, Mathf.Clamp(-pl.pitchDelta * 2.5f, -16, 16), 1 - Mathf.Exp(-12 * dt));
        if (pl.jumpedThisFrame) impulse += new Vector2(0, 10);
        // Landing means grounded now but not on the previous tick.
        if (grounded && !wasGrounded) impulse += new Vector2(0, -8);
        wasGrounded = grounded;
        var target = bob + new Vector2(lagX, lagY);
        // ---------- weapon switch animation ----------
        if (switchT >= 0)
        {
            switchT += dt;
            // k ramps from 0 to 1 over 0.25 s, then back to 0 over the next 0.25 s; e.g. switchT
            // 0.375 gives k 0.5, a 70-unit drop.
            float k = switchT < 0.25f ? switchT / 0.25f : switchT < 0.5f ? 1 - (switchT - 0.25f) / 0.25f : 0;
            target += new Vector2(0, -140 * k);
            // The weapon changes at the lowest point of the dip; the inequality keeps this to a
            // single swap.
            if (switchT >= 0.25f && Run.active != switchTo)
            {
                Run.active = switchTo;
                SetFrame("idle");
                ph = Ph.Idle;
            }
            for (int i = 0; i < 3 && switchT < 0.6f; i++)
                ScreenFx.I.Flame(FrameToScreen(new Vector2(Random.Range(60f, 220f), Random.Range(30f, 200f))), 3);
            // Ending the switch also unblocks the fire cycle, which the early return below holds
            // off until then.
            if (switchT > 0.6f) switchT = -1;
        }
        // Impulses go straight into velocity: a jump's 10 becomes +300.
        offVel += impulse * 30;
        impulse = Vector2.zero;
        const float stiffness = 300f;
        // Semi-implicit spring: the velocity is updated first, then it moves the position.
        offVel += (target - off) * stiffness * dt;
        offVel *= Mathf.Exp(-18 * dt);
        off += offVel * dt;
        var tr = tremorT > 0 ? Random.insideUnitCircle * 3 : Vector2.zero;
        tremorT -= dt;
        var pos = basePos + off + tr;
        // Snaps to multiples of 2, e.g. x 33.2 → 34.
        root.localPosition = new Vector3(Mathf.Round(pos.x / 2) * 2, Mathf.Round(pos.y / 2) * 2, 0);
        // ---------- fireballs ----------
        TickFireballs(dt);
        // Fireballs keep flying in phone mode and during a switch, but the hand neither fires nor
        // emits flames.
        if (phoneMode || switchT >= 0) return;
        // ---------- fire cycle ----------
        var m = Mouse.current;
        // Mouse.current is null when no mouse is present.
        bool fire = allowFire && m != null && m.leftButton.isPressed;
        // Recomputed each tick, so rate upgrades apply mid-cycle. The phase shares 0.25 + 0.3 +
        // 0.45 sum to 1, so held fire shoots once per period (Horns at base: 7/s, ≈0.143 s).
        period = 1f / Run.FireRate(Run.active);
        phT += dt;
        switch (ph)
        {
            case Ph.Idle:
                // Reset each idle tick so the sprite follows a change of Run.active.
                SetFrame("idle");
                // CanPay only gates starting a shot; the cost is deducted in Attack.
                if (fire && CanPay()) { ph = Ph.Windup; phT = 0; SetFrame("windup"); }
                break;
            case Ph.Windup:
                // The attack fires on entering Action, after the first quarter of the period.
                if (phT >= period * 0.25f) { ph = Ph.Action; phT = 0; SetFrame("action"); Attack(); }
                break;
            case Ph.Action:
                if (phT >= period * 0.3f) { ph = Ph.Return; phT = 0; SetFrame("return"); }
                break;
            case Ph.Return:
                if (phT >= period * 0.45f)
                {
                    ph = Ph.Idle; phT = 0; SetFrame("idle");
                    // Chains straight into Windup without spending a tick in Idle.
                    if (fire && CanPay()) { ph = Ph.Windup; SetFrame("windup"); }
                }
                break;
        }
        // ---------- fire emit points ----------
        if (Run.active != Move.Punch && (ph == Ph.Idle || ph == Ph.Action))
        {
            var key = $"{MoveKey(Run.active)}_{(ph == Ph.Idle ? "idle" : "action")}";
            if (Emit.TryGetValue(key, out var pts))
                foreach (var p in pts)
                    ScreenFx.I.Flame(FrameToScreen(p), Run.active == Move.Fireball ? 4.5f : 1.6f);
        }
    }

    public void Tremor() => tremorT = 0.3f;

    /// <summary>
    /// Needs strictly more fire than the cost; moves that cost nothing always pass.
    /// </summary>
    bool CanPay()
    {
        float c = Run.ShotCost(Run.active);
        return c <= 0 || Game.I.fire > c;
    }

    void Attack()
    {
        var g = Game.I;
        var cam = PixelView.I.worldCam.transform;
        g.fire -= Run.ShotCost(Run.active);
        shotCount++;
        switch (Run.active)
        {
            case Move.Finger:
                PixelView.I.Shot(1f);
                Sfx.Play("finger");
                Game.I.player.Kick(0.8f);
                var fp0 = FrameToScreen(Emit["finger_action"][0]);
                // Body 1, head 3; passes through up to 1 + Run.Pierce enemies.
                Hitscan(cam.position, cam.forward, 1f, 3f, 1 + Run.Pierce, out var fe);
                ScreenFx.I.Flash(fp0, 5, 0.05f);
                // If the end point is behind the camera, WorldToFrame gives null and the line ends
                // at the frame centre.
                ScreenFx.I.Line(fp0, ScreenFx.WorldToFrame(fe) ?? Vector2.zero, 0.05f, 1.5f, false);
                break;
            case Move.Horns:
                // Shot effect on every other horns shot.
                if (shotCount % 2 == 0) PixelView.I.Shot(0.5f);
                Sfx.Play("rapid");
                Game.I.player.Kick(0.25f);
                // Alternates between the two horn emit points.
                hornLeft = !hornLeft;
                var hp = FrameToScreen(Emit["horns_action"][hornLeft ? 0 : 1]);
                // Random jitter of ±2° about the camera's up and right axes.
                var dir = Quaternion.AngleAxis(Random.Range(-2f, 2f), cam.up)
                          * Quaternion.AngleAxis(Random.Range(-2f, 2f), cam.right) * cam.forward;
                Hitscan(cam.position, dir, 0.75f, 1.5f, 1, out var he);
                ScreenFx.I.Line(hp, ScreenFx.WorldToFrame(he) ?? Vector2.zero, 0.03f, 1.2f, true);
                break;
            case Move.Fireball:
                PixelView.I.Shot(1);
                PixelView.I.AddShake(8);
                Sfx.Play("fireball");
                Game.I.player.Kick(2);
                int n = Run.FireballCount;
                // The spread grows 2.4° for each ball beyond 5 (5 balls → 12°, 7 → 16.8°); balls
                // are spaced evenly about world up, and n == 1 avoids dividing by n-1.
                float spread = 12f + 2.4f * (n - 5);
                for (int i = 0; i < n; i++)
                {
                    var d = Quaternion.AngleAxis(n == 1 ? 0 : -spread / 2 + spread * i / (n - 1), Vector3.up) * cam.forward;
                    // Spawns slightly below and ahead of the camera, travelling at 30 units/s.
                    fireballs.Add(new Ballp { p = cam.position - Vector3.up * 0.15f + cam.forward * 0.3f, v = d * 30 });
                }
                break;
            case Move.Punch:
                PixelView.I.AddShake(4);
                Sfx.Play("punch");
                Enemy best = null;
                // Reach starts at 1.9 horizontal units within 45° of flat forward. Each accepted
                // enemy lowers bestD to its distance, and a later one still wins if it is under
                // that distance plus 0.4.
                float bestD = 1.5f;
                foreach (var e in g.level.enemies)
                {
                    if (e == null || e.dead) continue;
                    // Aims at mid-height, capped at 1 unit above the enemy's position.
                    var to = e.transform.position + Vector3.up * Mathf.Min(1f, e.height / 2) - cam.position;
                    Vector3 flat = new Vector3(to.x, 0, to.z);
                    if (flat.magnitude < bestD + 0.4f && Vector3.Angle(new Vector3(cam.forward.x, 0, cam.forward.z), flat) < 45f)
                    { bestD = flat.magnitude; best = e; }
                }
                // A punch kills outright instead of dealing damage.
                if (best != null) g.KillEnemy(best, false, true, best.transform.position + Vector3.up * best.height * 0.5f);
                break;
        }
    }

    /// <summary>
    /// Returns the number of enemies damaged; endPoint is the last enemy or wall hit, else 80 units
    /// out.
    /// </summary>
    int Hitscan(Vector3 from, Vector3 dir, float dmgBody, float dmgHead, int pierce, out Vector3 endPoint)
    {
        // Triggers are included so enemy trigger colliders register; the hits are sorted by
        // distance before use.
        var hits = Physics.RaycastAll(from, dir, 80f, ~0, QueryTriggerInteraction.Collide);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        endPoint = from + dir * 80;
        int n = 0;
        foreach (var h in hits)
        {
            // Character controllers are skipped.
            if (h.collider is CharacterController) continue;
            var e = h.collider.GetComponent<Enemy>();
            if (e != null) { if (e.dead) continue; Game.I.DamageEnemy(e, dmgBody, dmgHead, h.point, dir); n++; endPoint = h.point; if (n >= pierce) break; continue; }
            // Other triggers pass through; the first solid collider stops the ray with a wall
            // effect.
            if (h.collider.isTrigger) continue;
            endPoint = h.point; WallHit(h.point);
            break;
        }
        return n;
    }

    static void WallHit(Vector3 p)
    {
        var f = ScreenFx.WorldToFrame(p);
        if (f == null) return;
        ScreenFx.I.Flash(f.Value, 4, 0.05f);
        ScreenFx.I.Sparks(f.Value, 6, 90, 0.25f);
    }

    /// <summary>
    /// Iterates backward so that RemoveAt skips no entries.
    /// </summary>
    void TickFireballs(float dt)
    {
        var cam = PixelView.I.worldCam.transform;
        for (int i = fireballs.Count - 1; i >= 0; i--)
        {
            var b = fireballs[i];
            b.t += dt;
            Vector3 step = b.v * dt;
            // A 1 s lifetime, about 30 units of travel.
            bool dead = b.t > 1f;
            if (!dead)
            {
                // Sweeps a 0.1-radius sphere along this tick's step before moving.
                var hits = Physics.SphereCastAll(b.p, 0.1f, b.v.normalized, step.magnitude, ~0, QueryTriggerInteraction.Collide);
                System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (var h in hits)
                {
                    if (h.collider is CharacterController) continue;
                    var e = h.collider.GetComponent<Enemy>();
                    // Distance 0 means the sphere overlapped at the start, so b.p stands in for
                    // the point. Damage falls from 3 within 3 units to 1 at 10+, e.g. 6.5 → 2.
                    if (e != null) { if (e.dead || b.hit.Contains(e)) continue; b.hit.Add(e); var hp = h.distance <= 0 ? b.p : h.point; float d = (hp - cam.position).magnitude; float dmg = Mathf.Lerp(3f, 1f, Mathf.InverseLerp(3, 10, d)); Game.I.DamageEnemy(e, dmg, dmg, hp, b.v.normalized); dead = true; break; }
                    if (!h.collider.isTrigger) { WallHit(h.point == Vector3.zero ? b.p : h.point); dead = true; break; }
                }
            }
            // A ball that hit something or aged out is removed before it moves.
            if (dead) { fireballs.RemoveAt(i); continue; }
            b.p += step;
            var f = ScreenFx.WorldToFrame(b.p);
            if (f != null)
            {
                float d = (b.p - cam.position).magnitude;
                // Turns the ball's 0.2-unit width at distance d into frame pixels from the
                // vertical field of view, clamped to 1.5–30.
                float world = 0.2f / (2 * d * Mathf.Tan(PixelView.I.baseFov * 0.5f * Mathf.Deg2Rad)) * PixelView.H;
                ScreenFx.I.DrawBall(f.Value, Mathf.Clamp(world, 1.5f, 30));
                var trail = ScreenFx.WorldToFrame(b.p - b.v.normalized * 0.4f);
                // A trailing flame 0.4 units behind along the motion.
                if (trail != null) ScreenFx.I.Flame(trail.Value, Mathf.Clamp(world * 0.4f, 1, 6));
            }
        }
    }
}
