/*
 * Runs the whole game as one Unity component. It boots itself before the scene loads, builds the
 * camera, player, hands, menus, HUD and call room, then steps through the state machine held in
 * state. Coroutines drive the phone calls, stage transitions, upgrade cards, death and the
 * scripted pharmacy, payphone and ending scenes; each sets state first so that Update and the
 * other routines react to it. Update reads input according to state and, during play, drains the
 * fire meter that acts as health, triggers exits and shows hints. Run-wide data such as moves,
 * upgrade stacks, call score and fire cap lives in Run and is read and written throughout, while
 * settings persist through PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    /// <summary>
    /// Singleton handle set in Awake so that other components can reach the game, for example to
    /// call HurtPlayer or DamageEnemy.
    /// </summary>
    public static Game I;
    public enum St { Menu, Play, Pause, Settings, Inspect, Transition, Dying, Call, Upgrade, Scripted, Ending }
    public St state;
    /// <summary>
    /// States to return to when leaving Settings or Pause; Settings can be opened from both the
    /// main menu and the pause menu.
    /// </summary>
    St settingsReturn, pauseReturn;
    /// <summary>
    /// Whether player input was on when Pause was entered; Resume uses it to give a scripted scene
    /// back the input it had.
    /// </summary>
    bool pauseInput;

    PixelView view;
    public Player player;
    Hand hand;
    RightHand rhand;
    GameUI ui;
    HudUI hud;
    public Level level;
    CallScene room;
    AudioSource music;
    AudioClip menuClip, fightClip, knopkaClip, ostanClip;

    /// <summary>
    /// lvl is the level index (0 to 2) and picks music, palette and story exits; stage counts rooms
    /// passed within the level.
    /// </summary>
    public int lvl, stage;
    /// <summary>
    /// Fire meter that serves as health: it is kept between 0 and Run.cap, grows on kills, shrinks
    /// on hits and decay, and at 0 the player dies.
    /// </summary>
    public float fire = 1f;
    bool hasHeart;
    /// <summary>
    /// Seed of the first stage of level 0, kept so that a respawn from the finger checkpoint
    /// rebuilds the same layout.
    /// </summary>
    int seedL1S0 = -1;
    /// <summary>
    /// Fire decay is off when a level starts and switches on with the first kill.
    /// </summary>
    bool decayOn;
    public bool noiseSeen;
    bool pharmacyStarted;
    bool payphoneRoomCleared;
    /// <summary>
    /// True while dialogue answer plates are on screen; the cursor is then unlocked and the call
    /// camera stops following the mouse.
    /// </summary>
    bool choosing;
    /// <summary>
    /// Frame number at which Resume ran; Clicked and plate picking ignore input on that frame.
    /// </summary>
    int blockFrame = -1;
    /// <summary>
    /// blockerMsgT throttles the blocker hint, stageT times the automatic exit reveal, revealT
    /// counts down the reveal, and respawnT times the enemy respawn checks.
    /// </summary>
    float blockerMsgT, stageT, revealT, respawnT;
    bool doorRevealed;

    int fpsLimit = 60;
    float musicVol = 0.8f, sfxVol = 0.8f;
    bool grainOn = true;
    int sensVal = 8;
    bool pixelFont = true, fullscreen = true;

    /// <summary>
    /// Upgrade card tables indexed by upgrade id 1 to 10, the same ids used in Run.stacks; index 0
    /// is an empty placeholder so that ids map directly.
    /// </summary>
    static readonly string[] UpName = { "", "Смена приёма", "Ровное пламя", "Жадный огонь", "Бережливость", "Шире веер", "Быстрая «коза»", "Навылет", "Тяжёлая рука", "Восковая кожа", "Длинный подкат" };
    static readonly string[] UpDesc = { "", "Сменить приём на другой открытый.", "Огонь тает на 5 пунктов в секунду медленнее.", "Убийство даёт на 10% больше огня.", "Каждый выстрел тратит на 1 огня меньше.", "Фаербол выпускает на 2 шара больше.", "«Коза» стреляет на 10% быстрее.", "Огонь из пальца пробивает насквозь двух врагов.", "Убийство кулаком даёт вдвое больше огня.", "Враги наносят на 10% меньше урона.", "Подкат на 15% длиннее." };
    static readonly string[] UpIcon = { "", "01_hand_recycle", "02_hourglass_flame", "03_skull_flame", "04_flame_minus", "05_five_fireballs", "06_horns_speed", "07_ray_pierce", "08_fist_two_flames", "09_wax_shield", "10_foot_slide" };

    UnityEngine.Font pixelFontAsset, normalFont, gameFont;
    /// <summary>
    /// Font for game text: the built-in normal font when pixel fonts are off, otherwise the game
    /// font, loading it from Resources if ApplyFont has not cached it yet.
    /// </summary>
    public Font Font => (!pixelFont && normalFont != null) ? normalFont : (gameFont != null ? gameFont : Resources.Load<Font>("Fonts/EpilepsySans"));
    /// <summary>
    /// Original font size of every Text, recorded the first time ApplyFont sees it, so that
    /// switching fonts back and forth never compounds size changes.
    /// </summary>
    readonly Dictionary<Text, int> baseSize = new Dictionary<Text, int>();

    public bool InLevel => level != null && state == St.Play;
    public Vector3 PlayerPos => player.transform.position;
    public Vector3 CamPos => view.worldCam.transform.position;
    public Vector3 CamForward => view.worldCam.transform.forward;
    public Vector3 CamRight => view.worldCam.transform.right;
    /// <summary>
    /// Horizontal speed only; vertical velocity from jumps and falls is dropped before taking the
    /// magnitude.
    /// </summary>
    public float PlayerSpeed => new Vector3(player.vel.x, 0f, player.vel.z).magnitude;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Runs before the first scene loads and adds a Game object only if none exists, so a scene
        // that already contains one is not doubled.
        if (FindAnyObjectByType<Game>() == null) new GameObject("Game").AddComponent<Game>();
    }

    /// <summary>
    /// Creation order matters: the view comes first because the player needs its world camera, and
    /// ui is built before hud because hud takes ui.font. ApplySettings needs view, ui and player,
    /// so the loaded values are applied only after everything exists.
    /// </summary>
    void Awake()
    {
        I = this;
        QualitySettings.vSyncCount = 0;
        LoadSettings();
        var cams = FindObjectsByType<Camera>(FindObjectsSortMode.None);
        // Turns off every scene camera not under PixelView, and every light, so that only the
        // pixel view renders.
        foreach (var c in cams) if (c.GetComponentInParent<PixelView>() == null) c.gameObject.SetActive(false);
        foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None)) l.gameObject.SetActive(false);

        view = new GameObject("PixelView").AddComponent<PixelView>();
        player = Player.Create(view.worldCam);
        hand = Hand.Create(null);
        ScreenFx.Create(null);
        rhand = RightHand.Create(null);
        ui = new GameObject("UI").AddComponent<GameUI>();
        ui.Build(view.uiCam);
        ui.onActivate = OnMenu;
        hud = new GameObject("HUD").AddComponent<HudUI>();
        hud.Build(view.uiCam, ui.font);
        room = CallScene.Build();
        view.worldCam.gameObject.AddComponent<AudioListener>();
        music = gameObject.AddComponent<AudioSource>();
        music.loop = true; music.playOnAwake = false;
        menuClip = Resources.Load<AudioClip>("Music/menu_loop");
        fightClip = Resources.Load<AudioClip>("Music/fight_loop");
        knopkaClip = Resources.Load<AudioClip>("Music/krasnaya_knopka_loop");
        ostanClip = Resources.Load<AudioClip>("Music/ostanemsya_loop");
        ApplySettings();
        ApplyScreen();
        ToMenu();
    }

    /// <summary>
    /// Reads the persisted settings, using defaults when a key is absent; sensitivity is clamped to
    /// 1 to 20 in case a stored value falls outside that range.
    /// </summary>
    void LoadSettings()
    {
        fpsLimit = PlayerPrefs.GetInt("fps", 60);
        musicVol = PlayerPrefs.GetFloat("music", 0.8f);
        sfxVol = PlayerPrefs.GetFloat("sfx", 0.8f);
        grainOn = PlayerPrefs.GetInt("grain", 1) == 1;
        pixelFont = PlayerPrefs.GetInt("pixelFont", 1) == 1;
        fullscreen = PlayerPrefs.GetInt("fullscreen", 1) == 1;
        sensVal = Mathf.Clamp(PlayerPrefs.GetInt("sens", 8), 1, 20);
    }

    void SaveSettings()
    {
        PlayerPrefs.SetInt("fps", fpsLimit);
        PlayerPrefs.SetFloat("music", musicVol);
        PlayerPrefs.SetFloat("sfx", sfxVol);
        PlayerPrefs.SetInt("grain", grainOn ? 1 : 0);
        PlayerPrefs.SetInt("pixelFont", pixelFont ? 1 : 0);
        PlayerPrefs.SetInt("fullscreen", fullscreen ? 1 : 0);
        PlayerPrefs.SetInt("sens", sensVal);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Pushes the current settings into the frame limiter, grain, sound and music volumes and mouse
    /// sensitivity, and rewrites the labels of settings items 0 to 6. The stored sensitivity is a
    /// whole step, so 8 becomes 0.08.
    /// </summary>
    void ApplySettings()
    {
        Application.targetFrameRate = fpsLimit;
        view.grain = grainOn;
        Sfx.volume = sfxVol;
        UpdateMusicVolume();
        ui.SetItemText(ui.settingsPanel, 0, "Кадры в секунду: " + fpsLimit);
        ui.SetItemText(ui.settingsPanel, 1, "Громкость музыки: " + Mathf.RoundToInt(musicVol * 100) + "%");
        ui.SetItemText(ui.settingsPanel, 2, "Громкость звуков: " + Mathf.RoundToInt(sfxVol * 100) + "%");
        ui.SetItemText(ui.settingsPanel, 3, "Зерно: " + (grainOn ? "вкл" : "выкл"));
        ui.SetItemText(ui.settingsPanel, 4, "Не пиксельный шрифт: " + (pixelFont ? "выкл" : "вкл"));
        ui.SetItemText(ui.settingsPanel, 5, "Полный экран: " + (fullscreen ? "вкл" : "выкл"));
        ui.SetItemText(ui.settingsPanel, 6, "Чувствительность мыши: " + sensVal);
        player.sens = sensVal * 0.01f;
        ApplyFont();
    }

    void ApplyScreen()
    {
        // Skipped in the editor. Fullscreen uses the display's native size; windowed mode is a
        // fixed 1280x720.
        if (Application.isEditor) return;
        if (fullscreen) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
        else Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
    }

    /// <summary>
    /// Loads each font only once. Menu, settings and pause text gets the menu font, and all other
    /// text gets the game font.
    /// </summary>
    void ApplyFont()
    {
        if (pixelFontAsset == null) pixelFontAsset = Resources.Load<Font>("Fonts/DoubleHomicide-Cyrillic");
        if (gameFont == null)
        {
            gameFont = Resources.Load<Font>("Fonts/EpilepsySans");
            // Subscribed only on the first load, because gameFont is assigned just before. Each
            // time Unity rebuilds that font's glyph atlas, the atlas is switched back to point
            // filtering so the glyphs stay crisp.
            Font.textureRebuilt += fnt => { if (fnt == gameFont && fnt.material.mainTexture != null) fnt.material.mainTexture.filterMode = FilterMode.Point; };
        }
        if (normalFont == null) normalFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        var menuF = pixelFont ? pixelFontAsset : normalFont;
        var gameF = pixelFont ? gameFont : normalFont;
        ui.font = menuF;
        hud.font = gameF;
        foreach (var t in FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!baseSize.ContainsKey(t)) baseSize[t] = t.fontSize;
            bool menu = t.transform.IsChildOf(ui.menuPanel.transform) || t.transform.IsChildOf(ui.settingsPanel.transform) || t.transform.IsChildOf(ui.pausePanel.transform);
            t.font = menu ? menuF : gameF;
            int def = baseSize[t];
            // The non-pixel font is never shown below size 10, but the original size is restored
            // when pixel fonts come back on.
            t.fontSize = pixelFont ? def : Mathf.Max(def, 10);
        }
    }

    void UpdateMusicVolume()
    {
        // Music is halved in the menu, settings and pause screens; for example, with volume 0.8 it
        // plays at 0.4 there and at 0.8 in game.
        float m = (state == St.Pause || state == St.Menu || state == St.Settings) ? 0.5f : 1f;
        music.volume = musicVol * m;
    }
    /// <summary>
    /// Does not restart a clip that is already playing, so re-entering a level or the menu keeps
    /// the loop running.
    /// </summary>
    void PlayMusic(AudioClip c) { if (music.clip == c && music.isPlaying) return; music.clip = c; music.Play(); }
    AudioClip LevelMusic => lvl == 1 ? knopkaClip : fightClip;

    /// <summary>
    /// Full reset back to the title: stops every running routine, unpauses time, destroys the
    /// level, leaves the call room and clears all screen effects.
    /// </summary>
    void ToMenu()
    {
        StopAllCoroutines();
        Time.timeScale = 1f;
        if (level) Destroy(level.gameObject);
        level = null;
        room.Exit();
        state = St.Menu;
        ui.ShowOnly(ui.menuPanel);
        hud.HideAll();
        hand.SetVisible(false);
        rhand.SetVisible(false);
        player.inputEnabled = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        ui.countdown.gameObject.SetActive(false);
        view.rain = false; view.speedLines = 0; view.noise = 0; view.tintAmt = 0;
        view.glitchExtra = 0; view.mosaic = 1; view.white = 0; view.baseFov = 75; view.fovAdd = 0;
        PlayMusic(menuClip);
        UpdateMusicVolume();
    }

    /// <summary>
    /// Receives menu actions; dir is 0 for activation and -1 or +1 for left and right stepping.
    /// </summary>
    void OnMenu(GameObject panel, int i, int dir)
    {
        if (panel == ui.menuPanel && dir == 0)
        {
            if (i == 0) NewGame();
            else if (i == 1) OpenSettings(St.Menu);
            else if (i == 2) Application.Quit();
        }
        else if (panel == ui.pausePanel && dir == 0)
        {
            if (i == 0) Resume();
            else if (i == 1) OpenSettings(St.Pause);
            else if (i == 2) ToMenu();
        }
        else if (panel == ui.settingsPanel)
        {
            // Activating a numeric setting steps it up, the same as pressing right.
            int d = dir == 0 ? 1 : dir;
            // Steps the frame rate in tens, from 30 to 144. For example, 60 going up gives
            // (60+10)/10 = 7, so 70. From 140 going up it reaches 150 and is clamped to 144. From
            // 144 going down, 134/10 rounds to 13, giving 130.
            if (i == 0) fpsLimit = Mathf.Clamp(Mathf.RoundToInt((fpsLimit + 10f * Mathf.Sign(d)) / 10f) * 10, 30, 144);
            else if (i == 1) musicVol = Mathf.Clamp01(Mathf.Round(musicVol * 10 + Mathf.Sign(d)) / 10f);
            else if (i == 2) sfxVol = Mathf.Clamp01(Mathf.Round(sfxVol * 10 + Mathf.Sign(d)) / 10f);
            else if (i == 3) { if (ui.repeating) return; grainOn = !grainOn; }
            else if (i == 4) { if (ui.repeating) return; pixelFont = !pixelFont; }
            else if (i == 5) { if (ui.repeating) return; fullscreen = !fullscreen; ApplyScreen(); }
            else if (i == 6) sensVal = Mathf.Clamp(sensVal + (int)Mathf.Sign(d), 1, 20);
            else if (i == 7) { if (dir == 0) CloseSettings(); return; }
            // Every change is saved and reapplied at once, so the labels and effects update live.
            SaveSettings();
            ApplySettings();
        }
    }

    void OpenSettings(St from)
    {
        settingsReturn = from;
        state = St.Settings;
        ui.ShowOnly(ui.settingsPanel);
        ApplySettings();
    }
    /// <summary>
    /// Returns to whichever panel opened settings and restores the music level for that state.
    /// </summary>
    void CloseSettings()
    {
        state = settingsReturn;
        ui.ShowOnly(state == St.Menu ? ui.menuPanel : ui.pausePanel);
        UpdateMusicVolume();
    }

    /// <summary>
    /// Freezes time and hands the cursor to the menu. The input flag is remembered because scripted
    /// scenes may run with input either on or off.
    /// </summary>
    void Pause()
    {
        pauseReturn = state;
        state = St.Pause;
        Time.timeScale = 0;
        ui.ShowOnly(ui.pausePanel);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        pauseInput = player.inputEnabled;
        player.inputEnabled = false;
        UpdateMusicVolume();
    }

    void Resume()
    {
        // Play, Pause and Menu all resume into Play; any other recorded state, such as a call or a
        // scripted scene, is restored as it was.
        state = (pauseReturn == St.Play || pauseReturn == St.Pause || pauseReturn == St.Menu) ? St.Play : pauseReturn;
        blockFrame = Time.frameCount;
        Time.timeScale = 1f;
        ui.ShowOnly(null);
        bool play = state == St.Play || state == St.Scripted;
        // The cursor stays locked in play, in scripted scenes, in the ending and in a call, except
        // while answer plates are waiting for a mouse pick.
        bool hideable = play || (state == St.Call && !choosing) || state == St.Ending;
        Cursor.lockState = hideable ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !hideable;
        // A scripted scene gets back the input it had before the pause.
        player.inputEnabled = state == St.Play || (state == St.Scripted && pauseInput);
        UpdateMusicVolume();
    }

    /// <summary>
    /// Resets the run and starts with call 0; its result sets the fire cap for level 0.
    /// </summary>
    void NewGame()
    {
        Run.NewGame();
        ui.ShowOnly(null);
        StartCoroutine(CallRoutine(0, false));
    }

    /// <summary>
    /// Call 0 leads to level 0, call 1 to level 1, and any other call, in practice the payphone
    /// call 2, to level 2.
    /// </summary>
    void AfterCall(int idx)
    {
        if (idx == 0) StartLevel(0, false);
        else if (idx == 1) StartLevel(1, false);
        else StartLevel(2, false);
    }

    /// <summary>
    /// After level 0, call 1 is played only if call 0 did not fail; otherwise level 1 starts
    /// directly. Level 2 leads to the ending, and other values do nothing here.
    /// </summary>
    void AfterLevel(int l)
    {
        if (l == 0)
        {
            if (!Run.callFailed) StartCoroutine(CallRoutine(1, false));
            else StartLevel(1, false);
        }
        else if (l == 2) StartCoroutine(EndingRoutine());
    }

    /// <summary>
    /// Starts a level from its first stage. A respawn call passes respawn = true so that earlier
    /// unlocks and the heart are kept.
    /// </summary>
    void StartLevel(int l, bool respawn)
    {
        StopAllCoroutines();
        room.Exit();
        lvl = l;
        // Fireball is granted on first entry to level 1, not on a respawn there.
        if (!respawn && l == 1) Run.Unlock(Move.Fireball);
        // In level 0 the heart, which enables fire and hand actions, is kept only on a respawn
        // when the player already had it, or after the finger checkpoint; every other level always
        // starts with it.
        if (l == 0) hasHeart = respawn && hasHeart; else hasHeart = true;
        if (l == 0 && Run.fingerCheckpoint) hasHeart = true;
        // Fire starts full at the cap set by the last call, for example 1.3 after a call that
        // ended with the wall at 1.3.
        fire = Run.cap;
        decayOn = false;
        pharmacyStarted = false;
        payphoneRoomCleared = false;
        hand.ResetState();
        rhand.ResetState();
        rhand.SetPhone(null);
        ScreenFx.I.Clear();
        hud.HideAll();
        view.noise = 0; view.tintAmt = 0; view.glitchExtra = 0; view.mosaic = 1; view.white = 0; view.baseFov = 75;
        player.lookEnabled = true;
        BuildStage(0);
        state = St.Play;
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        player.inputEnabled = true;
        PlayMusic(LevelMusic);
        UpdateMusicVolume();
    }

    /// <summary>
    /// Replaces the current level geometry with stage s and resets the stage timers; the next
    /// respawn check comes after 3 seconds.
    /// </summary>
    void BuildStage(int s)
    {
        stage = s; stageT = 0; revealT = 0; doorRevealed = false;
        respawnT = 3;
        if (level) Destroy(level.gameObject);
        Level.ApplyGlobals(lvl);
        Shader.SetGlobalFloat("_WorldDark", 0f);
        // Respawning from the finger checkpoint rebuilds level 0 stage 0 with the seed saved on
        // its first build, and with usePos set, while any other build draws a fresh random seed.
        bool usePos = lvl == 0 && s == 0 && Run.fingerCheckpoint;
        int seed = usePos ? seedL1S0 : UnityEngine.Random.Range(0, int.MaxValue);
        if (lvl == 0 && s == 0 && !usePos) seedL1S0 = seed;
        level = Level.Build(lvl, s, seed, hasHeart, usePos);
        player.Teleport(level.spawn, level.spawnYaw);
        view.worldCam.backgroundColor = Level.Palette(lvl)[0];
        view.rain = lvl == 0;
        view.rainColor = Level.Palette(lvl)[2];
        hand.SetVisible(hasHeart);
        rhand.SetVisible(true);
    }

    /// <summary>
    /// A white flash for 0.08 s, then a mosaic ramp from 1 to 24 over 0.2 s. The next stage is
    /// built while the screen is fully blocky, then the mosaic ramps back down. Unscaled time is
    /// used so the effect also runs right after the upgrade screen, which sets timeScale to 0 until
    /// a card is chosen.
    /// </summary>
    IEnumerator StageTransition()
    {
        state = St.Transition;
        player.inputEnabled = false;
        view.white = 1;
        for (float t = 0; t < 0.08f; t += Time.unscaledDeltaTime) yield return null;
        view.white = 0;
        for (float t = 0; t < 0.2f; t += Time.unscaledDeltaTime) { view.mosaic = Mathf.Lerp(1, 24, t / 0.2f); yield return null; }
        view.mosaic = 24;
        BuildStage(stage + 1);
        for (float t = 0; t < 0.2f; t += Time.unscaledDeltaTime) { view.mosaic = Mathf.Lerp(24, 1, t / 0.2f); yield return null; }
        view.mosaic = 1;
        state = St.Play;
        player.inputEnabled = true;
    }

    /// <summary>
    /// Darkens the world over 1.2 s, reaching full dark at that point, while the hand's death
    /// animation plays; when its callback fires, the same level restarts as a respawn.
    /// </summary>
    IEnumerator DeathRoutine()
    {
        state = St.Dying;
        player.inputEnabled = false;
        ui.countdown.gameObject.SetActive(false);
        bool done = false;
        hand.Die(() => done = true);
        float t = 0;
        while (!done) { t += Time.deltaTime; Shader.SetGlobalFloat("_WorldDark", Mathf.Clamp01(t / 1.2f)); yield return null; }
        StartLevel(lvl, true);
    }

    /// <summary>
    /// Only counts during Play. A stealing hit costs 0.3 fire and a plain hit 0.1, both scaled by
    /// Run.DamageMul; for example, fire 1.0 with a multiplier of 1 drops to 0.9 on a plain hit.
    /// Fire never goes below 0 here; death is detected in Update.
    /// </summary>
    public void HurtPlayer(bool steal)
    {
        if (state != St.Play) return;
        float dmg = (steal ? 0.3f : 0.1f) * Run.DamageMul;
        fire = Mathf.Max(0f, fire - dmg);
        if (steal) hand.StealFire(); else hand.OnDamage();
        rhand.Tremor();
        view.Damage();
    }

    public void DamageEnemy(Enemy e, float body, float head, Vector3 point, Vector3 dir)
    {
        // Either kills the enemy or leaves a small blood mark at the hit point.
        if (e.Hit(body, head, point, out bool wasHead)) KillEnemy(e, wasHead, false, point);
        else level.SmallBlood(point);
        RaycastHit w;
        // Looks 1.5 units past the hit along the shot direction for a wall to splatter, ignoring
        // triggers and the player's CharacterController.
        if (Physics.Raycast(point, dir, out w, 1.5f, ~0, QueryTriggerInteraction.Ignore) && !(w.collider is CharacterController)) level.WallSplat(w.point, w.normal);
    }

    /// <summary>
    /// Already dead enemies are ignored, so overlapping hits cannot grant fire twice.
    /// </summary>
    public void KillEnemy(Enemy e, bool head, bool punch, Vector3 point)
    {
        if (e.dead) return;
        // The first kill in each level is tracked in Run.firstKillDone, which gives it a stronger
        // view kick and an orange flash.
        bool first = !Run.firstKillDone[lvl];
        Run.firstKillDone[lvl] = true;
        level.KillEnemy(e, head);
        Run.tutKills++;
        // The first kill switches on fire decay; before that, fire does not drain over time.
        decayOn = true;
        // Kill gain is capped at Run.cap, so fire can never exceed what the last call allowed.
        fire = Mathf.Min(Run.cap, fire + Run.KillGain(punch));
        hand.OnKill(first);
        view.Kill(first ? 0.3f : head ? 0.2f : 0.12f);
        if (first) StartCoroutine(FirstKillFlash());
        // Killing the level's cop unlocks and equips Finger, drops any queued move switch and
        // marks the checkpoint that StartLevel and BuildStage use for respawns.
        if (e == level.cop)
        {
            Run.Unlock(Move.Finger);
            Run.pendingSwitch = null;
            Run.fingerCheckpoint = true;
            rhand.SwitchTo(Move.Finger);
            hud.Big(Run.MoveNames[1], 1.5f);
        }
    }

    /// <summary>
    /// Orange tint that fades from 0.55 to 0 over 0.35 s of unscaled time.
    /// </summary>
    IEnumerator FirstKillFlash()
    {
        view.tint = Level.Hex("FF9C15");
        for (float t = 0; t < 0.35f; t += Time.unscaledDeltaTime) { view.tintAmt = Mathf.Lerp(0.55f, 0, t / 0.35f); yield return null; }
        view.tintAmt = 0;
    }

    /// <summary>
    /// Pauses the world and offers up to three upgrade cards, waits for a pick, applies it, then
    /// moves to the next stage through StageTransition.
    /// </summary>
    IEnumerator UpgradeRoutine()
    {
        state = St.Upgrade;
        Time.timeScale = 0f;
        player.inputEnabled = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        var offer = new List<int>();
        Move switchTarget = Run.active;
        var otherMoves = new List<Move>();
        // Collects the owned moves, checking move values 0 to 3, other than the one currently
        // active; these are possible targets for the switch card.
        for (int m = 0; m < 4; m++) if (Run.Has((Move)m) && m != (int)Run.active) otherMoves.Add((Move)m);
        // A queued switch to a different move is always offered as the switch card (id 1) and
        // fixes its target.
        if (Run.pendingSwitch.HasValue && Run.pendingSwitch.Value != Run.active)
        {
            offer.Add(1);
            switchTarget = Run.pendingSwitch.Value;
        }
        Run.pendingSwitch = null;
        var pool = new List<int>();
        // Without a queued switch, the switch card is only drawn at random, and only when another
        // owned move exists. Cards 2, 3, 4, 9 and 10 stay in the pool until taken three times.
        if (!offer.Contains(1) && otherMoves.Count > 0) pool.Add(1);
        foreach (int id in new[] { 2, 3, 4, 9, 10 }) if (Run.stacks[id] < 3) pool.Add(id);
        // Each move has its own upgrade card: Fireball 5, Horns 6, Finger 7 and any other move 8.
        // It is also capped at three stacks.
        int move = Run.active == Move.Fireball ? 5 : Run.active == Move.Horns ? 6 : Run.active == Move.Finger ? 7 : 8;
        if (Run.stacks[move] < 3) pool.Add(move);
        // Draws without replacement until three cards are on offer or the pool is empty, so fewer
        // than three can appear once most upgrades are maxed.
        while (offer.Count < 3 && pool.Count > 0)
        {
            int k = UnityEngine.Random.Range(0, pool.Count);
            offer.Add(pool[k]);
            pool.RemoveAt(k);
        }
        // A switch card drawn from the pool still targets the active move, so a random other owned
        // move is chosen for it.
        if (offer.Contains(1) && switchTarget == Run.active && otherMoves.Count > 0)
            switchTarget = otherMoves[UnityEngine.Random.Range(0, otherMoves.Count)];
        var opts = new (Texture2D icon, string name, string desc)[offer.Count];
        for (int i = 0; i < offer.Count; i++)
        {
            int id = offer[i];
            string d = UpDesc[id] + (id == 1 ? " («" + Run.MoveNames[(int)switchTarget] + "»)" : "");
            opts[i] = (Resources.Load<Texture2D>("Icons/" + UpIcon[id]), UpName[id], d);
        }
        hud.ShowCards(lvl, opts);
        int pick = -1;
        while (pick < 0)
        {
            // No card can be picked while paused, because state is then Pause; the loop keeps
            // running because yield null ignores timeScale.
            if (state == St.Upgrade) pick = hud.PickCard(offer.Count);
            yield return null;
        }
        hud.HideCards();
        int chosen = offer[pick];
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        if (chosen == 1)
        {
            // Switching moves wipes the move-specific cards 5 to 8, so upgrades bought for the old
            // move do not carry over.
            for (int m = 5; m <= 8; m++) Run.stacks[m] = 0;
            rhand.SwitchTo(switchTarget);
            hud.Big(Run.MoveNames[(int)switchTarget], 1.5f);
        }
        else Run.stacks[chosen]++;
        yield return StageTransition();
    }

    /// <summary>
    /// Plays call idx in the phone room. The answer picks raise or lower the wall value, and the
    /// result becomes Run.cap, the fire cap for the next level. When continueFromPayphone is true,
    /// the ringing is skipped and dialogue resumes after the lines PayphoneRoutine already printed.
    /// </summary>
    IEnumerator CallRoutine(int idx, bool continueFromPayphone)
    {
        state = St.Call;
        Time.timeScale = 1f;
        if (level) { Destroy(level.gameObject); level = null; }
        player.inputEnabled = false;
        choosing = false;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        view.rain = false; view.glitchExtra = 0; view.baseFov = 75; view.mosaic = 1;
        hand.SetVisible(false);
        room.Enter();
        PlayMusic(ostanClip);
        UpdateMusicVolume();
        // Wall starts at 2 and changes by 0.1 per good or bad answer; neutral answers leave it
        // alone.
        float wall = 2f;
        bool failed = false;
        bool glitch = false;
        room.wallFire.amount = wall;
        string caller = idx == 2 ? "ТАКСОФОН" : "НОМЕР СКРЫТ";
        float callTime = 0f;
        if (!continueFromPayphone)
        {
            rhand.SetVisible(false);
            room.Ring(true);
            // Rings for 1.5 s with the monitor clock held at 0.
            for (float t = 0; t < 1.5f; t += Time.deltaTime) { room.TickCamera(Time.deltaTime, state == St.Call); room.SetMonitor(caller, 0f); yield return null; }
            room.Ring(false);
        }
        rhand.SetVisible(true);
        rhand.ResetState();
        rhand.SetPhone("phone_operator");
        var nodes = CallData.Get(idx);
        int i = continueFromPayphone ? CallData.Call3PayphoneLines : 0;
        // A per-frame update shared with PrintLine and every wait in this routine. It captures
        // wall, glitch and callTime, so the wall fire, monitor clock and glitch always reflect
        // their latest values.
        Action tick = () =>
        {
            float dt = Time.deltaTime;
            callTime += dt;
            room.wallFire.amount = Mathf.Max(0f, wall);
            room.TickCamera(dt, state == St.Call && !choosing);
            room.SetMonitor(caller, callTime);
            rhand.Tick(dt, player, false);
            view.glitchExtra = glitch ? 0.25f : 0f;
        };
        while (i < nodes.Count && !failed)
        {
            var n = nodes[i];
            if (n.type == CallData.T.Line) yield return PrintLine(n.alice, n.text, tick);
            else if (n.type == CallData.T.Glitch) glitch = true;
            else if (n.type == CallData.T.Cut)
            {
                hud.dialog.text = "";
                for (float t = 0; t < 0.8f; t += Time.deltaTime) { tick(); view.glitchExtra = 1f; view.noise = 0.3f; yield return null; }
                view.noise = 0; view.glitchExtra = 0;
            }
            else if (n.type == CallData.T.Hangup)
            {
                hud.dialog.text = "";
                for (float t = 0; t < 0.6f; t += Time.deltaTime) { tick(); yield return null; }
            }
            else
            {
                var order = new List<int> { 0, 1, 2 };
                // Shuffles the three answer positions (Fisher–Yates). order[b] maps a shown plate
                // back to its option index, so option 0 stays the good answer and option 2 the bad
                // one wherever it appears on screen.
                for (int k = 0; k < 3; k++) { int j = UnityEngine.Random.Range(k, 3); (order[k], order[j]) = (order[j], order[k]); }
                hud.dialog.text = "";
                choosing = true;
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                hud.ShowPlates(new[] { n.opt[order[0]], n.opt[order[1]], n.opt[order[2]] });
                float fuse = 10f;
                int pick = -1;
                while (pick < 0)
                {
                    tick();
                    if (state == St.Call)
                    {
                        // The 10 s fuse only burns while state is Call, so pausing stops it.
                        fuse -= Time.deltaTime;
                        hud.SetFuse(fuse / 10f);
                        int b = Time.frameCount == blockFrame ? -1 : hud.PickPlate();
                        if (b >= 0) pick = order[b];
                        // When the fuse runs out, neutral option 1 is chosen, so the wall stays
                        // unchanged.
                        if (fuse <= 0f) pick = 1;
                    }
                    yield return null;
                }
                hud.HidePlates();
                choosing = false;
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                // For example, starting from 2.0 the wall needs 20 more bad answers than good ones
                // to reach 0.
                if (pick == 0) { wall += 0.1f; Run.good++; }
                else if (pick == 2) { wall -= 0.1f; Run.neg++; }
                yield return PrintLine(true, n.opt[pick], tick);
                // The 0.001 tolerance catches float drift from repeated 0.1 steps. A failed call
                // prints the rage line and ends early.
                if (wall <= 0.001f)
                {
                    failed = true;
                    yield return PrintLine(false, CallData.Rage, tick);
                    hud.dialog.text = "";
                    for (float t = 0; t < 0.6f; t += Time.deltaTime) { tick(); yield return null; }
                    break;
                }
                yield return PrintLine(false, n.resp[pick], tick);
            }
            i++;
        }
        hud.dialog.text = "";
        view.glitchExtra = 0;
        // A failed call caps fire at 0.5 and flags the run, which later skips call 1,
        // short-circuits the payphone scene and selects the failed ending. Otherwise the cap
        // equals the final wall value, but is never below 0.01.
        if (failed) { Run.callFailed = true; Run.cap = 0.5f; }
        else Run.cap = Mathf.Max(0.01f, wall);
        rhand.SetPhone(null);
        AfterCall(idx);
    }

    /// <summary>
    /// Types a dialogue line at 30 characters per second. Text inside asterisk pairs becomes
    /// italic: "a *b* c" splits into "a ", "b", " c" and the odd pieces are wrapped in &lt;i&gt;
    /// tags. While typing, a prefix of the plain text without asterisks is shown so no tag is ever
    /// cut in half; the marked-up version appears only once the line is complete.
    /// </summary>
    IEnumerator PrintLine(bool alice, string text, Action tick)
    {
        string[] parts = text.Split('*');
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Length; i++) sb.Append(i % 2 == 1 ? "<i>" + parts[i] + "</i>" : parts[i]);
        string full = sb.ToString();
        hud.dialog.color = alice ? HudUI.AliceCol : HudUI.HimCol;
        float shown = 0f;
        int lastBlip = -10;
        AudioSource blip = null;
        string plain = text.Replace("*", "");
        while (true)
        {
            tick();
            // The text advances and reacts to clicks only during Call or Scripted, so a pause
            // freezes it while tick keeps running.
            if (state == St.Call || state == St.Scripted)
            {
                shown += Time.deltaTime * 30f;
                if (Clicked())
                {
                    // The first click finishes the line at once. The next click ends it after one
                    // more frame, so that press is not read again by the next line.
                    if (shown < plain.Length) shown = plain.Length;
                    else { yield return null; break; }
                }
            }
            int n = Mathf.Min(plain.Length, (int)shown);
            // A voice blip sounds at most every third revealed character, and only after the
            // previous blip has finished.
            if (n < plain.Length && n - lastBlip >= 3 && (blip == null || !blip.isPlaying))
            {
                lastBlip = n;
                blip = Sfx.Play(alice ? "voice_f" : "voice_m", 4, 0.6f);
            }
            hud.dialog.text = n >= plain.Length ? full : plain.Substring(0, n);
            yield return null;
        }
    }

    /// <summary>
    /// Ignores the frame on which Resume ran. A left click, Space, E or Enter counts.
    /// </summary>
    bool Clicked()
    {
        if (Time.frameCount == blockFrame) return false;
        var k = Keyboard.current; var m = Mouse.current;
        return (m != null && m.leftButton.wasPressedThisFrame) || (k != null && (k.spaceKey.wasPressedThisFrame || k.eKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame));
    }

    /// <summary>
    /// Payphone scene: unlocks Horns, then either fades straight into level 2 if the run's call
    /// failed, or turns the camera to the handset, prints the opening payphone lines and zooms into
    /// the call room to continue call 2.
    /// </summary>
    IEnumerator PayphoneRoutine()
    {
        Run.Unlock(Move.Horns);
        if (Run.callFailed)
        {
            yield return FadeWhite();
            StartLevel(2, false);
            yield break;
        }

        state = St.Scripted;
        player.lookEnabled = false;
        rhand.SetPhone("phone_hero");
        {
            var body = level.payphoneObj.GetComponentInChildren<MeshRenderer>();
            // Uses a copied material, so changing the texture affects only this payphone's
            // renderer.
            var m = new Material(body.sharedMaterial);
            m.mainTexture = Resources.Load<Texture2D>("Story/payphone_handset_off");
            body.sharedMaterial = m;
        }
        PlayMusic(ostanClip);

        var target = level.exitObj.transform.position + Vector3.up * 1.45f - level.exitNormal * 0.2f;
        float y0 = player.yaw, p0 = player.pitch;
        var d = target - CamPos;
        // Yaw and pitch that point the camera at the handset. For example, a target 1 unit up and
        // 1 unit ahead gives yaw 0 and pitch -45, because negative pitch looks up here.
        float y1 = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float p1 = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        for (float t = 0; t < 0.5f; t += Time.deltaTime)
        {
            player.yaw = Mathf.LerpAngle(y0, y1, t / 0.5f);
            player.pitch = Mathf.Lerp(p0, p1, t / 0.5f);
            yield return null;
        }
        player.yaw = y1; player.pitch = p1;

        var nodes = CallData.Get(2);
        // Holds the view on the handset for every frame the lines are printing, since player look
        // is off but the angles are set again each frame.
        Action tick = () => { player.yaw = y1; player.pitch = p1; };
        for (int i = 0; i < CallData.Call3PayphoneLines; i++) yield return PrintLine(nodes[i].alice, nodes[i].text, tick);
        hud.dialog.text = "";

        // Zooms the field of view from 75 to 12, raises the mosaic from 1 to 16 and tilts the
        // pitch to 30 over 0.7 s, then cuts to white and swaps the level for the call room.
        for (float t = 0; t < 0.7f; t += Time.deltaTime)
        {
            float u = t / 0.7f;
            view.baseFov = Mathf.Lerp(75, 12, u);
            view.mosaic = Mathf.Lerp(1, 16, u);
            player.pitch = Mathf.Lerp(p1, 30, u);
            yield return null;
        }
        view.white = 1f;
        player.lookEnabled = true;
        if (level) { Destroy(level.gameObject); level = null; }
        state = St.Call;
        room.Enter();
        hand.SetVisible(false);
        rhand.SetPhone("phone_operator");
        room.TickCamera(0, false);
        for (float t = 0; t < 0.5f; t += Time.deltaTime)
        {
            float u = t / 0.5f;
            view.white = 1 - u;
            view.baseFov = Mathf.Lerp(12, 75, u);
            view.mosaic = Mathf.Lerp(16, 1, u);
            room.TickCamera(Time.deltaTime, false);
            yield return null;
        }
        view.white = 0; view.baseFov = 75; view.mosaic = 1;
        // Continues call 2 after the payphone lines; that call then starts level 2.
        yield return CallRoutine(2, true);
    }

    /// <summary>
    /// Ramps the screen to white over 0.3 s and clears it again, leaving the scene change to the
    /// caller.
    /// </summary>
    IEnumerator FadeWhite()
    {
        state = St.Transition;
        for (float t = 0; t < 0.3f; t += Time.unscaledDeltaTime) { view.white = t / 0.3f; yield return null; }
        view.white = 0;
    }

    /// <summary>
    /// Opens the pharmacy door once, as pharmacyStarted guards, and slides out a hand holding a jar
    /// from 0.2 in front of the door to 0.6 behind it. The trigger box on the sprite child makes it
    /// a PharmacyHand target for TryInteract.
    /// </summary>
    IEnumerator PharmacyRoutine()
    {
        pharmacyStarted = true;
        var n = level.exitNormal;
        var doorPos = level.exitObj.transform.position - n * 0.03f;
        level.Sprite("Story/pharmacy_door_open", doorPos, false, false, n);
        var start = doorPos + Vector3.up * 0.9f + n * 0.2f;
        var end = doorPos + Vector3.up * 0.9f - n * 0.6f;
        pharmacyHand = level.Sprite("Story/pharmacy_hand_jar_64x64", start, false, true);
        pharmacyHand.transform.GetChild(0).localScale = new Vector3(0.5f, 0.5f, 1f);
        var col = pharmacyHand.transform.GetChild(0).gameObject;
        var bc = col.AddComponent<BoxCollider>();
        bc.isTrigger = true;
        bc.center = new Vector3(0, 0.5f, 0);
        bc.size = new Vector3(1.4f, 1.4f, 0.5f);
        var iv = col.AddComponent<Level.Interact>();
        iv.kind = Level.Kind.PharmacyHand;
        iv.level = level;
        for (float t = 0; t < 0.6f; t += Time.deltaTime) { pharmacyHand.transform.position = Vector3.Lerp(start, end, t / 0.6f); yield return null; }
        pharmacyHand.transform.position = end;
    }

    GameObject pharmacyHand;

    /// <summary>
    /// Swaps the hand to its empty texture, plays a 2 s colour cycle and then finishes level 0.
    /// </summary>
    IEnumerator TakeJarRoutine()
    {
        state = St.Scripted;
        player.inputEnabled = false;
        {
            var body = pharmacyHand.GetComponentInChildren<MeshRenderer>();
            var m = new Material(body.sharedMaterial);
            m.mainTexture = Resources.Load<Texture2D>("Story/pharmacy_hand_empty_64x64");
            body.sharedMaterial = m;
        }
        var cols = new[] { Level.Hex("E0FFDC"), Level.Hex("FFF7DA"), Level.Hex("A9C6E8"), Level.Hex("0CEF1E"), Level.Hex("FFEC85") };
        for (float t = 0; t < 2f; t += Time.deltaTime)
        {
            float u = t / 2f;
            // A white flash fades during the first 0.15 s. The tint cycles through the five
            // colours at three steps per second, blending between neighbours, and its strength
            // follows a sine that peaks at 0.45 at the 1 s mark; bloom peaks the same way at 3.5.
            view.white = t < 0.15f ? 1 - t / 0.15f : 0;
            float cf = t * 3f;
            int ci = (int)cf % cols.Length;
            view.tint = Color.Lerp(cols[ci], cols[(ci + 1) % cols.Length], cf - Mathf.Floor(cf));
            view.tintAmt = 0.45f * Mathf.Sin(u * Mathf.PI);
            view.bloomInt = 1.5f + 2f * Mathf.Sin(u * Mathf.PI);
            yield return null;
        }
        view.tintAmt = 0; view.white = 0; view.bloomInt = 1.5f;
        AfterLevel(0);
    }

    /// <summary>
    /// Ending scene in the phone room. Type 0 is chosen when the call never failed and good answers
    /// are at least as many as bad ones, type 1 when bad answers are more, and type 2 when a call
    /// failed. It ends with the credits and a return to the menu.
    /// </summary>
    IEnumerator EndingRoutine()
    {
        state = St.Ending;
        player.inputEnabled = false;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        if (level) { Destroy(level.gameObject); level = null; }
        hand.SetVisible(false);
        rhand.SetVisible(false);
        room.Enter();
        music.Stop();
        int type = Run.callFailed ? 2 : (Run.good >= Run.neg ? 0 : 1);
        for (float t = 0; t < 1.2f; t += Time.deltaTime)
        {
            // Turns the room camera 180 degrees over 1.2 s with eased start and stop.
            room.yaw = Mathf.Lerp(0, 180, Mathf.SmoothStep(0, 1, t / 1.2f));
            room.pitch = 0;
            room.TickCamera(Time.deltaTime, false);
            yield return null;
        }
        room.yaw = 180;
        room.TickCamera(0, false);
        yield return Wait(0.5f);
        room.OpenDoor();
        yield return Wait(1f);

        if (type == 0)
        {
            var rose = room.EndingSprite(Resources.Load<Texture2D>("Story/ending_rose_hand_64x64"), new Vector3(4.5f, 0.95f, -0.6f), 0.6f, false, true);
            for (float t = 0; t < 1f; t += Time.deltaTime)
            {
                rose.transform.localPosition = Vector3.Lerp(new Vector3(4.5f, 0.95f, -0.6f), new Vector3(4.5f, 0.95f, 0.7f), t);
                room.TickCamera(Time.deltaTime, false);
                yield return null;
            }
            yield return Wait(3f);
        }
        else
        {
            var grip = Resources.Load<Texture2D>("Story/ending_wax_grip_64x64");
            string[] gest = { "ending_wax_point_64x64", "ending_wax_palm_up_64x64", "ending_wax_horns_64x64", "ending_wax_fist_64x64" };
            (float x, float h, bool hand)[] spec = { (5f, 1.5f, false), (4f, 1.2f, true), (5f, 0.7f, false), (4f, 1.75f, true) };
            // Shows four hands in turn at fixed heights; each is a gripping hand or, with even
            // odds, one of the four gestures. The hand flag sets the x position, 4.25 or 4.75.
            foreach (var s in spec)
            {
                var tex = UnityEngine.Random.value < 0.5f ? grip : Resources.Load<Texture2D>("Story/" + gest[UnityEngine.Random.Range(0, gest.Length)]);
                float x = s.hand ? 4.25f : 4.75f;
                var obj = room.EndingSprite(tex, new Vector3(x, s.h, -0.3f), 0.5f, s.hand, false);
                for (float t = 0; t < 0.25f; t += Time.deltaTime)
                {
                    obj.transform.localPosition = Vector3.Lerp(new Vector3(x, s.h, -0.3f), new Vector3(x, s.h, 0.03f), t / 0.25f);
                    room.TickCamera(Time.deltaTime, false);
                    yield return null;
                }
                yield return Wait(0.5f);
            }
            var heart = room.EndingSprite(CallScene.HeartHandTexture(), new Vector3(4.5f, 0.6f, -0.8f), 0.9f, true, true);
            for (float t = 0; t < 1f; t += Time.deltaTime)
            {
                heart.transform.localPosition = Vector3.Lerp(new Vector3(4.5f, 0.6f, -0.8f), new Vector3(4.5f, 0.6f, 0.4f), t);
                room.TickCamera(Time.deltaTime, false);
                yield return null;
            }
            yield return Wait(2f);
            // The failed ending adds a scream with full noise, glitch and shake for 1.5 s.
            if (type == 2)
            {
                Sfx.Play("scream");
                for (float t = 0; t < 1.5f; t += Time.deltaTime)
                {
                    view.noise = 1f; view.glitchExtra = 1f; view.AddShake(15f);
                    room.TickCamera(Time.deltaTime, false);
                    yield return null;
                }
                view.noise = 0; view.glitchExtra = 0;
            }
        }

        hud.black.gameObject.SetActive(true);
        yield return Wait(1f);
        hud.credits.text = "Светлая, 14\n\nPritedor team\nMelmedor\n\nСделано для MyIndie Level 11\n\nШрифт Epilepsy Sans — Kreative Software";
        hud.credits.gameObject.SetActive(true);
        // Finishing the game sets Run.AllMovesPref.
        Run.AllMovesPref = true;
        yield return Wait(6f);
        hud.HideAll();
        ToMenu();
    }

    /// <summary>
    /// Waits in scaled time and keeps the ending camera updating when state is Ending.
    /// </summary>
    IEnumerator Wait(float s)
    {
        for (float t = 0; t < s; t += Time.deltaTime)
        {
            if (state == St.Ending) room.TickCamera(Time.deltaTime, false);
            yield return null;
        }
    }

    /// <summary>
    /// The fire shown on the hand is not updated while the hand is dying, so the death animation
    /// keeps its last value. Right-hand actions are enabled only in Play with the heart.
    /// </summary>
    void TickHands()
    {
        var vel = player.LocalSpeed();
        if (!hand.dying)
        {
            hand.fire.amount = fire;
        }
        hand.Tick(Time.deltaTime, vel.x, vel.y, player.vel.y, player.cc.isGrounded, player.sliding, player.yawDelta, player.pitchDelta, player.jumpedThisFrame);
        rhand.Tick(Time.deltaTime, player, state == St.Play && hasHeart);
    }

    /// <summary>
    /// Dispatches input per state. In menus only the menu is ticked and Escape backs out. An
    /// inspect close-up closes on E, and calls or scripted scenes pause on Escape. In Play the fire
    /// is drained, exits and hints are handled, and the countdown and hands update in every active
    /// state.
    /// </summary>
    void Update()
    {
        var k = Keyboard.current;
        if (state == St.Menu || state == St.Settings || state == St.Pause)
        {
            ui.TickMenu();
            if (k != null && k.escapeKey.wasPressedThisFrame)
            {
                if (state == St.Settings) CloseSettings();
                else if (state == St.Pause) Resume();
            }
            return;
        }
        if (state == St.Inspect)
        {
            if (k != null && k.eKey.wasPressedThisFrame)
            {
                ui.ShowOnly(null);
                state = St.Play;
                Time.timeScale = 1f;
                player.inputEnabled = true;
            }
            return;
        }
        if (k == null) return;
        if ((state == St.Call || state == St.Scripted) && k.escapeKey.wasPressedThisFrame)
        {
            Pause();
            return;
        }
        if (state == St.Play)
        {
            if (k.escapeKey.wasPressedThisFrame) { Pause(); return; }
            // F1 restarts the run at level 0 without the heart, F2 at level 1 with Finger
            // equipped, and F3 at level 2 with unlocked set to 15 and Finger equipped.
            if (k.f1Key.wasPressedThisFrame) { Run.NewGame(); hasHeart = false; StartLevel(0, false); return; }
            if (k.f2Key.wasPressedThisFrame) { Run.NewGame(); Run.Unlock(Move.Finger); Run.active = Move.Finger; Run.pendingSwitch = null; StartLevel(1, false); return; }
            if (k.f3Key.wasPressedThisFrame) { Run.NewGame(); Run.unlocked = 15; Run.active = Move.Finger; StartLevel(2, false); return; }
            LookHints();
            if (k.eKey.wasPressedThisFrame) TryInteract();
            if (hasHeart)
            {
                // With the heart, minus and plus shift fire by 0.1 within 0 to the cap, H applies
                // a plain hit and K kills the enemy under the crosshair.
                if (k.minusKey.wasPressedThisFrame || k.numpadMinusKey.wasPressedThisFrame) fire = Mathf.Max(0f, fire - 0.1f);
                if (k.equalsKey.wasPressedThisFrame || k.numpadPlusKey.wasPressedThisFrame) fire = Mathf.Min(Run.cap, fire + 0.1f);
                if (k.hKey.wasPressedThisFrame) HurtPlayer(false);
                if (k.kKey.wasPressedThisFrame) { var ae = AimEnemy(); if (ae) KillEnemy(ae, false, false, ae.transform.position); }
                // Drain per second is Run.DecayPerSec once decay is on, plus 0.1 while noiseSeen
                // is set; when fire reaches 0 the death routine starts and this frame ends.
                float drain = (decayOn ? Run.DecayPerSec : 0f) + (noiseSeen ? 0.1f : 0f);
                fire = Mathf.Max(0f, fire - drain * Time.deltaTime);
                if (fire <= 0f) { StartCoroutine(DeathRoutine()); return; }
            }
            view.glitchExtra = noiseSeen ? 0.35f : 0f;
            // noiseSeen is cleared here every frame, so its drain and glitch continue only while
            // it is set again each frame.
            noiseSeen = false;
            bool alt = k.leftAltKey.isPressed || k.rightAltKey.isPressed;
            if (hasHeart)
            {
                if (k.leftAltKey.wasPressedThisFrame || k.rightAltKey.wasPressedThisFrame) Run.tutAlt++;
                if (k.leftShiftKey.wasPressedThisFrame || k.rightShiftKey.wasPressedThisFrame) Run.tutShift++;
            }
            if (level != null)
            {
                // Rooms within 2 of the player's room are looked up only while Alt is held. When
                // Alt is up, near stays null but is never read, because the && stops first.
                var near = alt ? level.Near(level.RectAt(PlayerPos), 2) : null;
                foreach (var e in level.enemies) if (e != null) e.SetXray(alt && !e.dead && near.Contains(level.RectAt(e.transform.position)));
                stageT += Time.deltaTime;
                // After 120 s in a stage the exit is revealed for 8 s; from then on, holding Alt
                // shows it again.
                if (!doorRevealed && stageT >= 120f) { doorRevealed = true; revealT = 8f; }
                if (revealT > 0f) revealT -= Time.deltaTime;
                bool xray = revealT > 0f || (doorRevealed && alt);
                level.SetExitXray(xray);
                if (xray)
                {
                    Vector3 fd = CamForward;
                    fd.y = 0f;
                    // Turns the signed angle between the flat camera forward and the exit
                    // direction into an arrow: within 45 degrees is ahead, beyond 135 is behind,
                    // and otherwise the sign picks left or right. For example, 90 gives →.
                    float sign = Vector3.SignedAngle(fd, level.ExitDir(PlayerPos), Vector3.up);
                    string arrow = Mathf.Abs(sign) <= 45f ? "↑" : Mathf.Abs(sign) >= 135f ? "↓" : sign > 0 ? "→" : "←";
                    hud.Hint(revealT > 0 ? "Выход: " + arrow + "  Держи Alt, чтобы видеть дверь" : "Выход: " + arrow, 0.1f);
                }
                // Every 3 s, with the heart and before the payphone room is entered, the level
                // checks enemy respawns around the player.
                respawnT -= Time.deltaTime;
                if (respawnT <= 0f)
                {
                    respawnT = 3f;
                    if (hasHeart && !payphoneRoomCleared) level.RespawnCheck(PlayerPos);
                }
            }
            UpdateTutorial();
            if (level != null)
            {
                float d = Vector3.Distance(Flat(PlayerPos), Flat(level.exitPos));
                // Reaching a stage door within 1 unit opens the upgrade screen, and the office
                // door ends level 2. Coming within 4 units of the pharmacy starts its scene once.
                if (level.exitKind == Level.ExitKind.Door && d < 1f) { StartCoroutine(UpgradeRoutine()); return; }
                if (level.exitKind == Level.ExitKind.OfficeDoor && d < 1f) { AfterLevel(2); return; }
                if (level.exitKind == Level.ExitKind.Pharmacy && d < 4f && !pharmacyStarted) StartCoroutine(PharmacyRoutine());
                if (level.exitKind == Level.ExitKind.Pharmacy && level.pharmacyCross != null)
                {
                    var mr = level.pharmacyCross.GetComponentInChildren<MeshRenderer>();
                    // The pharmacy cross blinks, lit for 0.6 s of every second.
                    bool on = (Time.time % 1f) < 0.6f;
                    mr.sharedMaterial = Level.Mat(on ? "Story/pharmacy_cross_on" : "Story/pharmacy_cross_off", false);
                }
                // Entering the last room of a payphone level removes every living enemy once, and
                // from then on decay stays off.
                if (level.exitKind == Level.ExitKind.Payphone && !payphoneRoomCleared && level.InRect(level.lastRoomRect, PlayerPos))
                {
                    payphoneRoomCleared = true;
                    foreach (var e in level.enemies) if (e != null && !e.dead) { e.dead = true; e.gameObject.SetActive(false); }
                }
                if (payphoneRoomCleared) decayOn = false;
                // Being within 1.3 units of the blocker shows its hint, then waits 2.5 s before
                // showing it again.
                if (level.blocker != null && Vector3.Distance(Flat(PlayerPos), Flat(level.blocker.transform.position)) < 1.3f && blockerMsgT <= 0f)
                {
                    hud.Hint("Без огня нельзя.", 2f);
                    blockerMsgT = 2.5f;
                }
            }
            blockerMsgT -= Time.deltaTime;
        }
        float tickDrain = (state == St.Play && decayOn) ? Run.DecayPerSec : 0f;
        // The countdown uses only the decay rate, not the noise drain, and appears when fire would
        // last 3 s or less. For example, fire 0.25 at 0.1 per second gives 2.5 s, shown as 3.
        bool countdown = state == St.Play && hasHeart && tickDrain > 0f && fire > 0f && fire / tickDrain <= 3f;
        ui.countdown.gameObject.SetActive(countdown);
        if (countdown) ui.countdown.text = Mathf.CeilToInt(fire / tickDrain).ToString();
        if (state != St.Play) hud.tutorial.text = "";
        if (state == St.Play || state == St.Transition || state == St.Dying || state == St.Scripted || state == St.Upgrade)
        {
            view.speedLines = Mathf.MoveTowards(view.speedLines, player.sliding ? 1 : 0, Time.deltaTime * 8);
            // The field of view eases toward +10 while sliding in Play, with rate 10, so it moves
            // about 15% of the way at 60 frames per second.
            view.fovAdd = Mathf.Lerp(view.fovAdd, (player.sliding && state == St.Play) ? 10f : 0f, 1 - Mathf.Exp(-10 * Time.deltaTime));
            TickHands();
        }
    }

    /// <summary>
    /// Shows each tutorial line until its counter reaches 3: kills, Alt presses and Shift presses.
    /// With no heart the tutorial is empty.
    /// </summary>
    void UpdateTutorial()
    {
        if (!hasHeart) { hud.tutorial.text = ""; return; }
        var sb = new StringBuilder();
        if (Run.tutKills < 3) sb.Append("Огонь твоей души гаснет. Убивай врагов, чтобы увеличить его: " + Run.tutKills + "/3");
        if (Run.tutAlt < 3) { if (sb.Length > 0) sb.Append('\n'); sb.Append("Нажми Alt: " + Run.tutAlt + "/3"); }
        if (Run.tutShift < 3) { if (sb.Length > 0) sb.Append('\n'); sb.Append("Нажми Shift: " + Run.tutShift + "/3"); }
        hud.tutorial.text = sb.ToString();
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    /// <summary>
    /// Checks hits within 2.5 units, nearest first. A solid collider without Interact blocks the
    /// look, a trigger without it is skipped, and the first Interact decides; only a pickup shows a
    /// hint.
    /// </summary>
    void LookHints()
    {
        var cam = view.worldCam.transform;
        var hits = Physics.RaycastAll(cam.position, cam.forward, 2.5f, ~0, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var iv = hit.collider.GetComponent<Level.Interact>();
            if (iv == null) { if (!hit.collider.isTrigger) return; continue; }
            if (iv.kind == Level.Kind.Pickup) hud.Hint("E: взять сердце", 0.1f);
            return;
        }
    }

    /// <summary>
    /// Works like LookHints, but enemy triggers also block. The first Interact found either takes
    /// the heart, opens a frozen close-up, or starts the pharmacy or payphone scene.
    /// </summary>
    void TryInteract()
    {
        var cam = view.worldCam.transform;
        var hits = Physics.RaycastAll(cam.position, cam.forward, 2.5f, ~0, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var iv = hit.collider.GetComponent<Level.Interact>();
            if (iv == null)
            {
                if (!hit.collider.isTrigger) return;
                if (hit.collider.GetComponent<Enemy>() != null) return;
                continue;
            }
            if (iv.kind == Level.Kind.Pickup)
            {
                hasHeart = true;
                iv.level.TakeHeart();
                hand.ResetState();
                hand.SetVisible(true);
            }
            else if (iv.kind == Level.Kind.Inspect)
            {
                state = St.Inspect;
                Time.timeScale = 0f;
                player.inputEnabled = false;
                ui.ShowCloseup(iv.closeup);
            }
            else if (iv.kind == Level.Kind.PharmacyHand) StartCoroutine(TakeJarRoutine());
            else if (iv.kind == Level.Kind.Payphone) StartCoroutine(PayphoneRoutine());
            return;
        }
    }

    /// <summary>
    /// Returns the nearest living enemy along the view within 60 units. Triggers and the player's
    /// own controller do not block the search, but any other solid collider ends it with null.
    /// </summary>
    Enemy AimEnemy()
    {
        var cam = view.worldCam.transform;
        var hits = Physics.RaycastAll(cam.position, cam.forward, 60f, ~0, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var e = hit.collider.GetComponent<Enemy>();
            if (e != null && !e.dead) return e;
            if (!hit.collider.isTrigger && !(hit.collider is CharacterController)) break;
        }
        return null;
    }
}
