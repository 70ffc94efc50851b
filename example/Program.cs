// The host: boots the engine stand-in on the game's assembly, then runs frames as told by the
// commands on standard input, one a line, until the input ends or the game quits.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

static class Program
{
    static void Main()
    {
        Engine.Boot(typeof(Game).Assembly);
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "wait": Engine.Run(F(1)); break;
                case "down": case "up": Control(w[1])?.SetHeld(w[0] == "down"); break;
                case "key": { var c = Control(w[1]); c?.SetHeld(true); Engine.Frame(); c?.SetHeld(false); Engine.Frame(); break; }
                case "mouse": Mouse.current.Warp(new Vector2(F(1), F(2))); break;
                case "look": Mouse.current.Move(new Vector2(F(1), F(2))); Engine.Frame(); break;
                case "scroll": Mouse.current.Scroll(new Vector2(0, F(1))); Engine.Frame(); break;
                case "screen": Screen(); break;
                default: Console.Error.WriteLine("unknown command: " + line); break;
            }
        }
    }

    static ButtonControl Control(string name)
    {
        var c = (ButtonControl)Keyboard.current[name] ?? Mouse.current[name];
        if (c == null) Console.Error.WriteLine("unknown control: " + name);
        return c;
    }

    /// <summary>Each active uGUI Text with text, in hierarchy order, as #RRGGBB text.</summary>
    static void Screen()
    {
        foreach (var t in Engine.Hierarchy().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Text>()))
            if (t != null && t.enabled && !string.IsNullOrEmpty(t.text))
                Console.WriteLine("#" + ColorUtility.ToHtmlStringRGB(t.color) + " " + t.text.Replace("\n", " | "));
        Console.WriteLine();
    }
}
