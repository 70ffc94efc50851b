/*
 * Pauses a level and a call with Escape and checks what pausing holds: the time scale, the cursor,
 * half the music volume, the call's typed line and its fuse. It then checks that the input which
 * resumes is not taken by the call as a skip or a pick.
 */
using UnityEngine;
using Xunit;

public class PauseTests : Play
{
    static float MusicVolume => Field<AudioSource>(G, "music").volume;
    static float FuseWidth => Field<UnityEngine.UI.RawImage>(Hud, "fuseCord").rectTransform.sizeDelta.x;

    [Fact]
    public void PauseAndResumeALevelThenSettingsAndBackThenTheMainMenu()
    {
        StartLevel1();
        // 0.8 is the music's starting volume; the pause halves it.
        Assert.Equal(0.8f, MusicVolume, 4);
        Key("escape");
        Assert.Equal((Game.St.Pause, 0f, CursorLockMode.None, true), (G.state, Time.timeScale, Cursor.lockState, Cursor.visible));
        Assert.Equal(0.4f, MusicVolume, 4);
        Key("enter");                                            // «Продолжить»
        Assert.Equal((Game.St.Play, 1f, CursorLockMode.Locked), (G.state, Time.timeScale, Cursor.lockState));
        Assert.True(G.player.inputEnabled);

        Key("escape"); Key("downArrow"); Key("enter");          // «Настройки»
        Assert.Equal(Game.St.Settings, G.state);
        Key("escape");
        Assert.Equal(Game.St.Pause, G.state);
        Key("downArrow"); Key("downArrow"); Key("enter");       // «Главное меню»
        Assert.Equal(Game.St.Menu, G.state);
        // Going to the main menu tears down the level.
        Assert.Null(G.level);
        Assert.NotNull(TextOf("Играть"));
    }

    [Fact]
    public void ACallResumesOnTheSameLineAndFuseAndTheResumingInputSkipsAndPicksNothing()
    {
        // Enter on the menu starts call 1; two seconds of it type part of a line.
        Key("enter");
        Wait(2f);
        Key("escape");
        string typed = Hud.dialog.text;
        Wait(1);
        // A second of pause adds nothing to the line.
        Assert.Equal(typed, Hud.dialog.text);
        Key("enter");                                            // Enter also completes a line, but not this time
        Assert.Equal(Game.St.Call, G.state);
        Assert.StartsWith(typed, Hud.dialog.text);
        // The resuming Enter neither completes the line nor adds more than a couple of characters.
        Assert.True(Hud.dialog.text.Length < typed.Length + 3);

        ToChoice();
        Wait(1);
        float fuse = FuseWidth;
        Key("escape");
        Wait(2);
        // «Продолжить» lies over the first plate; the click that resumes must not pick it.
        ClickFrame(240, 135 + 25);
        Assert.Equal(Game.St.Call, G.state);
        Assert.True(Hud.platesRoot.activeSelf);
        Assert.Equal((0, 0), (Run.good, Run.neg));
        // Two paused seconds shorten the fuse by at most 4 px.
        Assert.InRange(FuseWidth, fuse - 4, fuse);
    }
}
