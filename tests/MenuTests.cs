/*
 * Drives the main menu and the settings screen from a fresh boot with keys, mouse clicks and the
 * wheel, checking the selected row's colour, wrapping, activation, quitting, hit rows in full
 * screen and in a window, clamped steps, held-key repeats and settings that outlast a reboot.
 * Mouse points are given in the 480×270 frame with y growing upward from the bottom, and are
 * scaled to screen pixels.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class MenuTests : Play
{
    /// <summary>
    /// TextOf gives null for a missing label, so ColorOf throws rather than comparing a colour.
    /// </summary>
    static Color ColorOf(string s) => TextOf(s).color;
    /// <summary>
    /// Settings rows show a label followed by their value, so rows are found by prefix.
    /// </summary>
    static bool Shown(string prefix) => Texts().Exists(t => t.text.StartsWith(prefix));

    [Fact]
    public void BootShowsTheMainMenu()
    {
        Assert.Equal(Game.St.Menu, G.state);
        Assert.Equal(GameUI.ColSel, ColorOf("Играть"));
        Assert.Equal(GameUI.ColNormal, ColorOf("Настройки"));
        Assert.Equal(GameUI.ColNormal, ColorOf("Выйти из игры"));
    }

    [Fact]
    public void KeysMoveTheSelectionWrapAndActivate()
    {
        // Up from the first row wraps to the last; S then wraps back to the first.
        Key("upArrow");
        Assert.Equal(GameUI.ColSel, ColorOf("Выйти из игры"));
        Key("s");
        Assert.Equal(GameUI.ColSel, ColorOf("Играть"));
        // Two presses of W from «Играть» go round through the last row to «Настройки».
        Key("w"); Key("w");
        Key("space");
        Assert.Equal(Game.St.Settings, G.state);
        Key("escape");
        Assert.Equal(Game.St.Menu, G.state);
        // E activates like Enter and Space, starting call 1.
        Key("e");
        Assert.Equal(Game.St.Call, G.state);
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        Key("upArrow"); Key("enter");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void MouseHoverAndClickHitRowsInFullScreenAndInAWindow()
    {
        // At 1920 px wide, each frame pixel is 4 screen pixels.
        Assert.Equal(1920, Screen.width);
        // «Настройки» is the second row: 22 px under «Играть» at 10 px below the frame's centre.
        Mouse.current.Warp(new Vector2(240 * 4, (135 - 32) * 4));
        Engine.Frame();
        Assert.Equal(GameUI.ColSel, ColorOf("Настройки"));
        Key("leftButton");
        Assert.Equal(Game.St.Settings, G.state);
        // The sixth settings row, full screen, switches to a 1280×720 window.
        ClickFrame(240, 135 + 46 - 5 * 22);
        Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
        Assert.True(Shown("Полный экран: выкл"));
        Engine.Frame();
        // The eighth row, at 135 + 46 − 154 = 27, leads back to the main menu.
        ClickFrame(240, 135 + 46 - 7 * 22);
        Assert.Equal(Game.St.Menu, G.state);
    }

    [Fact]
    public void SettingsTakeEffectAndLastIntoTheNextRun()
    {
        Key("downArrow"); Key("enter");
        Key("rightArrow");                                       // 60 → 70 frames a second
        Assert.Equal(70, Application.targetFrameRate);
        Key("downArrow"); Key("leftArrow");                      // music 80 → 70 %
        // The wheel steps the selected row too, up for more.
        Key("downArrow"); Mouse.current.Scroll(new Vector2(0, 1)); Engine.Frame();   // sound 80 → 90 %
        // Enter flips an on/off row; grain starts on.
        Key("downArrow"); Key("enter");                          // grain off
        Assert.False(PixelView.I.grain);
        // D steps a row as the right arrow does.
        Key("downArrow"); Key("d");                              // the non-pixel font
        Assert.Equal("LegacyRuntime", TextOf("Назад").font.name);
        ClickFrame(240, 135 + 46 - 6 * 22, "rightButton");      // sensitivity 8 → 7
        Mouse.current.Scroll(new Vector2(0, -1)); Engine.Frame(); // → 6
        // Sensitivity 6 becomes 0.06, one hundredth per step.
        Assert.Equal(0.06f, G.player.sens, 4);
        Assert.True(Shown("Чувствительность мыши: 6"));

        // Boot alone keeps the settings folder, which only the constructor clears, so the saved
        // values are read back.
        Boot();
        Key("downArrow"); Key("enter");
        foreach (var s in new[] { "Кадры в секунду: 70", "Громкость музыки: 70%", "Громкость звуков: 90%", "Зерно: выкл", "Не пиксельный шрифт: вкл", "Чувствительность мыши: 6" })
            Assert.True(Shown(s), s);
        Assert.Equal(70, Application.targetFrameRate);
        Assert.Equal(0.9f, Sfx.volume, 4);
    }

    [Fact]
    public void FrameRateStepsByTensWithinItsClamps()
    {
        Key("downArrow"); Key("enter");
        // Nine steps of ten from 60 would reach 150, but the rate stops at 144.
        for (int i = 0; i < 9; i++) Key("rightArrow");
        Assert.True(Shown("Кадры в секунду: 144"));
        Key("leftArrow");
        // A step down from 144 lands on 130, a multiple of ten.
        Assert.True(Shown("Кадры в секунду: 130"));
        for (int i = 0; i < 12; i++) Key("leftArrow");
        // Twelve more steps would pass 30, where the rate stops.
        Assert.True(Shown("Кадры в секунду: 30"));
        Assert.Equal(30, Application.targetFrameRate);
    }

    [Fact]
    public void AHeldArrowRepeatsButNeverFlipsAnOnOffRow()
    {
        Key("downArrow"); Key("enter");
        Hold("rightArrow", true); Wait(0.3f);
        // After 0.3 s held there is only the first step, 60 to 70; by 0.5 s repeats have added two
        // more, reaching 90.
        Assert.True(Shown("Кадры в секунду: 70"));
        Wait(0.2f);
        Hold("rightArrow", false); Engine.Frame();
        Assert.True(Shown("Кадры в секунду: 90"));
        Key("downArrow"); Key("downArrow"); Key("downArrow");
        Hold("rightArrow", true); Wait(1);
        Hold("rightArrow", false); Engine.Frame();
        // The first press turns grain off from its default of on, and a second held down does not
        // turn it back.
        Assert.True(Shown("Зерно: выкл"));
    }
}
