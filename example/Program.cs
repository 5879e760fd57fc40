// The example host: it plays the mod loader and the game for the plug-in, on the stand-ins of stubs/.
// It starts the game (a city read from a CSV file, the player at a computer with the database app open
// and an empty case), loads the plug-in with its config under ./BepInEx/config/ (after Government
// Database Rework with --rework), then runs the commands read from standard input, one a line (README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;

var at = Array.IndexOf(args, "--city");
Game.Start(at >= 0 ? args[at + 1] : Path.Combine(AppContext.BaseDirectory, "city.csv"));
var app = Game.OpenDatabase();
var plugins = new List<Type> { typeof(SoDCitizenSearch.Plugin) };
if (args.Contains("--rework"))
    plugins.Add(Assembly.Load("GovernmentDatabaseRework").GetType("GovernmentDatabaseRework.ReworkPlugin"));
IL2CPPChainloader.Instance.Load("BepInEx", plugins);
app.UpdateSearch();
FrameLoop.Run(Host.Frames);
string line;
while ((line = Console.ReadLine()) != null)
    Host.Run(app, line);

public static class Host
{
    // Game time run after each command, so the plug-in's throttled parts (every 0.25 and 0.5 seconds) run.
    public const float Frames = 0.6f;

    public static void Run(DatabaseApp app, string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0].ToLowerInvariant())
        {
            case "search":
                app.searchString = arg;
                app.UpdateSearch();
                break;
            case "click":
                var button = Buttons(app).FirstOrDefault(b => Text(b).StartsWith(arg, StringComparison.OrdinalIgnoreCase));
                if (button == null) Console.WriteLine($"no button {arg}");
                else button.OnLeftClick();
                break;
            case "page":
                app.list.NextPage();
                break;
            case "select":
                app.selectedHuman = app.list.shown[int.Parse(arg) - 1].human;
                break;
            case "case":
                var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var who = CityData.Instance.citizenDirectory[int.Parse(parts[0]) - 1];
                CasePanelController.Instance.activeCase.caseElements.Add(new Case.CaseElement
                {
                    id = who.evidenceEntry.evidenceID,
                    n = "Suspect " + parts[0],
                    dk = parts.Skip(1).Select(Enum.Parse<Evidence.DataKey>).ToList(),
                });
                break;
            case "wait":
                FrameLoop.Run(float.Parse(arg), realTime: true);
                break;
            case "screen":
                Console.WriteLine("screen: " + string.Join(" | ", Buttons(app).Select(Text)));
                break;
            default:
                Console.WriteLine($"unknown command: {line}");
                break;
        }
        FrameLoop.Run(Frames);
        Console.WriteLine(Page(app));
    }

    public static string Page(DatabaseApp app) =>
        $"page {app.list.page + 1}/{app.list.Pages}: " + string.Join("; ", app.list.shown.Select(o => o.text));

    // The app's active buttons, in order.
    private static IEnumerable<ComputerOSUIComponent> Buttons(DatabaseApp app) => app.GetComponentsInChildren<ComputerOSUIComponent>(false);

    private static string Text(ComputerOSUIComponent b) => b.GetComponentInChildren<TextMeshProUGUI>(true)?.text.Replace('\n', ' ') ?? "";
}
