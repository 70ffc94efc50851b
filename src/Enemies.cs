/*
 * Runs each enemy as a small state machine (move, attack, dash, teleport) whose kind comes from
 * the first two characters of its id. That kind sets its speed, reach, attack timing, cooldown and
 * whether it fights at range. Each frame Update wakes idle enemies and then picks a state. Enemies
 * chase through the level's flow field and start a three-phase attack when close enough and able
 * to see the camera; they hurt the player or fire an EProj during phase 1. Poses swap each layer's
 * texture through a shared cache and a per-layer property block, which also drives the hit flash
 * and the x-ray copy. Init must run after id is assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum Move { Punch, Finger, Fireball, Horns }
/// <summary>
/// KindOf maps the ids "01" to "08" onto these values in order; every other prefix becomes Headset.
/// Declaration order sets which shuffled voice group each kind takes, so reordering or adding kinds
/// changes the pairings.
/// </summary>
public enum EKind { Police, Suit, Dog, Warmer, Fused, Runner, Window, Noise, Headset }

public class Enemy : MonoBehaviour
{
    /// <summary>
    /// One visible renderer plus its x-ray copy on the same mesh; part names the texture subfolder,
    /// rest is the still frame and fallback, and cur is the texture last applied so the flash can
    /// be reapplied without reloading.
    /// </summary>
    class Layer { public MeshRenderer mr; public MeshRenderer xr; public string part; public Texture2D rest; public Texture2D cur; public MaterialPropertyBlock mpb = new MaterialPropertyBlock(); }
    readonly List<Layer> layers = new List<Layer>();
    /// <summary>
    /// Static, so every enemy shares loaded textures; a path that fails to load is stored as null
    /// and not retried.
    /// </summary>
    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    public EKind kind;
    public string id;            // "01"〜"13"
    public Level level;
    public float height;

    /// <summary>
    /// Fused enemies get 9 hit points and all others 3; the first attack and dash cooldowns are
    /// random so enemies spawned together do not act in step.
    /// </summary>
    public void Init()
    {
        kind = KindOf(id);
        hp = kind == EKind.Fused ? 9 : 3;
        cd = UnityEngine.Random.Range(0.5f, 1.5f);
        dashCd = UnityEngine.Random.Range(2f, 4f);
        SetPose("walk", 1);
    }

    public static EKind KindOf(string id)
    {
        // Needs at least two characters in id; for example "05b" gives Fused and "13" gives
        // Headset.
        switch (id.Substring(0, 2))
        {
            case "01": return EKind.Police; case "02": return EKind.Suit; case "03": return EKind.Dog;
            case "04": return EKind.Warmer; case "05": return EKind.Fused; case "06": return EKind.Runner;
            case "07": return EKind.Window; case "08": return EKind.Noise; default: return EKind.Headset;
        }
    }

    /// <summary>
    /// Units per second used by Walk; Window and Noise get 0, and neither ever reaches Walk.
    /// </summary>
    float Speed { get { switch (kind)
    {
        case EKind.Police: return 2.0f; case EKind.Suit: return 6.5f; case EKind.Dog: return 9f; case EKind.Warmer: return 3.5f;
        case EKind.Fused: return 2.2f; case EKind.Runner: return 8f; case EKind.Headset: return 2.5f; default: return 0f;
    } } }
    /// <summary>
    /// Used both to start a melee attack and, plus 0.6, as the reach when the blow lands; Dog's 4
    /// is the distance its leap starts from.
    /// </summary>
    float MeleeRange { get { switch (kind)
    {
        case EKind.Runner: return 1.4f; case EKind.Fused: return 1.8f; case EKind.Dog: return 4f; case EKind.Warmer: return 1.6f; default: return 1.7f;
    } } }
    // 攻撃ポーズ1〜3の持続時間（秒）
    float[] Durations { get { switch (kind)
    {
        case EKind.Suit: return new[] { 0.25f, 0.2f, 0.3f };
        case EKind.Dog: return new[] { 0.2f, 0.35f, 0.3f };
        case EKind.Warmer: return new[] { 0.45f, 0.25f, 0.45f };
        case EKind.Fused: return new[] { 0.4f, 0.25f, 0.6f };
        case EKind.Runner: return new[] { 0.15f, 0.2f, 0.25f };
        case EKind.Window: return new[] { 0.4f, 0.25f, 0.4f };
        case EKind.Police: return new[] { 0.35f, 0.15f, 0.3f };
        default: return new[] { 0.3f, 0.25f, 0.3f };
    } } }
    /// <summary>
    /// Seconds before the next attack, assigned to cd once all three attack phases end.
    /// </summary>
    float Cooldown { get { switch (kind) { case EKind.Police: return 2.2f; case EKind.Headset: return 2.4f; case EKind.Window: return 2.5f; case EKind.Warmer: return 1.5f; case EKind.Dog: return 1.2f; case EKind.Fused: return 1.2f; default: return 0.8f; } } }
    /// <summary>
    /// Ranged kinds keep their distance, dash sideways and see up to 16 units instead of 14.
    /// </summary>
    bool Ranged { get { return kind == EKind.Police || kind == EKind.Headset || kind == EKind.Window; } }

    /// <summary>
    /// Adds a hidden, shadowless "xray" child that draws the same mesh with the shared x-ray
    /// material until SetXray enables it.
    /// </summary>
    public void AddLayer(MeshRenderer mr, string part, Texture2D rest)
    {
        var xg = new GameObject("xray"); xg.transform.SetParent(mr.transform, false);
        var xf = xg.AddComponent<MeshFilter>(); xf.sharedMesh = mr.GetComponent<MeshFilter>().sharedMesh;
        var xr = xg.AddComponent<MeshRenderer>();
        xr.sharedMaterial = Level.XrayMat(false); xr.enabled = false; xr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        layers.Add(new Layer { mr = mr, xr = xr, part = part, rest = rest, cur = rest });
    }

    static Texture2D Load(string path)
    {
        Texture2D t; if (!cache.TryGetValue(path, out t)) { t = Resources.Load<Texture2D>(path); cache[path] = t; } return t;
    }
    /// <summary>
    /// The same block goes to both renderers so the x-ray copy always matches; _Bright is 3 while a
    /// hit flash runs and 1 otherwise.
    /// </summary>
    void Apply(Layer l, Texture2D tex)
    {
        l.cur = tex;
        l.mpb.SetTexture("_MainTex", tex);
        l.mpb.SetFloat("_Bright", flashT > 0 ? 3f : 1f);
        l.mr.SetPropertyBlock(l.mpb);
        l.xr.SetPropertyBlock(l.mpb);
    }
    /// <summary>
    /// Path is Enemies/{id}/{part}/{prefix}{anim}_{n}, with the part folder left out when part is
    /// empty; e.g. id "02", part "arm", anim "walk", n 2 gives Enemies/02/arm/walk_2, and a missing
    /// texture falls back to the rest frame.
    /// </summary>
    public void SetPose(string anim, int n)
    {
        foreach (var l in layers)
        {
            string p = kind == EKind.Window && l.part == "head" ? "head_" : "";
            var t = Load("Enemies/" + id + "/" + (l.part == "" ? "" : l.part + "/") + p + anim + "_" + n);
            Apply(l, t != null ? t : l.rest);
        }
    }
    // 静止フレームに戻す
    void RestPose() { foreach (var l in layers) Apply(l, l.rest); }

    /// <summary>
    /// Remembers the last state so repeated calls with the same value skip the renderer loop.
    /// </summary>
    bool xrayOn;
    public void SetXray(bool on)
    {
        if (xrayOn == on) return;
        xrayOn = on;
        foreach (var l in layers) l.xr.enabled = on;
    }

    public float hp;
    public bool dead;
    public bool scripted;
    public Vector3 basePos;

    /// <summary>
    /// 60% of height above the pivot; the eye point for sight checks and where voices play from.
    /// </summary>
    Vector3 Chest { get { return transform.position + Vector3.up * height * 0.6f; } }

    /// <summary>
    /// Casts from the chest, or for wall enemies from the same height moved 0.2 against wallN,
    /// toward the camera; true when within maxDist and the ray hits nothing or first hits the
    /// player's CharacterController, with triggers ignored.
    /// </summary>
    bool SeesPlayer(float maxDist)
    {
        Vector3 to = Game.I.CamPos - (hasWall ? (transform.position + Vector3.up * height * 0.6f - wallN * 0.2f) : Chest);
        if (to.magnitude > maxDist) return false;
        RaycastHit hit;
        return !Physics.Raycast(hasWall ? transform.position + Vector3.up * height * 0.6f - wallN * 0.2f : Chest, to.normalized, out hit, to.magnitude, ~0, QueryTriggerInteraction.Ignore)
            || hit.collider is CharacterController;
    }

    enum S { Move, Attack, Dash, Teleport }
    S s;
    /// <summary>
    /// Attack phase 0 to 2; during Teleport, 0 before Relocate and 1 after.
    /// </summary>
    int phase;
    /// <summary>
    /// t is the timer of whichever state is active; cd gates attacks and dashCd gates the ranged
    /// side-dash.
    /// </summary>
    float t, cd, dashCd;
    float walkT;
    /// <summary>
    /// unseenT counts seconds a Noise enemy has been out of view after being seen; flashT is the
    /// hit flash time left.
    /// </summary>
    float unseenT, flashT;
    /// <summary>
    /// hitDone stops one attack from landing twice; wasSeen is Noise's seen-last-frame flag.
    /// </summary>
    bool hitDone, wasSeen;
    public bool aggro;
    public bool hasWall;
    public Vector3 wallN;
    Vector3 dashDir;
    Vector3 leapTarget;

    void Update()
    {
        // タイトル/ポーズ中は止める
        float dt0 = Time.deltaTime;
        // 被弾フラッシュ
        if (flashT > 0) { flashT -= dt0; if (flashT <= 0) foreach (var l in layers) Apply(l, l.cur); }
        // The flash countdown above runs first so a flash still ends on a dead enemy.
        if (dead || dt0 <= 0 || Game.I == null || !Game.I.InLevel) return;
        Vector3 pp = Game.I.PlayerPos;
        Vector3 toP = pp - transform.position; toP.y = 0;
        float dist = toP.magnitude;
        // Noise skips waking, cooldowns and movement entirely.
        if (kind == EKind.Noise) { TickNoise(dt0); return; }

        if (!aggro)
        {
            if (scripted) return;
            // Scripted enemies stay idle until aggro is set, which Hit does.
            if (dist < 6f || SeesPlayer(16f)) { aggro = true; Sfx.EnemyVoice(kind, 0, Chest); }
            else { if (kind != EKind.Window) SetPose("walk", 1); return; }
        }

        // Cooldowns only run once the enemy is awake.
        cd -= dt0; dashCd -= dt0;

        if (s == S.Attack) { TickAttack(dt0, dist); return; }
        if (s == S.Dash)
        {
            // Dash moves at a fixed 6 units per second for about 0.35 s (roughly 2.1 units), posed
            // by which side of the camera it heads to.
            t += dt0; TryMove(dashDir * 6f * dt0);
            SetPose(Vector3.Dot(dashDir, Game.I.CamRight) > 0 ? "dash_right" : "dash_left", 1);
            if (t > 0.35f) s = S.Move;
            return;
        }

        bool see = SeesPlayer(Ranged ? 16f : 14f);
        if (kind == EKind.Window)
        {
            RestPose();
            if (see && cd <= 0) StartAttack();
        }
        else if (Ranged)
        {
            // Attacks when visible, off cooldown and within 14; else side-dashes to a random side
            // if dashCd allows; else follows the flow field beyond 11 or out of sight, backs off
            // under 5, and stands still between 5 and 11.
            if (see && cd <= 0 && dist < 14f) { StartAttack(); }
            else if (dashCd <= 0 && see) { dashCd = UnityEngine.Random.Range(3f, 5f); dashDir = Vector3.Cross(Vector3.up, toP.normalized) * (UnityEngine.Random.value < 0.5f ? 1 : -1); s = S.Dash; t = 0; }
            else
            {
                Vector3 d = Vector3.zero;
                if (dist > 11f || !see) d = level.FlowDir(transform.position, pp);
                else if (dist < 5f) d = -toP.normalized;
                Walk(d, dt0);
            }
        }
        else
        {
            // Dogs also need sight to attack; within 3 units and in view, melee kinds head
            // straight at the player instead of along the flow field.
            if (dist < MeleeRange && (kind != EKind.Dog || see) && cd <= 0) StartAttack();
            else
            {
                Vector3 d = (dist < 3f && see) ? toP.normalized : level.FlowDir(transform.position, pp);
                Walk(d, dt0);
            }
        }
    }

    void Walk(Vector3 dir, float dt)
    {
        // Walk frames switch every 1/6 s of walking time; e.g. walkT 0.2 gives (int)1.2 % 2 + 1 =
        // frame 2.
        if (dir.sqrMagnitude < 0.01f) { SetPose("walk", 1); return; }
        TryMove(dir.normalized * Speed * dt);
        walkT += dt; SetPose("walk", (int)(walkT * 6) % 2 + 1);
    }

    /// <summary>
    /// Each living enemy closer than 0.8 units adds a 0.02 push away, skipping exact overlaps that
    /// have no direction; then the full step, x alone, then z alone are tried, so enemies slide
    /// along walls and stay put if none is walkable.
    /// </summary>
    void TryMove(Vector3 step)
    {
        // 敵どうしが重ならないよう、近すぎるとき互いに押し合う
        foreach (var o in level.enemies)
        {
            if (o == null || o == this || o.dead) continue;
            Vector3 d = transform.position - o.transform.position; d.y = 0;
            if (d.sqrMagnitude < 0.64f && d.sqrMagnitude > 0.0001f) step += d.normalized * 0.02f;
        }
        Vector3 p = transform.position;
        if (level.Walkable(p + step)) p += step;
        else if (level.Walkable(p + new Vector3(step.x, 0, 0))) p += new Vector3(step.x, 0, 0);
        else if (level.Walkable(p + new Vector3(0, 0, step.z))) p += new Vector3(0, 0, step.z);
        transform.position = p; basePos = p;
    }

    void StartAttack()
    {
        s = S.Attack; phase = 0; t = 0; hitDone = false;
        if (UnityEngine.Random.value < 0.6f) Sfx.EnemyVoice(kind, 1, Chest);
        leapTarget = Game.I.PlayerPos;   // 犬は攻撃開始時点の位置へ飛ぶ（追尾しない）
    }
    /// <summary>
    /// Each phase shows attack frame phase+1 for its Durations entry and effects happen only in
    /// phase 1; time past a phase's end is dropped when t resets.
    /// </summary>
    void TickAttack(float dt, float dist)
    {
        var dur = Durations;
        t += dt;
        SetPose("attack", phase + 1);
        if (phase == 1)
        {
            if (kind == EKind.Dog)
            {
                Vector3 toT = leapTarget - transform.position; toT.y = 0;
                // Leaps at 12 units per second toward the player's position from attack start,
                // stopping within 0.3, and can bite on any phase-1 frame while dist, measured
                // before this frame's move, is under 1.3.
                if (toT.magnitude > 0.3f) TryMove(toT.normalized * 12f * dt);
                if (!hitDone && dist < 1.3f) { hitDone = true; Game.I.HurtPlayer(false); }
            }
            else if (!hitDone)
            {
                hitDone = true;
                // Police hits without a projectile: it needs sight within 30, then lands 70% of
                // the time, or 40% when the player's speed is over 8.
                if (kind == EKind.Police) { if (SeesPlayer(30f) && UnityEngine.Random.value < (Game.I.PlayerSpeed > 8 ? 0.4f : 0.7f)) Game.I.HurtPlayer(false); }
                else if (kind == EKind.Window || kind == EKind.Headset) Shoot();
                else if (dist < MeleeRange + 0.6f) Game.I.HurtPlayer(kind == EKind.Warmer);
            }
        }
        if (t >= dur[phase])
        {
            t = 0; phase++;
            // After phase 2 the enemy returns to Move with cd reset to Cooldown.
            if (phase > 2) { s = S.Move; cd = Cooldown; if (kind == EKind.Window) RestPose(); else SetPose("walk", 1); }
        }
    }

    void Shoot()
    {
        bool window = kind == EKind.Window;
        // Muzzle sits 62% up and 0.3 off the wall for wall enemies, otherwise 0.3 above the chest;
        // the shot aims 0.3 below the camera at 12 (spit) or 10 units per second.
        Vector3 org = hasWall ? transform.position + Vector3.up * height * 0.62f - wallN * 0.3f : Chest + Vector3.up * 0.3f;
        Vector3 toP = (Game.I.CamPos - Vector3.up * 0.3f) - org;
        EProj.Spawn(level, window ? "Proj/spit" : "Proj/sound_wave", org, toP.normalized * (window ? 12f : 10f));
    }

    /// <summary>
    /// Counts as seen within 22 units, within 40 degrees of camera forward and in line of sight;
    /// while seen it sets noiseSeen every frame and voices only on first sight, and after 3 s
    /// unseen it runs a 0.48 s teleport, showing frame 2 from 0.12 to 0.36 s and moving at 0.24 s.
    /// </summary>
    void TickNoise(float dt)
    {
        bool seen = false;
        Vector3 org = Game.I.CamPos;
        Vector3 to = Chest - org;
        if (to.magnitude < 22f && Vector3.Angle(Game.I.CamForward, to) < 40f && SeesPlayer(22f)) seen = true;

        if (s == S.Teleport)
        {
            t += dt; SetPose("teleport", (t < 0.12f || t >= 0.36f) ? 1 : 2);
            if (t >= 0.24f && phase == 0) { phase = 1; Relocate(); }
            if (t >= 0.48f) { s = S.Move; RestPose(); }
            return;
        }
        if (seen)
        {
            if (!wasSeen) Sfx.EnemyVoice(kind, 0, Chest);
            Game.I.noiseSeen = true;
            wasSeen = true; unseenT = 0;
        }
        else if (wasSeen)
        {
            unseenT += dt;
            if (unseenT > 3f) { s = S.Teleport; t = 0; phase = 0; wasSeen = false; unseenT = 0; }
        }
    }
    void Relocate()
    {
        Vector3 p = level.RandomFreeSpot(Game.I.PlayerPos, 8f);
        transform.position = p; basePos = p;
    }

    /// trueならトドメ
    public bool Hit(float dmgBody, float dmgHead, Vector3 point, out bool head)
    {
        // Head hits are above 75% of height; worked out even for the dead so head is always
        // assigned. Returns true only once hp falls to 0.001 or below, and does not set dead
        // itself.
        head = point.y > transform.position.y + height * 0.75f;
        if (dead) return false;   // 既に倒れたあとの死体への追撃
        aggro = true;
        hp -= head ? dmgHead : dmgBody;
        flashT = 0.08f;
        // Reapplies the current frame so the 0.08 s flash shows at once.
        foreach (var l in layers) Apply(l, l.cur);
        return hp <= 0.001f;
    }
}

/// 敵の弾。2フレームで点滅しながら直進し、プレイヤーに当たるとダメージ
public class EProj : MonoBehaviour
{
    Vector3 v;
    float t, half;
    Texture2D[] frames;
    MeshRenderer mr;
    MaterialPropertyBlock mpb;
    /// <summary>
    /// Expects textures prefix_1 and prefix_2; the sprite is lowered by half its texture height
    /// over 64 (a 32 px texture gives 0.25), and half is kept so Update traces from the sprite's
    /// centre.
    /// </summary>
    public static void Spawn(Level level, string prefix, Vector3 pos, Vector3 vel)
    {
        var t0 = Resources.Load<Texture2D>(prefix + "_1");
        var go = level.Sprite(prefix + "_1", pos - Vector3.up * (t0.height / 64f / 2f), false, true, Vector3.zero, 1f, null, 0f);
        var p = go.AddComponent<EProj>();
        p.v = vel;
        p.frames = new[] { t0, Resources.Load<Texture2D>(prefix + "_2") };
        p.mr = go.GetComponentInChildren<MeshRenderer>();
        p.mpb = new MaterialPropertyBlock();
        p.half = t0.height / 64f / 2f;
    }
    void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0 || Game.I == null || !Game.I.InLevel) return;
        t += dt;
        // Flips between the two frames eight times per second.
        mpb.SetTexture("_MainTex", frames[(int)(t * 8) % 2]);
        mr.SetPropertyBlock(mpb);
        Vector3 p = transform.position + Vector3.up * half;
        Vector3 step = v * dt;
        RaycastHit hit;
        // すり抜け防止にレイキャストで判定
        if (Physics.Raycast(p, v.normalized, out hit, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            // Any non-trigger hit within this frame's step destroys the shot; only the player's
            // CharacterController takes damage.
            if (hit.collider is CharacterController) Game.I.HurtPlayer(false);
            Destroy(gameObject);
        }
        else
        {
            transform.position += step;
            // Also hurts when the new position is within 0.55 of a point 0.5 below the camera;
            // unhit shots vanish after 4 s.
            if (((p + step) - Game.I.CamPos + Vector3.up * 0.5f).magnitude < 0.55f) { Game.I.HurtPlayer(false); Destroy(gameObject); }
            else if (t > 4) Destroy(gameObject);
        }
    }
}
