// The player program standing in for Unity's player: boots the game on the engine stand-in (stubs/Unity) and
// runs the play command's script, one command a line, from the file named by the first argument or from
// standard input (README.md, "Play"). Exit code 1 when a command failed or the game threw.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

var script = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
PlayerLoopHost.Boot(Assembly.Load("Rogue.Sim"), Assembly.Load("Rogue.View"));
int failed = 0, lineNo = 0;
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
string line;
while (!PlayerLoopHost.QuitRequested && (line = script.ReadLine()) != null)
{
    lineNo++;
    string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    string arg = w.Length > 1 ? w[1].Trim() : "";
    string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w[0])
        {
            case "wait": PlayerLoopHost.Frames(int.Parse(arg)); break;
            case "press": PlayerLoopHost.SetKey(arg, true); PlayerLoopHost.Frame(); PlayerLoopHost.SetKey(arg, false); break;
            case "hold": PlayerLoopHost.SetKey(arg, true); break;
            case "release": PlayerLoopHost.SetKey(arg, false); break;
            case "mouse": PlayerLoopHost.SetMousePosition(new Vector2(F(a[0]), F(a[1]))); break;
            case "click": case "rclick":
                int b = w[0] == "click" ? 0 : 1;
                PlayerLoopHost.SetMouseButton(b, true); PlayerLoopHost.Frame(); PlayerLoopHost.SetMouseButton(b, false); break;
            case "touch": PlayerLoopHost.TouchDown(int.Parse(a[0]), new Vector2(F(a[1]), F(a[2]))); break;
            case "lift": PlayerLoopHost.TouchUp(int.Parse(arg)); break;
            case "button":
                if (!PlayerLoopHost.ClickButton(arg)) { failed++; Console.Error.WriteLine($"line {lineNo}: no active button \"{arg}\""); }
                break;
            case "screen": Console.WriteLine(PlayerLoopHost.ScreenText()); break;
            case "quit": Application.Quit(); break;
            default: failed++; Console.Error.WriteLine($"line {lineNo}: unknown command \"{w[0]}\""); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        failed++;
        Console.Error.WriteLine($"line {lineNo}: {line.Trim()}: {e.Message}");
    }
}
Application.Quit();
return failed > 0 || PlayerLoopHost.Exceptions.Count > 0 ? 1 : 0;
