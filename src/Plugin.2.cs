using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;

namespace SoDCitizenSearch
{
    // Adds trait search to the Citizen Database: only citizens having every
    // chosen trait are listed. On its own it filters DatabaseApp.list through
    // patches; with Government Database Rework installed it runs on a timer
    // instead. Rework is optional: the mod still starts without it.
    [BepInDependency("SomeAuthor.GovernmentDatabaseRework", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("alnotra.sod.citizensearch", "Citizen Database Search", VER)]
    public sealed class Plugin : BasePlugin
    {
        public const string VER = "0.5.5";
        internal static BepInEx.Logging.ManualLogSource L;
        internal static BepInEx.Configuration.ConfigEntry<SearchMode> Mode;
        public override void Load()
        {
            L = Log;
            // The mode is read on every trait click, so a change in the config file applies
            // without reloading.
            Mode = Config.Bind("Search", "Mode", SearchMode.Open,
                "Detective: you can only pick traits you have evidence for in the open case (FROM CASE fills them in). Open: every trait can be picked freely.");
            var harmony = new Harmony("alnotra.sod.citizensearch");
            // Rework is detected by its plugin GUID at load time only, so it must be loaded before
            // this plugin for the check to see it; the soft dependency makes BepInEx order it
            // first when present.
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey("SomeAuthor.GovernmentDatabaseRework"))
            {
                L.LogInfo("[SEARCH] Government Database Rework installed, filtering its list");
                // The poller replaces all three patches below; only one of the two paths is ever
                // active.
                AddComponent<Poller>();
            }
            else
            {
                // with Rework present its code must not be touched: patching
                // DatabaseApp.UpdateSearch and NextPage interferes with Rework
                harmony.PatchAll(typeof(SearchPatch));
                harmony.PatchAll(typeof(ClickPatch));
                harmony.PatchAll(typeof(AttachPatch));
            }
            L.LogInfo($"Citizen Database Search {VER} loaded");
        }
    }
}
