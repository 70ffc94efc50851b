/*
 * Drives the phone-call scenes with simulated keys, mouse moves and waits, then checks the dialog
 * text and its colour, the answer plates, the camera and the run's counters. A space press either
 * finishes the line being typed or moves on to the next line, so after a line is finished the
 * steps come in pairs of presses. Plates are found by the text they show, so each pick reaches the
 * intended option whatever place its plate was laid out in.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CallTests : Play
{
    static List<Text> PlateTexts => Field<List<Text>>(Hud, "plateTexts");
    static List<Image> Plates => Field<List<Image>>(Hud, "plates");
    static CallScene Room => Field<CallScene>(G, "room");

    /// <summary>The place of the plate that shows option k of the current choice.</summary>
    static int SlotOf(CallData.Node n, int k) => PlateTexts.FindIndex(t => t.text == n.opt[k]);
    /// <summary>
    /// ElementAt throws if the call has fewer than nth + 1 choice nodes.
    /// </summary>
    static CallData.Node Choice(int call, int nth) => CallData.Get(call).Where(n => n.type == CallData.T.Choice).ElementAt(nth);

    /// <summary>Starts call idx through the game's own routine, as the story does.</summary>
    static void StartCall(int idx) => G.StartCoroutine((IEnumerator)Invoke("CallRoutine", idx, false));

    [Fact]
    public void CallOnePlayedByKeysSetsTheRunAndLevelOneFollows()
    {
        Key("enter");
        Wait(1);
        Assert.Equal("", Hud.dialog.text);
        Assert.Contains(Texts(), t => t.text == "НОМЕР СКРЫТ\n00:00");
        Wait(1);                                                // 0.5 s of typing at 30 a second
        // The range leaves two characters of slack either way around the 15 that 0.5 s of typing
        // gives.
        Assert.InRange(Hud.dialog.text.Length, 13, 17);
        Assert.Equal(HudUI.AliceCol, Hud.dialog.color);
        // This press finishes the typing, so the full first line shows at once.
        Key("space");
        Assert.Equal(CallData.Get(0)[0].text, Hud.dialog.text);
        // The first press moves on to the other speaker's line and the second finishes typing it.
        Key("space"); Key("space");
        Assert.Equal(HudUI.HimCol, Hud.dialog.color);
        Assert.Equal(CallData.Get(0)[1].text, Hud.dialog.text);

        int[] picks = { 0, 2, 1, 0 };                           // good, negative, neutral, good
        for (int c = 0; c < picks.Length; c++)
        {
            ToChoice();
            var n = Choice(0, c);
            // Digit keys are one-based, so a plate in place 2 is picked with digit3.
            Key("digit" + (SlotOf(n, picks[c]) + 1));
            Assert.False(Hud.platesRoot.activeSelf);
            Key("space");
            Assert.Equal((HudUI.AliceCol, n.opt[picks[c]]), (Hud.dialog.color, Hud.dialog.text));
            Key("space"); Key("space");
            Assert.Equal((HudUI.HimCol, n.resp[picks[c]]), (Hud.dialog.color, Hud.dialog.text));
        }
        PlayCall();
        Assert.Equal((2, 1), (Run.good, Run.neg));
        Assert.Equal(2.1f, Run.cap, 4);
        Assert.Equal((Game.St.Play, 0), (G.state, G.lvl));
        Assert.Equal(2.1f, G.fire, 4);
        var start = G.PlayerPos;
        // Moving more than one unit in half a second shows that control has passed to the level.
        Hold("w", true); Wait(0.5f); Hold("w", false);
        Assert.True((G.PlayerPos - start).magnitude > 1);
    }

    [Fact]
    public void APlateIsHoveredAndPickedByTheMouseWhereItIsDrawn()
    {
        Key("enter");
        ToChoice();
        var n = Choice(0, 0);
        int slot = 2;
        var rt = Plates[slot].rectTransform;
        float y = 135 + rt.anchoredPosition.y - rt.sizeDelta.y / 2;
        Assert.True(rt.sizeDelta.y >= PlateTexts[slot].preferredHeight);
        Assert.Equal("02_answer_plate_240x24", Plates[slot].sprite.name);
        Assert.Equal(Image.Type.Sliced, Plates[slot].type);
        Mouse(240, y);
        Assert.Equal(Level.Hex("3D5A80"), Plates[slot].color);
        // Plate 0 is not under the mouse and keeps its idle colour.
        Assert.Equal(new Color32(20, 24, 33, 255), (Color32)Plates[0].color);
        ClickFrame(240, y);
        Assert.False(Hud.platesRoot.activeSelf);
        Key("space");
        Assert.Equal(PlateTexts[slot].text, Hud.dialog.text);
    }

    /// <summary>
    /// Coordinates are given at a quarter of the pixels the mouse is warped to, so Mouse(240, y)
    /// lands at x 960, and one frame runs so the hover is applied.
    /// </summary>
    static void Mouse(float x, float y)
    {
        UnityEngine.InputSystem.Mouse.current.Warp(new Vector2(x * 4, y * 4));
        Engine.Frame();
    }

    [Fact]
    public void TheFuseRunningOutTakesTheNeutralOption()
    {
        Key("enter");
        ToChoice();
        Wait(9.5f);
        Assert.True(Hud.platesRoot.activeSelf);
        // After 10.1 s in all the plates are gone, and the option taken is the middle one, which
        // adds to neither the good nor the negative count.
        Wait(0.6f);
        Assert.False(Hud.platesRoot.activeSelf);
        Key("space");
        Assert.Equal(Choice(0, 0).opt[1], Hud.dialog.text);
        Assert.Equal((0, 0), (Run.good, Run.neg));
    }

    [Fact]
    public void TheCameraSwivelsWithinItsBoundsAndHoldsDuringAChoice()
    {
        Key("enter");
        Wait(1.6f);
        UnityEngine.InputSystem.Mouse.current.Move(new Vector2(-2000, 2000)); Engine.Frame();
        Assert.Equal((-45f, -20f), (Room.yaw, Room.pitch));
        UnityEngine.InputSystem.Mouse.current.Move(new Vector2(600, -100)); Engine.Frame();
        // Yaw is first clamped at -45, and a 600-count move brings it to 3, so each count turns
        // 0.08 degrees.
        Assert.Equal(3f, Room.yaw, 3);
        ToChoice();
        float yaw = Room.yaw;
        UnityEngine.InputSystem.Mouse.current.Move(new Vector2(300, 0)); Engine.Frame();
        Assert.Equal(yaw, Room.yaw);
    }

    [Fact]
    public void TextBetweenAsterisksTurnsItalicOnceTheLineIsComplete()
    {
        Run.NewGame();
        StartCall(2);
        Wait(1.6f);
        Key("space"); Key("space");                             // John's line, from its start
        Wait(0.5f);
        // While the line is still typing, the asterisked words show plainly with no italic tag,
        // and the tag appears only once a space completes the line.
        Assert.Equal("тяжело дыши", Hud.dialog.text.Substring(0, 11));
        Key("space");
        Assert.StartsWith("<i>тяжело дышит</i> Алиса, это я.", Hud.dialog.text);
    }
}
