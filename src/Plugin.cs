/*
 * Registers the Detective/Open mode and fingerprint settings and starts live config reloading. It
 * then hooks the database either through a polling component, when Government Database Rework is
 * loaded, or through Harmony patches on the vanilla app, never both.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDCitizenSearch
{
    /// <summary>
    /// As a soft dependency the plugin still loads without that mod, and when it is present BepInEx
    /// loads it first, so the check in Load can see it.
    /// </summary>
    [BepInPlugin("alnotra.sod.citizensearch", "Citizen Database Search", VER)]
    [BepInDependency("CalebScott.GovernmentDatabaseRework", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BasePlugin
    {
        public const string VER = "1.1.6";
        internal static ManualLogSource L;
        internal static ConfigEntry<SearchMode> Mode;
        internal static ConfigEntry<bool> LinkPrints;

        public override void Load()
        {
            // ConfigWatch takes the plugin's own log, so it does not need L set yet.
            ConfigWatch.Start(this);
            L = Log;
            Mode = Config.Bind("Search", "Mode", SearchMode.Open,
                "Detective: you can only pick traits you have evidence for in the open case (FROM CASE fills them in). Open: every trait can be picked freely.");
            LinkPrints = Config.Bind("Database", "LinkFingerprints", true,
                "Opening a citizen's record in the database ties their fingerprints to their file, as identifying a print does: their prints get a letter if they have none, and print cards you already have join their profile.");

            var harmony = new Harmony("alnotra.sod.citizensearch");
            // The patches below are applied only in the vanilla branch, so SearchPatch never runs
            // alongside Poller.
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey("CalebScott.GovernmentDatabaseRework"))
            {
                // That mod brings its own database list: watch it from a
                // component instead of patching the vanilla search.
                L.LogInfo("[SEARCH] Government Database Rework installed, filtering its list");
                AddComponent<Poller>();
            }
            else
            {
                harmony.PatchAll(typeof(SearchPatch));
                harmony.PatchAll(typeof(ClickPatch));
                harmony.PatchAll(typeof(AttachPatch));
            }
            L.LogInfo($"Citizen Database Search {VER} loaded");
        }
    }
}
