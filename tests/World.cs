using System;
using System.IO;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using SoDCitizenSearch;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in's state and its patches are process-wide: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game and the plug-in, started once as the example host starts them.
internal static class World
{
    private static readonly StringWriter Log = new StringWriter();
    internal static readonly string LoadLog, LoadConfig;
    internal static readonly DatabaseApp App;

    static World()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Console.SetOut(Log);
        Game.Start(Path.Combine(AppContext.BaseDirectory, "city.csv"));
        App = Game.OpenDatabase();
        IL2CPPChainloader.Instance.Load("BepInEx", new[] { typeof(Plugin) });
        LoadConfig = File.ReadAllText("BepInEx/config/alnotra.sod.citizensearch.cfg");
        App.UpdateSearch();
        FrameLoop.Run(Host.Frames);
        LoadLog = Log.ToString();
    }

    // Back to a fresh game: no traits, no search, Open mode, prints linked, an empty case, the panel closed.
    internal static void Reset()
    {
        Plugin.Mode.Value = SearchMode.Open;
        Plugin.LinkPrints.Value = true;
        Traits.Chosen.Clear();
        CasePanelController.Instance.activeCase.caseElements.Clear();
        if (Texts(App).Contains("Done")) Host.Run(App, "click done");
        Host.Run(App, "search");
    }

    // Runs the host's commands and returns what they print.
    internal static string Run(params string[] lines)
    {
        var start = Log.ToString().Length;
        foreach (var line in lines) Host.Run(App, line);
        return Log.ToString().Substring(start);
    }

    internal static string Cell(string label) => Find<RectTransform>(App, "CitizenSearch" + label).GetComponentInChildren<TextMeshProUGUI>(true).text;

    internal static Citizen Named(string first) => City.First(c => c.firstName == first);

    internal static string[] Texts(Component root) =>
        root.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text.Replace('\n', ' ')).ToArray();

    internal static string[] Shown => App.list.shown.Select(o => o.text).ToArray();

    internal static Citizen[] City => CityData.Instance.citizenDirectory.ToArray();

    // The list as "Surname, First", sorted by surname then first name.
    internal static string[] Listed(Func<Citizen, bool> which) =>
        City.Where(which).OrderBy(c => c.surName).ThenBy(c => c.firstName).Select(c => c.surName + ", " + c.firstName).ToArray();

    internal static T Find<T>(Component root, string name) where T : Component =>
        root.GetComponentsInChildren<T>(true).First(c => c.name == name);
}
