/*
 * Finds another mod's listing, registry, state and entry types by reflection, caches their fields,
 * and then trims that mod's match list to the citizens that pass Traits.Match. Find must run
 * before the other members can do anything, since Owns, Refresh and Filter all depend on the types
 * and fields it caches. Filter removes failing entries from the list in place, returns to the
 * first page, and has the listing redraw the page and rewrite its search line.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoDCitizenSearch;

// Optional integration with "Government Database Rework".  Its app is located by
// reflection; when it isn't installed, filtering does nothing.
internal static class Rework
{
    static Type listing, registry;
    static FieldInfo matches, citizen, lastSearch, pageIndex, resultCount;
    /// <summary>
    /// Set on the first call so the assembly scan runs only once, even when it fails; later calls
    /// just return Present.
    /// </summary>
    static bool looked;

    internal static bool Present => listing != null;

    internal static bool Find()
    {
        if (looked)
            return Present;
        looked = true;

        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "GovernmentDatabaseRework");
        listing = asm?.GetType("GovernmentDatabaseRework.DatabaseListing");
        registry = asm?.GetType("GovernmentDatabaseRework.AppRegistry");
        var state = asm?.GetType("GovernmentDatabaseRework.AppState");
        var entry = asm?.GetType("GovernmentDatabaseRework.DirectoryEntry");
        if (listing == null || registry == null || state == null || entry == null)
        {
            // Both are cleared so Present, Owns and StateOf all report the other mod as absent
            // when any one of the four types is missing.
            registry = listing = null;
            Plugin.L.LogWarning("[SEARCH] Government Database Rework types not found, no filtering");
            return false;
        }

        matches = AccessTools.Field(state, "Matches");
        lastSearch = AccessTools.Field(state, "LastSearch");
        pageIndex = AccessTools.Field(state, "PageIndex");
        resultCount = AccessTools.Field(state, "LastResultCount");
        citizen = AccessTools.Field(entry, "Citizen");
        Plugin.L.LogInfo("[SEARCH] Government Database Rework types found");
        return true;
    }

    /// <summary>
    /// True only when the registry's ForList returns a state object for this list.
    /// </summary>
    internal static bool Owns(ComputerOSMultiSelect list) =>
        registry != null && AccessTools.Method(registry, "ForList")?.Invoke(null, new object[] { list }) != null;

    static object StateOf(DatabaseApp app) => registry == null || app.list == null
        ? null : AccessTools.Method(registry, "ForList")?.Invoke(null, new object[] { app.list });

    // The query is re-run from scratch and the fresh match list is filtered.
    // Returns false until its state has been built.
    internal static bool Refresh(DatabaseApp app)
    {
        var state = StateOf(app);
        if (state == null || matches.GetValue(state) == null)
            return false;
        lastSearch.SetValue(state, null);
        app.UpdateSearch();
        Filter(app);
        return true;
    }

    internal static void Filter(DatabaseApp app)
    {
        if (!Present || !Traits.Any)
            return;
        try
        {
            var state = StateOf(app);
            if (state == null || !(matches.GetValue(state) is IList list))
                return;
            int before = list.Count;
            // The loop walks backwards so RemoveAt never shifts entries it has not visited yet.
            // Entries whose Citizen is not a Human are removed as well.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var human = citizen.GetValue(list[i]) as Human;
                if (human == null || !Traits.Match(human))
                    list.RemoveAt(i);
            }
            // An unchanged count means nothing was removed, so the redraw is skipped.
            if (list.Count == before)
                return;
            resultCount.SetValue(state, list.Count);
            // Goes back to page zero because the shortened list may have fewer pages than the
            // current index.
            pageIndex.SetValue(state, 0);
            AccessTools.Method(listing, "ShowPage").Invoke(null, new[] { state });
            // A null LastSearch is passed to UpdateSearchLine as an empty string.
            AccessTools.Method(listing, "UpdateSearchLine").Invoke(null, new object[] { app, lastSearch.GetValue(state) as string ?? "", list.Count });
            Plugin.L.LogInfo($"[SEARCH] rework \"{lastSearch.GetValue(state)}\" + {Traits.Describe()}: {list.Count} of {before}");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[SEARCH] rework filter failed: {e}");
        }
    }
}
