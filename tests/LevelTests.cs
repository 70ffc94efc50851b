using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class LevelTests : Play
{
    /// <summary>Kills every enemy but the scripted cop, with nothing left to hurt the player.</summary>
    static void KillAll()
    {
        // Hush comes first so respawns are held off and shots in flight are gone before the kills.
        Hush();
        // The filter is on dead, not on active, so enemies Hush has only deactivated are killed
        // too; ToList gives the loop a fixed snapshot to walk.
        foreach (var e in G.level.enemies.Where(x => !x.dead && x != G.level.cop).ToList()) G.KillEnemy(e, false, false, e.transform.position);
    }
    /// <summary>
    /// Both checks are needed: a hidden hint that still holds the text does not count.
    /// </summary>
    static bool Hinted(string s) => Hud.hint.gameObject.activeInHierarchy && Hud.hint.text == s;
    /// <summary>
    /// The hand's first child is what the tests treat as the heart held in the left hand.
    /// </summary>
    static Hand LeftHand => Field<Hand>(G, "hand");

    /// <summary>Level 1 after call 1, the heart taken from the table.</summary>
    static void TakeHeart()
    {
        StartLevel1();
        // Yaw −90 faces −x, toward the table; y 0.05 starts the player just above the floor.
        G.player.Teleport(new Vector3(-0.8f, 0.05f, 3), -90);
        Look(0, -300);                                          // 24° down, at the heart on the table
        Key("e");
        Assert.True(Field<bool>(G, "hasHeart"));
    }

    [Fact]
    public void WalkingIntoAWallAndAlongItOnTheFloor()
    {
        StartLevel1();
        // Holding A walks toward −x until the wall stops the player.
        Hold("a", true); Wait(1.5f);
        Assert.InRange(G.PlayerPos.x, -2.7f, -2.6f);             // the home room's wall at x −3, less the 0.35 m radius
        // Adding W while still pressed to the wall: x must stay pinned while z grows, so the
        // player slides along the wall.
        Hold("w", true); Wait(0.3f);
        Assert.InRange(G.PlayerPos.x, -2.7f, -2.6f);
        Assert.True(G.PlayerPos.z > 3);
        // The half second after release lets the controller settle onto the floor.
        Hold("a", false); Hold("w", false); Wait(0.5f);
        Assert.True(G.player.cc.isGrounded);
        Assert.InRange(G.PlayerPos.y, -0.05f, 0.05f);
    }

    [Fact]
    public void LookJumpAndSlide()
    {
        StartLevel1();
        // However far the mouse moves, pitch stops at 85; a negative dy looks down, so positive
        // pitch is downward.
        Look(0, -5000);
        Assert.Equal(85f, G.player.pitch);
        Look(1125, 5000);                                       // 90° right, 400° up, held at −85°
        // Yaw comes out exactly 90 because 1125 px at 0.08° per pixel is 90°; the same rate turns
        // the 300 px of TakeHeart into 24°.
        Assert.Equal((90f, -85f), (G.player.yaw, G.player.pitch));
        Key("space");
        float top = 0;
        // Ninety frames are enough for the whole jump, so the player must be grounded again
        // afterwards.
        for (int i = 0; i < 90; i++) { Engine.Frame(); top = Mathf.Max(top, G.PlayerPos.y); }
        Assert.InRange(top, 1.3f, 1.6f);                        // a 1.5 m jump under level 1's 4 m ceiling
        Assert.True(G.player.cc.isGrounded);

        // Facing +x from x −2, the slide has 4.65 m before it meets the far wall.
        G.player.Teleport(new Vector3(-2, 0.05f, 1.5f), 90);
        // Two frames with Shift held are enough to start a slide faster than 16 m/s.
        Hold("leftShift", true); Engine.Frame(); Engine.Frame();
        Assert.True(G.player.sliding);
        Assert.True(G.PlayerSpeed > 16);
        Wait(0.7f); Hold("leftShift", false);
        Assert.False(G.player.sliding);
        Assert.InRange(G.PlayerPos.x, 2.6f, 2.7f);              // stopped by the far wall at x 3
    }

    [Fact]
    public void EveryStageBuildsWithThePlayerOnItsFirstRoomsFloorAndUnderItsCeiling()
    {
        StartLevel1();
        for (int l = 0; l < 3; l++)
            for (int s = 0; s < Level.StageCounts[l]; s++)
            {
                // lvl is set directly and BuildStage invoked by reflection, so every stage is
                // built without walking through any exit.
                G.lvl = l;
                Invoke("BuildStage", s);
                // Half a second lets the player drop onto the new floor before the checks.
                Wait(0.5f);
                Assert.True(G.player.cc.isGrounded, $"level {l + 1} stage {s + 1}");
                // Room 0 of RectAt is the stage's first room.
                Assert.Equal(0, G.level.RectAt(G.PlayerPos));
                Assert.InRange(G.PlayerPos.y, -0.05f, 0.05f);
            }
        // This jump happens on the last stage built, level 3's final one, so it tops out lower
        // than level 1's 1.3 to 1.6 m.
        Key("space");
        float top = 0;
        for (int i = 0; i < 90; i++) { Engine.Frame(); top = Mathf.Max(top, G.PlayerPos.y); }
        Assert.InRange(top, 1.1f, 1.25f);                       // the 3 m ceiling stops the 1.8 m player
    }

    [Fact]
    public void TheHeartIsTakenWithEOnceTheBlockerHasStoppedThePlayer()
    {
        StartLevel1();
        Assert.False(LeftHand.transform.GetChild(0).gameObject.activeSelf);
        Hold("w", true); Wait(1.5f); Hold("w", false);
        // Walking straight on, the blocker stops the player between z 5.5 and 5.8, short of the
        // far end.
        Assert.InRange(G.PlayerPos.z, 5.5f, 5.8f);
        Assert.True(Hinted("Без огня нельзя."));

        G.player.Teleport(new Vector3(-0.8f, 0.05f, 3), -90);
        Look(0, -300);
        Assert.True(Hinted("E: взять сердце"));
        // The enemy stands at x −1.5, between the player at x −0.8 and the table, so E must not
        // take the heart through it.
        var between = G.level.SpawnEnemy("02_suit_a", new Vector3(-1.5f, 0, 3), Vector3.zero);
        Key("e");
        Assert.False(Field<bool>(G, "hasHeart"));
        // The enemy is both destroyed and removed from the list; the frame after lets the destroy
        // take effect.
        Object.Destroy(between.gameObject); G.level.enemies.Remove(between);
        Engine.Frame();
        Key("e");
        Assert.True(Field<bool>(G, "hasHeart"));
        Assert.True(LeftHand.transform.GetChild(0).gameObject.activeSelf);
        // Taking the heart clears both the blocker and the table's heart, and fills the fire to
        // the cap.
        Assert.Null(G.level.blocker);
        Assert.Null(G.level.heartOnTable);
        Assert.Equal(Run.cap, G.fire);
        G.player.Teleport(new Vector3(0, 0.05f, 1.5f), 0);
        // From z 1.5, the same walk now passes z 6.5, beyond where the blocker stopped it.
        Hold("w", true); Wait(1.5f); Hold("w", false);
        Assert.True(G.PlayerPos.z > 6.5f);
    }

    [Fact]
    public void TheDiplomaCloseupOpensStillAndClosesWithE()
    {
        StartLevel1();
        G.player.Teleport(new Vector3(1.5f, 0.05f, 3), 90);
        // One frame lets the game see what the player faces before E is pressed.
        Engine.Frame();
        Key("e");
        // The closeup stops time with a time scale of 0.
        Assert.Equal((Game.St.Inspect, 0f), (G.state, Time.timeScale));
        Assert.NotNull(TextOf("СПРАВКА"));
        var body = Texts().Single(t => t.text.StartsWith("Выдана"));
        // The body must fit the closeup: a font under 13 and at most 280 of the frame's 480 px.
        Assert.True(body.fontSize < 13 && body.preferredWidth <= 280);
        var at = G.PlayerPos;
        Hold("w", true); Wait(0.5f); Hold("w", false);
        // W moves nothing while the closeup is open, to the exact position.
        Assert.Equal(at, G.PlayerPos);
        Key("e");
        Assert.Equal((Game.St.Play, 1f), (G.state, Time.timeScale));
        Assert.Null(TextOf("СПРАВКА"));
    }

    [Fact]
    public void TheFireDrainsAfterAKillAndTheLevelRestartsAtZero()
    {
        TakeHeart();
        Hush();
        // With the heart taken but nothing killed, two seconds pass with the fire still at the
        // cap: the drain has not begun.
        Wait(2);
        Assert.Equal(Run.cap, G.fire);
        KillAll();
        // The kill itself costs nothing; the drain shows only after the next second.
        Assert.Equal(Run.cap, G.fire);
        Wait(1);
        Assert.Equal(Run.cap - Run.DecayPerSec, G.fire, 2);
        float before = G.fire;
        Key("h");
        // H costs 0.1 fire, and the two frames of Key drain two sixtieths of a second more, at
        // 1/60 s a frame.
        Assert.Equal(before - 0.1f - Run.DecayPerSec * 2 / 60, G.fire, 3);
        for (int i = 0; i < 30; i++) Key("minus");
        Assert.Equal(Game.St.Dying, G.state);
        Assert.True(LeftHand.dying);
        // 1.2 s into dying, the global shader value _WorldDark is past 0.9.
        Wait(1.2f);
        Assert.True(Shader.GetGlobalFloat("_WorldDark") > 0.9f);
        Until(() => G.state == Game.St.Play, 3, "the restart");
        Assert.Equal(Run.cap, G.fire);
        // The restart refills the fire and keeps the heart, with the player back in room 0.
        Assert.True(Field<bool>(G, "hasHeart"));
        Assert.Equal(0, G.level.RectAt(G.PlayerPos));
    }

    [Fact]
    public void TheCountdownShowsTheSecondsLeftOnlyWithinThree()
    {
        TakeHeart();
        KillAll();
        while (G.fire > 0.75f) Key("minus");
        Assert.False(Ui.countdown.gameObject.activeSelf);       // about 0.7 fire at 0.2 a second: 3.5 s
        // The countdown appears within one second, once at most 3 s of fire are left.
        Until(() => Ui.countdown.gameObject.activeSelf, 1, "the countdown");
        Assert.Equal("3", Ui.countdown.text);
        // A little over a second later the label has stepped from 3 to 2.
        Wait(1.05f);
        Assert.Equal("2", Ui.countdown.text);
    }

    [Fact]
    public void TheRestartAtTheFingerCheckpointKeepsTheLayoutAndStartsAtTheCop()
    {
        TakeHeart();
        // Exit, last room and cop position are captured before the death to compare after the
        // restart.
        var layout = (G.level.exitPos, G.level.lastRoomRect, G.level.copPos);
        // Killing the cop sets the finger checkpoint.
        G.KillEnemy(G.level.cop, false, false, G.level.cop.transform.position);
        Assert.True(Run.fingerCheckpoint);
        while (G.state == Game.St.Play) Key("minus");
        Until(() => G.state == Game.St.Play, 4, "the restart");
        // An equal tuple shows the stage was not rebuilt with a new layout, while the cop stays
        // dead and the player starts where it stood.
        Assert.Equal(layout, (G.level.exitPos, G.level.lastRoomRect, G.level.copPos));
        Assert.Null(G.level.cop);
        Assert.True((G.PlayerPos - layout.copPos).magnitude < 0.5f);
    }

    [Fact]
    public void TheTutorialCountsKillsAltAndShiftThenGoes()
    {
        TakeHeart();
        Wait(0.1f);
        Assert.Contains("Убивай врагов, чтобы увеличить его: 0/3", Hud.tutorial.text);
        // Left and right Alt both count toward the same 2/3; one Shift gives 1/3.
        Key("leftAlt"); Key("rightAlt");
        Key("leftShift");
        Assert.Contains("Нажми Alt: 2/3", Hud.tutorial.text);
        Assert.Contains("Нажми Shift: 1/3", Hud.tutorial.text);
        // The third Alt and two more Shifts, left and right, complete both counters before three
        // kills complete the last.
        Key("leftAlt"); Key("leftShift"); Key("rightShift");
        foreach (var e in G.level.enemies.Where(x => x != G.level.cop).Take(3).ToList()) G.KillEnemy(e, false, false, e.transform.position);
        Engine.Frame();
        // One frame after the third kill, the tutorial text is empty.
        Assert.Equal("", Hud.tutorial.text);
    }

    [Fact]
    public void ThePayphoneLevelsLastRoomClearsItsEnemiesAndStopsTheDrain()
    {
        StartLevel1();
        // F2 switches to the payphone level, which StoryTests reaches the same way, before stage
        // index 2 is built directly.
        Key("f2");
        Invoke("BuildStage", 2);
        var e = G.level.enemies.First(x => !x.dead);
        G.KillEnemy(e, false, false, e.transform.position);
        // One kill is enough to turn the drain on.
        Assert.True(Field<bool>(G, "decayOn"));
        var r = G.level.lastRoomRect;
        // The rect's x and width run along world x and its y and height along world z, so this is
        // the last room's centre.
        G.player.Teleport(new Vector3(r.x + r.width / 2f, 0.05f, r.y + r.height / 2f), 0);
        Wait(0.2f);
        Assert.DoesNotContain(G.level.enemies, x => !x.dead);
        float f = G.fire;
        Wait(1);
        // The fire is exactly unchanged a second later: the drain has stopped.
        Assert.Equal(f, G.fire);
    }
}
