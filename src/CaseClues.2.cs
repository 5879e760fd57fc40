/*
 * Reads the open case and picks the one person in it whose clue keys yield the most trait values,
 * storing those values in Known and that element's name in Who. Read walks the case elements,
 * resolves each id to Evidence through Toolbox and keeps only those controlled by a Human. It
 * passes their keys to FromKeys, which turns them into the trait names and value strings that
 * Traits compares against. Traits.Cycle calls Read before using Known in Detective mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoDCitizenSearch
{
    // Filled from the open case each time it is read; nothing is cached
    // between calls.
    internal static class CaseClues
    {
        internal static Dictionary<string, string> Known = new Dictionary<string, string>();
        internal static string Who = "";

        internal static void Read()
        {
            // Both are reset first, so a case with no people, or none with usable clues, leaves
            // Known empty and Who blank instead of keeping the previous case's result.
            Known = new Dictionary<string, string>();
            Who = "";
            var c = CasePanelController.Instance?.activeCase;
            if (c?.caseElements == null) return;
            // pick the person in the case with the most clues about them,
            // rather than the first one found
            int prev = 0;
            foreach (var ce in c.caseElements)
            {
                // Elements without keys or an id can't be resolved to evidence.
                if (ce?.dk == null || string.IsNullOrEmpty(ce.id)) continue;

                Evidence ev = null;
                if (!Toolbox.Instance.TryGetEvidence(ce.id, ref ev) || ev == null) continue;

                var r = ev.controller?.TryCast<Human>();
                if (r == null) continue; // not a person

                var list = new List<Evidence.DataKey>();
                foreach (var k in ce.dk) list.Add(k);
                // only values evidence clearly states; HIGHER/LOWER points and
                // average heights are left out
                if (list.Contains(Evidence.DataKey.higherLowerPoints) || list.Contains(Evidence.DataKey.averageHeight)) continue;
                var d = FromKeys(r, list);
                Plugin.L.LogInfo("[SEARCH] case clue person: " + string.Join(", ",
                    d.Select(x => x.Key + "=" + x.Value)));
                // Strict greater-than means ties keep the earlier element, and a person whose keys
                // yield no values is never picked because prev starts at 0. For example, counts 2,
                // 3, 3 pick the second element.
                if (d.Count > prev)
                {
                    prev = d.Count;
                    Known = d;
                    Who = ce.n ?? "";
                }
            }
        }

        /// <summary>
        /// Maps each key to trait entries read from the Human, using the same ToString calls as
        /// Traits.Value for the same trait names. Both height and exactHeight fill "height", both
        /// age and ageGroup fill "age", and hair fills both "hair" and "style". Keys that need
        /// descriptors are skipped when descriptors is null, while sex, blood and age don't need
        /// them. Unlisted keys add nothing.
        /// </summary>
        private static Dictionary<string, string> FromKeys(Human h, List<Evidence.DataKey> keys)
        {
            var d = new Dictionary<string, string>();
            var des = h.descriptors;
            foreach (var k in keys)
            {
                switch (k)
                {
                    case Evidence.DataKey.sex: d["sex"] = h.gender.ToString(); break;
                    case Evidence.DataKey.height:
                    case Evidence.DataKey.exactHeight:
                        if (des != null) d["height"] = des.height.ToString(); break;
                    case Evidence.DataKey.build:
                        if (des != null) d["build"] = des.build.ToString(); break;
                    case Evidence.DataKey.eyes:
                        if (des != null) d["eyes"] = des.eyeColour.ToString(); break;
                    case Evidence.DataKey.hair:
                        if (des != null)
                        {
                            d["hair"] = des.hairColourCategory.ToString();
                            d["style"] = des.hairType.ToString();
                        }
                        break;
                    case Evidence.DataKey.bloodType:
                        d["blood"] = h.bloodType.ToString(); break;
                    case Evidence.DataKey.shoeSize:
                        if (des != null) d["shoes"] = des.shoeSize.ToString(); break;
                    case Evidence.DataKey.age:
                    case Evidence.DataKey.ageGroup:
                        d["age"] = h.GetAgeGroup().ToString(); break;
                    case Evidence.DataKey.facialFeatures:
                        // Facial evidence records the citizen's first facial feature, if any.
                        if (des?.facialFeatures != null)
                            foreach (var f in des.facialFeatures) { d["face"] = f.feature.ToString(); break; }
                        break;
                    default: break;
                }
            }
            return d;
        }
    }
}
