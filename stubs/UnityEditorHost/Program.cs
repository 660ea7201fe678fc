// Plain stand-in for the Unity Editor as the plug-in's host program: it does the Editor's part over the Unity stand-in's EditorLoop.
// Opens a Unity project folder, keeps the editor loop running, and runs commands read from standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityStandIn;

_ = typeof(WelteVia.WelteViaWindow).Assembly; // the plug-in is loaded before the project opens
EditorLoop.OpenProject(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());

// Standard input is read on a background thread; the loop keeps running frames on this (the main) thread.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!lines.IsCompleted)
{
    if (!lines.TryTake(out string line, 10)) { EditorLoop.Frame(); continue; }
    if (!Run(line.Trim())) break;
}
EditorLoop.CloseAll();
return 0;

static bool Run(string line)
{
    if (line.Length == 0 || line.StartsWith("#")) return true;
    int space = line.IndexOf(' ');
    string command = space < 0 ? line : line.Substring(0, space);
    string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
    bool done;
    switch (command)
    {
        case "menu": done = EditorLoop.Menu(rest); break;
        case "call": done = EditorLoop.Call(rest); break;
        case "click":
            var m = Regex.Match(rest, @"^(.*\S)\s+(\d+)$");
            done = m.Success ? EditorLoop.Click(m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : EditorLoop.Click(rest);
            break;
        case "type":
            int eq = rest.IndexOf(" =");
            done = eq > 0 && EditorLoop.Type(rest.Substring(0, eq).Trim(), rest.Substring(eq + 2).TrimStart(' ').Replace("\\n", "\n"));
            break;
        case "choose": done = EditorLoop.Choose(rest); break;
        case "toggle": done = EditorLoop.Toggle(rest); break;
        case "key":
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            done = parts.Length > 0 && Enum.TryParse(parts[0], true, out KeyCode key) && EditorLoop.Key(key, parts.Skip(1).Contains("shift"));
            break;
        case "drop": done = EditorLoop.Drop(rest.Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray()); break;
        case "create": done = EditorLoop.CreateGameObject(rest); break;
        case "wait": EditorLoop.RunFor(double.Parse(rest, CultureInfo.InvariantCulture)); return true;
        case "show": Console.Out.Write(EditorLoop.Screen()); return true;
        case "reload": EditorLoop.Reload(); return true;
        case "quit": return false;
        default: Console.Out.WriteLine("Unknown command: " + line); return true;
    }
    if (!done) Console.Out.WriteLine((command == "menu" || command == "call" ? "Not found: " : "Not taken: ") + line);
    return true;
}
