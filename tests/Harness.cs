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
