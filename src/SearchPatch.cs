using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SoDCitizenSearch
{
    // Runs behind the database's own name search and its paging, and narrows
    // the list to the citizens who have every picked trait.
    [HarmonyPatch]
    internal static class SearchPatch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.UpdateSearch))]
        private static void AfterSearch(DatabaseApp __instance)
        {
            // Each step has its own try so a panel failure still lets the filter run.
            try { Panel.Attach(__instance); }
            catch (Exception ex) { Plugin.L.LogWarning($"[SEARCH] panel failed: {ex}"); }
            try { Vanilla(__instance); }
            catch (Exception ex) { Plugin.L.LogWarning($"[SEARCH] filter failed: {ex}"); }
        }

        // Paging a database list drops what the traits rule out as well.
        [HarmonyPostfix, HarmonyPatch(typeof(ComputerOSMultiSelect), "NextPage")]
        private static void AfterPage(ComputerOSMultiSelect __instance)
        {
            if (!Traits.Any || Rework.Owns(__instance)) return;
            try
            {
                // The list is respawned only when something was removed, to redraw the page.
                if (__instance.GetComponentInParent<DatabaseApp>() != null && Remove(__instance))
                    __instance.SpawnList();
            }
            catch (Exception ex) { Plugin.L.LogWarning($"[SEARCH] page filter failed: {ex}"); }
        }

        // With no name search over the whole city, rebuild the list from the
        // citizens who match, sorted by name; otherwise just drop what the
        // traits rule out, so the name search stays intact.
        internal static void Vanilla(DatabaseApp db)
        {
            ComputerOSMultiSelect l = db.list;
            if (l == null || !Traits.Any) return;

            // A search of fewer than 2 characters counts as no name search: "a" still rebuilds
            // from the whole city.
            if ((db.searchString?.Length ?? 0) < 2 && db.citizenPool == DatabaseApp.CitizenPool.allCitizens)
            {
                var matches = new List<Citizen>();
                foreach (Citizen c in CityData.Instance.citizenDirectory)
                    if (c != null && Traits.Match(c)) matches.Add(c);

                var opts = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
                // Sorted by surname, then first name, and shown as "Surname, First".
                foreach (Citizen c in matches.OrderBy(c => c.surName).ThenBy(c => c.firstName))
                    opts.Add(new ComputerOSMultiSelect.OSMultiOption(c.surName + ", " + c.firstName, c));

                l.allOptions = opts;
                // Back to the first page so the view does not point past the shortened list.
                l.page = 0;
                l.SpawnList();
                Plugin.L.LogInfo($"[SEARCH] traits {Traits.Describe()}: {opts.Count} citizens");
                return;
            }

            if (Remove(l))
            {
                l.page = 0;
                l.SpawnList();
            }
        }

        private static bool Remove(ComputerOSMultiSelect list)
        {
            var opts = list.allOptions;
            if (opts == null) return false;
            int was = opts.Count;
            // The loop walks backwards so removals don't shift the indices still to visit.
            for (int i = opts.Count - 1; i >= 0; i--)
                if (opts[i]?.human == null || !Traits.Match(opts[i].human)) opts.RemoveAt(i);
            if (opts.Count != was) Plugin.L.LogInfo($"[SEARCH] traits {Traits.Describe()}: {opts.Count} of {was}");
            // True only when the count changed.
            return opts.Count != was;
        }
    }
}
