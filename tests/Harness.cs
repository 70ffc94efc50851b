using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the game as the example does, with settings kept in a folder of the test's own.</summary>
public abstract class Harness : IDisposable
{
    protected static readonly string Data = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

    protected Harness(bool keepSettings = false)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        if (!keepSettings && Directory.Exists(Data)) Directory.Delete(Data, true);
        Boot();
    }

    protected static void Boot()
    {
        Engine.Reset();
        Engine.Boot(typeof(Game).Assembly);
        Engine.Frame();
    }

    public void Dispose() { Engine.Reset(); }

    protected static Game G => Game.I;
    protected static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    /// <summary>Down for one frame, then up for one.</summary>
    protected static void Key(string name)
    {
        var c = Keyboard.current[name] ?? Mouse.current[name];
        c.SetHeld(true); Engine.Frame(); c.SetHeld(false); Engine.Frame();
    }
    protected static void Hold(string name, bool on) => (Keyboard.current[name] ?? Mouse.current[name]).SetHeld(on);
    protected static void Wait(float s) => Engine.Run(s);

    /// <summary>Runs frames until the condition holds, failing after the given seconds.</summary>
    protected static void Until(Func<bool> cond, float seconds = 30, string what = "condition")
    {
        for (float t = 0; !cond(); t += Engine.FrameStep)
        {
            Assert.True(t < seconds, "timed out waiting for " + what);
            Engine.Frame();
        }
    }

    protected static List<Text> Texts() => Engine.Hierarchy().Where(g => g.activeInHierarchy)
        .Select(g => g.GetComponent<Text>()).Where(t => t != null && !string.IsNullOrEmpty(t.text)).ToList();
    protected static Text TextOf(string s) => Texts().FirstOrDefault(t => t.text == s);
}

/// <summary>Ways through the game that several tests share.</summary>
public abstract class Play : Harness
{
    protected Play(bool keepSettings = false) : base(keepSettings) { }

    protected static HudUI Hud => Field<HudUI>(G, "hud");
    protected static GameUI Ui => Field<GameUI>(G, "ui");

    /// <summary>Clicks through lines, picking the plate in place `slot` at each choice, until the call ends.</summary>
    protected static void PlayCall(int slot = 0)
    {
        for (int n = 0; G.state == Game.St.Call && n < 400; n++)
            Key(Hud.platesRoot.activeSelf ? "digit" + (slot + 1) : "space");
    }

    /// <summary>Clicks through lines until a choice shows.</summary>
    protected static void ToChoice()
    {
        for (int n = 0; !Hud.platesRoot.activeSelf; n++) { Assert.True(n < 100, "no choice came"); Key("space"); }
    }

    /// <summary>«Играть», then call 1 by keys, into level 1.</summary>
    protected static void StartLevel1()
    {
        Key("enter");
        PlayCall();
        Assert.Equal(Game.St.Play, G.state);
    }

    protected static void Set(string field, object v) => typeof(Game).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(G, v);
    protected static object Invoke(string method, params object[] args)
        => typeof(Game).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(G, args);

    /// <summary>The camera follows the look on the next frame, when the game reads it.</summary>
    protected static void Look(float dx, float dy) { Mouse.current.Move(new Vector2(dx, dy)); Engine.Frame(); Engine.Frame(); }

    /// <summary>Stills every enemy but the scripted cop, ends their shots in flight and holds off respawns, so that nothing hurts.</summary>
    protected static void Hush()
    {
        Set("respawnT", 1000f);
        foreach (var e in G.level.enemies.Where(x => x != G.level.cop)) e.gameObject.SetActive(false);
        foreach (var p in UnityEngine.Object.FindObjectsByType<EProj>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(p.gameObject);
    }

    /// <summary>A click at a point of the 480×270 frame, in the screen's pixels.</summary>
    protected static void ClickFrame(float x, float y, string button = "leftButton")
    {
        Mouse.current.Warp(new Vector2(x * Screen.width / 480f, y * Screen.height / 270f));
        Engine.Frame();
        Key(button);
    }
}
