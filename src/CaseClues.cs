/*
 * Finds which traits the open case's evidence proves about one citizen. Read walks the active
 * case's elements, skips any whose evidence controller is not a Human, and turns each element's
 * collected data keys into trait pairs through FromKeys. It keeps the richest set in Known, with
 * that element's name in Who. The pairs use the same keys and enum text as Traits.Value, so
 * Traits.Cycle can copy one straight into its picks and Traits.Match can compare it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace SoDCitizenSearch
{
    // The open case book's clues: a citizen profile the case holds is
    // evidence that person had those traits. Each case element holds the
    // data keys that were collected and the id of the evidence whose
    // controller is the citizen.
    internal static class CaseClues
    {
        internal static Dictionary<string, string> Known = new Dictionary<string, string>();
        internal static string Who = "";

        internal static void Read()
        {
            // Both are reset first, so a case with no usable element leaves Known and Who empty
            // rather than holding the previous case's result.
            Known = new Dictionary<string, string>();
            Who = "";
            Case c = CasePanelController.Instance?.activeCase;
            if (c?.caseElements == null) return;

            int best = 0;
            Evidence ev = null;
            foreach (var e in c.caseElements)
            {
                if (e?.dk == null || string.IsNullOrEmpty(e.id)) continue;
                if (!Toolbox.Instance.TryGetEvidence(e.id, ref ev) || ev == null) continue;
                Human h = ev.controller?.TryCast<Human>();
                if (h == null) continue;
                var keys = new List<Evidence.DataKey>();
                foreach (var k in e.dk) keys.Add(k);
                // Elements whose collected keys include name or photo are passed over, so only
                // profiles without those keys supply clues.
                if (keys.Contains(Evidence.DataKey.name) || keys.Contains(Evidence.DataKey.photo)) continue;
                Dictionary<string, string> traits = FromKeys(h, keys);
                Plugin.L.LogInfo("[SEARCH] case clue person: " + string.Join(", ", traits.Select(x => x.Key + "=" + x.Value)));
                // The comparison is strictly greater. With profiles giving 2, 3 and 3 traits, the
                // first 3-trait one wins, and a profile yielding no traits never replaces the
                // empty default.
                if (traits.Count > best)
                {
                    best = traits.Count;
                    Known = traits;
                    Who = e.n ?? "";
                }
            }
        }

        private static Dictionary<string, string> FromKeys(Human h, List<Evidence.DataKey> keys)
        {
            var d = new Dictionary<string, string>();
            Descriptors s = h.descriptors;
            foreach (var k in keys)
            {
                switch (k)
                {
                    case Evidence.DataKey.gender: d["sex"] = h.gender.ToString(); break;
                    case Evidence.DataKey.height:
                    // Either height key records the height descriptor. Missing descriptors leave
                    // the trait out rather than storing a null.
                    case Evidence.DataKey.heightMark: if (s != null) d["height"] = s.height.ToString(); break;
                    case Evidence.DataKey.build: if (s != null) d["build"] = s.build.ToString(); break;
                    case Evidence.DataKey.eyeColour: if (s != null) d["eyes"] = s.eyeColour.ToString(); break;
                    case Evidence.DataKey.hairColour:
                        if (s != null) { d["hair"] = s.hairColourCategory.ToString(); d["style"] = s.hairType.ToString(); }
                        break;
                    case Evidence.DataKey.bloodType: d["blood"] = h.bloodType.ToString(); break;
                    case Evidence.DataKey.shoeSize: if (s != null) d["shoes"] = s.shoeSize.ToString(); break;
                    case Evidence.DataKey.age:
                    case Evidence.DataKey.ageMark: d["age"] = h.GetAgeGroup().ToString(); break;
                    case Evidence.DataKey.consAffliction: d["glasses"] = Traits.YesNo(Traits.HasGlasses(h)); break;
                    case Evidence.DataKey.consBeard: d["facialhair"] = Traits.YesNo(Traits.HasFacialHair(h)); break;
                }
            }
            return d;
        }
    }
}
