// Stand-in for the optional mod Government Database Rework, a plug-in of its own that takes the game's
// database search over: a prefix on DatabaseApp.UpdateSearch keeps each list's matches in an AppState
// and shows them itself. Only the members that the plug-in finds by reflection, and its own start.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GovernmentDatabaseRework
{
    /// <summary>
    /// The prefix returns false, so the game's UpdateSearch body is skipped; it keeps one AppState
    /// per list and rebuilds the matches, resets to page 0, shows them and logs only when the
    /// search differs from the last one, so repeating a search leaves list and page unchanged.
    /// </summary>
    [BepInPlugin("CalebScott.GovernmentDatabaseRework", "Government Database Rework", "1.0.0")]
    public sealed class ReworkPlugin : BasePlugin
    {
        internal static ManualLogSource L;

        public override void Load()
        {
            L = Log;
            new Harmony("CalebScott.GovernmentDatabaseRework").PatchAll(typeof(SearchPrefix));
        }
    }

    public sealed class DirectoryEntry
    {
        public Citizen Citizen;
    }

    public sealed class AppState
    {
        public ComputerOSMultiSelect List;
        public List<DirectoryEntry> Matches;
        public string LastSearch;
        public int PageIndex;
        public int LastResultCount;
    }

    public static class AppRegistry
    {
        internal static readonly Dictionary<ComputerOSMultiSelect, AppState> States = new Dictionary<ComputerOSMultiSelect, AppState>();

        public static AppState ForList(ComputerOSMultiSelect list) => list != null && States.TryGetValue(list, out var s) ? s : null;
    }

    public static class DatabaseListing
    {
        public static void ShowPage(AppState state)
        {
            var opts = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            foreach (var e in state.Matches) opts.Add(new ComputerOSMultiSelect.OSMultiOption(e.Citizen.surName + ", " + e.Citizen.firstName, e.Citizen));
            state.List.allOptions = opts;
            state.List.page = state.PageIndex;
            state.List.SpawnList();
        }

        public static void UpdateSearchLine(DatabaseApp app, string text, int count) =>
            ReworkPlugin.L.LogInfo($"search line: \"{text}\", {count} citizens");
    }

    [HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.UpdateSearch))]
    internal static class SearchPrefix
    {
        private static bool Prefix(DatabaseApp __instance)
        {
            if (!AppRegistry.States.TryGetValue(__instance.list, out var state))
                AppRegistry.States[__instance.list] = state = new AppState { List = __instance.list };
            var search = __instance.searchString ?? "";
            if (search != state.LastSearch)
            {
                state.Matches = Game.Named(search).Select(c => new DirectoryEntry { Citizen = c }).ToList();
                state.LastSearch = search;
                state.PageIndex = 0;
                state.LastResultCount = state.Matches.Count;
                DatabaseListing.ShowPage(state);
                DatabaseListing.UpdateSearchLine(__instance, search, state.LastResultCount);
            }
            return false;
        }
    }
}
