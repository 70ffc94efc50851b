/*
 * Builds small arenas on level 1 with debug keys, places scripted enemies in front of the player,
 * and checks how moves, upgrades, debug keys and enemy types change the fire meter, enemy deaths
 * and the run's stacks. Fire is spent by moves, raised by 0.5 on a kill and lowered by enemy hits
 * and the noise. Most tests start with Arena, and the f-key passed there sets the level and which
 * moves are open.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class CombatTests : Play
{
    static RightHand Rhand => Field<RightHand>(G, "rhand");

    /// <summary>A level with every move open and its own enemies stilled.</summary>
    static void Arena(string fKey = "f3")
    {
        // The f-key picks the level: f1 gives level 0 with unlocked 1, f2 gives level 1 with 7,
        // and f3 gives level 2 with 15, as the debug test checks. The teleport puts the player at
        // z 1 facing forward, and one frame applies it.
        StartLevel1();
        Key(fKey);
        Hush();
        G.player.Teleport(new Vector3(0, 0.05f, 1), 0);
        Engine.Frame();
    }

    /// <summary>A scripted enemy, still until hit, straight ahead of the player.</summary>
    static Enemy Target(float z, string id = "02_suit_a", float x = 0)
    {
        // The enemy stands on the ground at x, z, and scripted is set before any frame runs, so it
        // never acts unscripted.
        var e = G.level.SpawnEnemy(id, new Vector3(x, 0, z), Vector3.zero);
        e.scripted = true;
        return e;
    }

    /// <summary>
    /// The 0.7 s wait lets the switch finish before Run.active is checked.
    /// </summary>
    static void Switch(Move m) { Rhand.SwitchTo(m); Wait(0.7f); Assert.Equal(m, Run.active); }
    /// <summary>Holds the button, then lets a started shot finish.</summary>
    static void Fire(float s) { Hold("leftButton", true); Wait(s); Hold("leftButton", false); Wait(0.3f); }
    /// <summary>The fire after a kill and cost, less what has drained since (0.2 a second).</summary>
    static void FireIs(float expected) => Assert.InRange(G.fire, expected - 0.2f, expected - 0.01f);

    [Fact]
    public void EachMoveKillsAnEnemySpendingAndGainingFire()
    {
        Arena();
        Switch(Move.Punch);
        G.fire = 1;
        var e = Target(2.2f);
        Fire(0.3f);
        Assert.True(e.dead);
        FireIs(1.5f);                                           // free, and a kill gives 0.5

        Switch(Move.Finger);
        G.fire = 1;
        e = Target(5);
        Fire(0.1f);                                             // one shot at eye height, in the head
        Assert.True(e.dead);
        // One finger shot costs 0.04, the fireball 0.1, and the horns 0.03 over their whole hold.
        FireIs(1 - 0.04f + 0.5f);

        Switch(Move.Fireball);
        G.fire = 1;
        e = Target(4);
        Fire(0.4f);
        Assert.True(e.dead);
        FireIs(1 - 0.1f + 0.5f);

        Switch(Move.Horns);
        G.fire = 1;
        e = Target(3);
        Fire(0.6f);                                             // head hits of 1.5, body hits of 0.75
        Assert.True(e.dead);
        FireIs(1 - 0.03f + 0.5f);
    }

    [Fact]
    public void AnEnemysAttacksHurtThePlayer()
    {
        Arena();
        G.fire = 1;
        G.level.SpawnEnemy("02_suit_a", new Vector3(0, 0, 4), Vector3.zero);
        Wait(2);
        Assert.True(G.fire < 1);
        // Each hit takes a multiple of 0.1 off the fire, so the loss leaves no remainder modulo
        // 0.1.
        Assert.Equal(0, (1 - G.fire) % 0.1f, 3);
        G.fire = 1;
        // The window enemy sits just inside z 8 at height 0.4 facing along +z, and aggro makes it
        // attack without being hit first; the test waits up to 5 s for a projectile and up to 5 s
        // more for the loss to pass 0.05.
        var w = G.level.SpawnEnemy("07_window_a", new Vector3(0, 0.4f, 7.99f), Vector3.forward);
        w.aggro = true;
        Until(() => Object.FindObjectsByType<EProj>(FindObjectsSortMode.None).Length > 0, 5, "a spit");
        Until(() => G.fire < 0.95f, 5, "the spit to land");
    }

    [Fact]
    public void KillingTheCopUnlocksAndEquipsTheFingerAndSetsTheCheckpoint()
    {
        StartLevel1();
        G.player.Teleport(new Vector3(-0.8f, 0.05f, 3), -90);
        // Looking down 300 counts and pressing e engages the cop; the player then stands 1.5 units
        // short of it along -z and attacks.
        UnityEngine.InputSystem.Mouse.current.Move(new Vector2(0, -300)); Engine.Frame(); Engine.Frame();
        Key("e");
        var cop = G.level.cop;
        Assert.True(cop.scripted);
        G.player.Teleport(cop.transform.position - Vector3.forward * 1.5f, 0);
        Fire(0.4f);
        Assert.True(cop.dead);
        Assert.True(Run.Has(Move.Finger) && Run.fingerCheckpoint);
        Assert.Equal("Огонь из пальца", Hud.bigText.text);
        // Within 0.5 s the finger becomes active and no switch is left pending.
        Wait(0.5f);
        Assert.Equal(Move.Finger, Run.active);
        Assert.Null(Run.pendingSwitch);
    }

    [Fact]
    public void AStageExitOffersCardsAndAPickByKeyBuildsTheNextStage()
    {
        Arena("f1");
        Set("hasHeart", true);
        Run.stacks[2] = Run.stacks[3] = Run.stacks[4] = 3;
        G.player.Teleport(G.level.exitPos, 0);
        Wait(0.1f);
        // Reaching the exit opens the upgrade state with time stopped.
        Assert.Equal((Game.St.Upgrade, 0f), (G.state, Time.timeScale));
        var names = Field<System.Collections.Generic.List<UnityEngine.UI.Text>>(Hud, "cardNames").Select(t => t.text).ToList();
        // Punch alone is open: no switch card, and the three upgrades at 3 stacks leave the pool at three.
        Assert.Equal(new[] { "Восковая кожа", "Длинный подкат", "Тяжёлая рука" }, names.OrderBy(n => n));
        int slot = names.IndexOf("Длинный подкат");
        Key("digit" + (slot + 1));
        // The picked card adds one stack at index 10, and one stack gives a slide multiplier of
        // 1.15.
        Assert.Equal(1, Run.stacks[10]);
        Until(() => G.state == Game.St.Play, 2, "the next stage");
        Assert.Equal(1, G.stage);
        Assert.Equal(1.15f, Run.SlideMul, 3);
    }

    [Fact]
    public void APendingSwitchIsTheFirstCardAndClearsTheMoveStacks()
    {
        Arena("f1");
        Set("hasHeart", true);
        // Two stacks at index 8 are set so the switch can be seen to clear them, and unlocking the
        // fireball leaves a switch pending, which is offered as the first card and picked with
        // digit1.
        Run.stacks[8] = 2;
        Run.Unlock(Move.Fireball);
        G.player.Teleport(G.level.exitPos, 0);
        Wait(0.1f);
        Assert.StartsWith("Сменить приём", Field<System.Collections.Generic.List<UnityEngine.UI.Text>>(Hud, "cardDescs")[0].text);
        Key("digit1");
        Wait(0.5f);
        Assert.Equal((Move.Fireball, 0), (Run.active, Run.stacks[8]));
    }

    [Fact]
    public void TheFingerPiercesOnePlusTheStackedEnemies()
    {
        Arena();
        Switch(Move.Finger);
        // Four targets stand in a row at z 3, 4, 5 and 6, and the first short shot kills only the
        // nearest.
        var line = Enumerable.Range(0, 4).Select(i => Target(3 + i)).ToList();
        Fire(0.1f);
        Assert.Equal(new[] { true, false, false, false }, line.Select(e => e.dead));
        // With one stack at index 7 a shot passes through two enemies, and the 0.6 s hold finishes
        // the three that are left.
        Run.stacks[7] = 1;
        Fire(0.6f);
        Assert.Equal(new[] { true, true, true, true }, line.Select(e => e.dead));
    }

    [Fact]
    public void OnlyTheTopQuarterIsTheHead()
    {
        Arena();
        var e = Target(5);
        // The same hit returns false with no head at 1.49 and true with a head at 1.51, so the
        // head line lies between them for this enemy standing at y 0.
        Assert.False(e.Hit(1, 3, new Vector3(0, 1.49f, 5), out bool head) || head);
        Assert.True(e.Hit(1, 3, new Vector3(0, 1.51f, 5), out head) && head);
    }

    [Fact]
    public void DebugKeysStartRunsAndChangeFire()
    {
        Arena("f2");
        Assert.Equal((1, 7, Move.Finger), (G.lvl, Run.unlocked, Run.active));   // level 2 opens the fireball too
        Arena("f3");
        Assert.Equal((2, 15), (G.lvl, Run.unlocked));
        float f = G.fire;
        // Each minus key takes 0.1, so the two take 0.2, and the three raising presses then fill
        // the meter to the cap and no further.
        Key("minus"); Key("numpadMinus");
        Assert.Equal(f - 0.2f, G.fire, 3);
        Key("equals"); Key("numpadPlus"); Key("equals");
        Assert.Equal(Run.cap, G.fire, 3);
        // h takes 0.1 off, k kills the target, and f1 resets to level 0 with one move and no
        // heart.
        Key("h");
        Assert.Equal(Run.cap - 0.1f, G.fire, 3);
        var e = Target(5);
        Key("k");
        Assert.True(e.dead);
        Key("f1");
        Assert.Equal((0, 1, false), (G.lvl, Run.unlocked, Field<bool>(G, "hasHeart")));
    }

    [Fact]
    public void AltShowsNearEnemiesTheExitShowsAfterTwoMinutesAndEnemiesRespawnAhead()
    {
        Arena("f1");
        Set("hasHeart", true);
        Enemy near = Target(5), far = Target(0);
        // The near target is 4 units ahead of the player, and the far one is moved to the exit,
        // out of the range of the Alt view.
        far.transform.position = G.level.exitPos;
        Hold("leftAlt", true); Engine.Frame();
        Assert.Equal((true, false), (Field<bool>(near, "xrayOn"), Field<bool>(far, "xrayOn")));
        Hold("leftAlt", false); Engine.Frame();
        Assert.False(Field<bool>(near, "xrayOn"));

        var exitXray = Field<MeshRenderer>(G.level, "exitXray");
        // stageT is set just under 120 s, so 0.1 s more passes the two-minute mark and the exit
        // outline and the long hint appear.
        Set("stageT", 119.99f);
        Wait(0.1f);
        Assert.True(exitXray.enabled);
        Assert.Matches("^Выход: [↑↓←→]  Держи Alt, чтобы видеть дверь$", Hud.hint.text);
        // After 8 s both are gone, and holding Alt brings back the outline with the short hint
        // after two frames.
        Wait(8);
        Assert.False(exitXray.enabled || Hud.hint.gameObject.activeSelf);
        Hold("leftAlt", true); Engine.Frame(); Engine.Frame();
        Assert.True(exitXray.enabled);
        Assert.Matches("^Выход: [↑↓←→]$", Hud.hint.text);
        Hold("leftAlt", false);

        // Killing every enemy and zeroing the respawn timer makes one frame spawn two enemies,
        // each at least 5 units from the player and in a different rect of the level.
        foreach (var e in G.level.enemies.ToList()) G.KillEnemy(e, false, false, e.transform.position);
        Set("respawnT", 0f);
        Engine.Frame();
        var fresh = G.level.enemies.Where(e => !e.dead).ToList();
        Assert.Equal(2, fresh.Count);
        Assert.All(fresh, e => Assert.True((e.transform.position - G.PlayerPos).magnitude >= 5));
        Assert.All(fresh, e => Assert.NotEqual(G.level.RectAt(G.PlayerPos), G.level.RectAt(e.transform.position)));
        Wait(3.1f);
        Assert.Equal(2, G.level.enemies.Count(e => !e.dead));   // they are near enough to hold off the next two
    }

    [Fact]
    public void AFusedEnemyTakesNineHitsAndSplitsIntoRunners()
    {
        Arena();
        var e = Target(5, "05_fused_b");
        int n = G.level.enemies.Count;
        // Eight hits of 1 leave it alive and the ninth kills it; the runners are appended after
        // the n enemies present before.
        for (int i = 0; i < 8; i++) G.DamageEnemy(e, 1, 1, e.transform.position, Vector3.forward);
        Assert.False(e.dead);
        G.DamageEnemy(e, 1, 1, e.transform.position, Vector3.forward);
        Assert.True(e.dead);
        var runners = G.level.enemies.Skip(n).ToList();
        Assert.InRange(runners.Count, 2, 3);
        Assert.All(runners, r => Assert.Equal(("06_small_runner_b", EKind.Runner, true), (r.id, r.kind, r.aggro)));
    }

    [Fact]
    public void TheNoiseDrainsFireWhileWatchedAndMovesAfterThreeSecondsUnseen()
    {
        Arena("f2");
        G.fire = 1;
        var noise = G.level.SpawnEnemy("08_noise_a", new Vector3(0, 0, 5), Vector3.zero);
        Wait(1);
        // One second of being watched costs 0.1 fire and sets the extra glitch to 0.35.
        Assert.Equal(0.9f, G.fire, 2);
        Assert.Equal(0.35f, PixelView.I.glitchExtra);
        var at = noise.transform.position;
        UnityEngine.InputSystem.Mouse.current.Move(new Vector2(2250, 0)); Engine.Frame();   // turned away
        Wait(2.9f);
        // While unseen it stays put for 2.9 s, then within 0.6 s more it moves at least 8 units
        // away.
        Assert.Equal(at, noise.transform.position);
        Wait(0.6f);
        Assert.True((noise.transform.position - G.PlayerPos).magnitude >= 8);
        Assert.InRange(G.fire, 0.88f, 0.901f);                  // no more drain unseen
    }
}
