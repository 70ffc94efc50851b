/*
 * Plays the story from the last stage of each level: the pharmacy jar into call 2, the payphone
 * into call 3 and level 3, and the office door into the endings, the credits and back to the menu.
 * LastStage reaches each last stage through the game's own exits and upgrade cards, and FaceExit
 * places the player from the exit's position and normal. Outcomes are chosen by writing Run's
 * answer counts and failed flag directly before the step that reads them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StoryTests : Play
{
    static CallScene Room => Field<CallScene>(G, "room");

    /// <summary>The last stage of a level, reached by the game's own stage exits and first cards.</summary>
    static void LastStage(string fKey)
    {
        StartLevel1();
        Key(fKey);
        // Plain door exits lead on to the next stage; the loop ends at the level's special exit.
        while (G.level.exitKind == Level.ExitKind.Door)
        {
            int stage = G.stage;
            Set("hasHeart", true);
            G.player.Teleport(G.level.exitPos, 0);
            // Stepping onto the exit brings up the upgrade cards within a second, and the first
            // card is taken.
            Until(() => G.state == Game.St.Upgrade, 1, "the cards");
            Key("digit1");
            Until(() => G.state == Game.St.Play && G.stage == stage + 1, 2, "the next stage");
        }
        Hush();
    }

    /// <summary>Stands in front of the exit, the given metres in, facing it.</summary>
    static void FaceExit(float metres, float side = 0)
    {
        var n = G.level.exitNormal;
        // The exit's normal n points away from the player, who stands metres − 0.5 back along it;
        // Cross(up, n) points to the player's right, so for n = (0, 0, 1) a positive side moves
        // toward +x.
        var p = G.level.exitPos - n * (metres - 0.5f) + Vector3.Cross(Vector3.up, n) * side;
        // Atan2(n.x, n.z) turns the player to face along n.
        G.player.Teleport(new Vector3(p.x, 0.05f, p.z), Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg);
        Engine.Frame();
    }

    static void TakeJar(bool failed = false)
    {
        LastStage("f1");
        // The failed flag is set before the jar is taken, so the scene after it sees it.
        Run.callFailed = failed;
        Assert.Equal(Level.ExitKind.Pharmacy, G.level.exitKind);
        FaceExit(2);
        Wait(0.7f);
        // After 0.7 s, 200 px down looks 16° down, at the jar.
        Look(0, -200);
        Key("e");
        Assert.Equal(Game.St.Scripted, G.state);
        Wait(2);
    }

    [Fact]
    public void TheJarTakenAtThePharmacyLeadsToCallTwo()
    {
        TakeJar();
        Assert.Equal(Game.St.Call, G.state);
        Wait(1);
        Assert.Contains(Texts(), t => t.text.StartsWith("НОМЕР СКРЫТ"));
        bool glitch = false;
        for (int n = 0; G.state == Game.St.Call && n < 400; n++)
        {
            // The second plate is picked at each choice.
            Key(Hud.platesRoot.activeSelf ? "digit2" : "space");
            glitch |= PixelView.I.glitchExtra > 0;
        }
        Assert.True(glitch);                                    // call 2 glitches before it is cut off
        // lvl 1 is the second level.
        Assert.Equal((Game.St.Play, 1), (G.state, G.lvl));
        Assert.True(Run.Has(Move.Fireball));
    }

    [Fact]
    public void AFailedCallSkipsCallTwoAndThePayphonesLines()
    {
        TakeJar(true);
        Assert.Equal((Game.St.Play, 1), (G.state, G.lvl));
        LastStage("f2");
        Run.callFailed = true;
        // The failed flag is set again before the payphone, so its lines are skipped and level 3
        // comes half a second later.
        FaceExit(1.5f);
        Key("e");
        Wait(0.5f);
        Assert.Equal((Game.St.Play, 2), (G.state, G.lvl));
        Assert.True(Run.Has(Move.Horns));
    }

    [Fact]
    public void ThePayphoneAdsOpenTheirCloseupsAndThePayphoneLeadsIntoCallThreeThenLevelThree()
    {
        LastStage("f2");
        Assert.Equal(Level.ExitKind.Payphone, G.level.exitKind);
        // Side −0.9 stands left of the payphone, at one advertisement; +0.9 stands right, at the
        // other.
        FaceExit(1.5f, -0.9f);
        Key("e");
        Assert.Equal(Game.St.Inspect, G.state);
        Assert.Contains(Texts(), t => t.text.StartsWith("Проблемы в жизни?"));
        Key("e");
        FaceExit(1.5f, 0.9f);
        Key("e");
        Assert.Contains(Texts(), t => t.text.StartsWith("Требуются операторы"));
        Key("e");

        FaceExit(1.5f);
        Key("e");
        Assert.Equal(Game.St.Scripted, G.state);
        Assert.True(Run.Has(Move.Horns));
        // Taking the handset swaps the payphone's texture to the handset-off one.
        Assert.Equal("payphone_handset_off", G.level.payphoneObj.GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture.name);
        Wait(1);
        Key("space"); Key("space"); Key("space");
        Assert.Equal(CallData.Get(2)[1].text.Replace("*тяжело дышит*", "<i>тяжело дышит</i>"), Hud.dialog.text);
        Key("space");
        Until(() => G.state == Game.St.Call, 3, "the office");
        Assert.Null(G.level);
        Wait(1);
        Assert.Contains(Texts(), t => t.text.StartsWith("ТАКСОФОН"));
        // The plate texts hold the answer to the breathless caller.
        Assert.Equal("Я вас слушаю. Вы запыхались. Что с вами сейчас?", Field<System.Collections.Generic.List<UnityEngine.UI.Text>>(Hud, "plateTexts").Select(t => t.text).FirstOrDefault(t => t.StartsWith("Я вас")));
        PlayCall();
        Assert.Equal((Game.St.Play, 2), (G.state, G.lvl));
    }

    /// <summary>The office door on level 3's last stage, through to the credits.</summary>
    static void Ending(int good, int neg, bool failed)
    {
        LastStage("f3");
        Assert.Equal(Level.ExitKind.OfficeDoor, G.level.exitKind);
        (Run.good, Run.neg, Run.callFailed) = (good, neg, failed);
        G.player.Teleport(G.level.exitPos, 0);
        Engine.Frame();
        Assert.Equal(Game.St.Ending, G.state);
    }

    /// <summary>
    /// Names of the sprites the room shows in the ending, in list order.
    /// </summary>
    static string[] Sprites() => Field<System.Collections.Generic.List<GameObject>>(Room, "endingObjs").Select(g => g.name).ToArray();

    [Fact]
    public void TheOfficeDoorEndsTheRunInTheEndingItsAnswersChooseThenCreditsAndTheMenu()
    {
        Assert.False(Run.AllMovesPref);
        Ending(2, 2, false);
        Wait(1.3f);
        // 1.3 s into the ending, the room has turned to yaw 180.
        Assert.Equal(180f, Room.yaw);
        Wait(1.6f);
        // With good equal to negative answers, only the rose in the hand shows.
        Assert.Equal(new[] { "ending_rose_hand_64x64" }, Sprites());
        Until(() => Hud.credits.gameObject.activeInHierarchy, 6, "the credits");
        Assert.Contains("Шрифт", Hud.credits.text);
        Assert.True(Hud.black.gameObject.activeInHierarchy);
        Until(() => G.state == Game.St.Menu, 7, "the menu");
        Assert.NotNull(TextOf("Играть"));
        // Finishing the run sets AllMovesPref, and the next run starts with 15 moves unlocked.
        Assert.True(Run.AllMovesPref);
        Key("enter");
        Assert.Equal(15, Run.unlocked);
    }

    [Fact]
    public void TheEndingIsBadWithMoreNegativeAnswersAndScreamsAfterAFailedCall()
    {
        Ending(1, 2, false);
        Until(() => Sprites().Length == 5, 10, "the wax hands and the heart");
        // More negative than good answers give four wax hands and the heart.
        Assert.Equal(4, Sprites().Count(n => n.StartsWith("ending_wax_")));
        bool noise = false;
        for (int i = 0; i < 240 && !Hud.credits.gameObject.activeInHierarchy; i++) { Engine.Frame(); noise |= PixelView.I.noise > 0; }
        // Up to 240 frames, or until the credits show, pass without noise.
        Assert.False(noise);
        Until(() => G.state == Game.St.Menu, 10, "the menu");

        Ending(3, 0, true);
        Until(() => Sprites().Length == 5, 10, "the wax hands and the heart");
        for (int i = 0; i < 240 && !noise; i++) { Engine.Frame(); noise |= PixelView.I.noise > 0; }
        // After a failed call, noise shows within 240 frames, even with only good answers.
        Assert.True(noise);
    }
}
