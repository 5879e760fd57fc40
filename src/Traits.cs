/*
 * Holds the shared trait filter and reads traits off citizens. Chosen maps a trait key to the
 * picked value. Cycle edits it, from the case clues in Detective mode or by stepping through a
 * row's values in Open mode. Match tests a citizen against every pick through Value, and Describe
 * prints the picks for logs. Values are compared as the game's enum text, so the Base lists and
 * Value must produce the same strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoDCitizenSearch
{
    // The searchable traits and how to read each one off a citizen.
    internal static class Traits
    {
        // The shoe rows are built from whoever lives in the city at each read, so they
        // hold every size in use, even after another city is loaded.
        internal static (string label, string key, string[] values)[] All =>
            Base.Append(("SHOES", "shoes", ShoeSizes())).ToArray();

        /// <summary>
        /// A SortedSet drops duplicates and orders sizes numerically before they become text, so
        /// sizes 9, 7, 9 give the row "7", "9". If reading the directory throws, whatever was
        /// gathered so far is returned, possibly an empty row.
        /// </summary>
        private static string[] ShoeSizes()
        {
            var sizes = new SortedSet<int>();
            try
            {
                foreach (var c in CityData.Instance.citizenDirectory)
                    if (c?.descriptors != null) sizes.Add(c.descriptors.shoeSize);
            }
            catch { }
            return sizes.Select(x => x.ToString()).ToArray();
        }

        /// <summary>
        /// The search filtering returns early while this is false, leaving the list as the database
        /// built it.
        /// </summary>
        internal static bool Any => Chosen.Count > 0;

        internal static string Describe() =>
            Any ? string.Join(", ", Chosen.Select(k => $"{k.Key}={k.Value}")) : "none";

        // The row label, with each word in caps like the game's rows.
        internal static string Pretty(string v)
        {
            switch (v)
            {
                case "veryShort": return "VERY SHORT";
                case "hShort": return "SHORT";
                case "hAverage": return "AVERAGE";
                case "veryTall": return "VERY TALL";
                case "nonBinary": return "NON-BINARY";
                case "shortHair": return "SHORT";
                case "longHair": return "LONG";
                case "youngAdult": return "YOUNG ADULT";
                case "scaring": return "SCARS";
                case "Apos": return "A+";
                case "Aneg": return "A-";
                case "Bpos": return "B+";
                case "Bneg": return "B-";
                case "Opos": return "O+";
                case "Oneg": return "O-";
                case "ABpos": return "AB+";
                case "ABneg": return "AB-";
            }
            // Unmapped values drop an Eyes suffix and go to capitals, so "blueEyes" shows as BLUE
            // and "muscular" as MUSCULAR.
            return v.EndsWith("Eyes") ? v.Substring(0, v.Length - 4).ToUpperInvariant() : v.ToUpperInvariant();
        }

        // Detective: you may only pick what your evidence backs, and tapping
        // an option your evidence backs fills it in. Open: anything goes, and
        // the option cycles a fixed list (first value, the rest, then off).
        internal static void Cycle(string key, string[] values)
        {
            if (Plugin.Mode.Value == SearchMode.Detective)
            {
                // The case is re-read on each tap so the clues follow whichever case is open now.
                CaseClues.Read();
                if (Chosen.ContainsKey(key))
                {
                    Chosen.Remove(key);
                    return;
                }
                // A trait the evidence does not back is not set at all, and the value comes from
                // the case, not from the row's list.
                if (CaseClues.Known.TryGetValue(key, out string known)) Chosen[key] = known;
                return;
            }

            // The current pick's index plus one is the next step. For yes/no, no pick gives yes,
            // yes gives no, and no gives 2, past the end, so the pick is cleared. A value not in
            // the list has index -1 and restarts at the first value.
            int i = Chosen.TryGetValue(key, out string v) ? Array.IndexOf(values, v) + 1 : 0;
            if (i >= values.Length)
                Chosen.Remove(key);
            else
                Chosen[key] = values[i];
        }

        // Null for an unknown key, or when the citizen has no descriptors.
        internal static string Value(Human h, string key)
        {
            Descriptors s = h.descriptors;
            switch (key)
            {
                case "sex": return h.gender.ToString();
                // A null here never equals a picked value, so citizens without descriptors fail
                // any pick on these keys.
                case "height": return s?.height.ToString();
                case "build": return s?.build.ToString();
                case "eyes": return s?.eyeColour.ToString();
                case "hair": return s?.hairColourCategory.ToString();
                case "style": return s?.hairType.ToString();
                case "blood": return h.bloodType.ToString();
                case "shoes": return s?.shoeSize.ToString();
                case "age": return h.GetAgeGroup().ToString();
                case "glasses": return YesNo(HasGlasses(h));
                case "facialhair": return YesNo(HasFacialHair(h));
                default: return null;
            }
        }

        internal static string YesNo(bool b) => b ? "yes" : "no";

        internal static bool HasGlasses(Human h)
        {
            // Near- and farsighted citizens wear glasses.
            return HasTrait(h, "Affliction-ShortSighted") || HasTrait(h, "Affliction-FarSighted");
        }

        // A beard or moustache shows in the worn outfit, else the baked
        // facial features decide.
        internal static bool HasFacialHair(Human h)
        {
            // When the outfits and the clothes dictionary are both present, the result comes from
            // the worn clothes alone and the facial features below are not consulted.
            var outfits = h.outfitController?.outfits;
            var clothes = Toolbox.Instance?.clothesDictionary;
            if (outfits != null && clothes != null)
            {
                foreach (var o in outfits)
                    if (o?.clothes != null)
                        foreach (var oc in o.clothes)
                        {
                            if (oc?.clothes == null) continue;
                            // The clothes name is searched case-insensitively for either spelling,
                            // and a preset covering the Face anchor also counts.
                            if (oc.clothes.IndexOf("beard", StringComparison.OrdinalIgnoreCase) >= 0
                                || oc.clothes.IndexOf("moustache", StringComparison.OrdinalIgnoreCase) >= 0
                                || oc.clothes.IndexOf("mustache", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                            if (clothes.TryGetValue(oc.clothes, out ClothesPreset p) && p?.covers != null)
                                foreach (var a in p.covers)
                                    if (a == CitizenOutfitController.CharacterAnchor.Face) return true;
                        }
                return false;
            }

            var ff = h.descriptors?.facialFeatures;
            if (ff != null)
                foreach (var x in ff)
                    if (x.feature == Descriptors.FacialFeature.Beard || x.feature == Descriptors.FacialFeature.Moustache) return true;
            return false;
        }

        private static bool HasTrait(Human h, string name)
        {
            var ts = h.characterTraits;
            if (ts == null) return false;
            foreach (var t in ts)
                if (t != null && t.name == name) return true;
            return false;
        }

        /// <summary>
        /// Every pick must match exactly. With nothing picked, every citizen passes.
        /// </summary>
        internal static bool Match(Human h)
        {
            foreach (var pick in Chosen)
                if (Value(h, pick.Key) != pick.Value) return false;
            return true;
        }

        /// <summary>
        /// Each row's values are in the order Open mode cycles them and must match the enum names
        /// Value returns.
        /// </summary>
        private static readonly (string label, string key, string[] values)[] Base = new[]
        {
            ("SEX", "sex", new[] { "male", "female", "nonBinary" }),
            ("HEIGHT", "height", new[] { "veryShort", "hShort", "hAverage", "tall", "veryTall" }),
            ("BUILD", "build", new[] { "skinny", "average", "overweight", "muscular" }),
            ("EYES", "eyes", new[] { "blueEyes", "brownEyes", "greenEyes", "greyEyes" }),
            ("HAIR", "hair", new[] { "black", "brown", "blonde", "ginger", "red", "grey", "white", "blue", "green", "purple", "pink" }),
            ("STYLE", "style", new[] { "bald", "shortHair", "longHair" }),
            ("BLOOD", "blood", new[] { "Apos", "Aneg", "Bpos", "Bneg", "Opos", "Oneg", "ABpos", "ABneg" }),
            ("AGE", "age", new[] { "youngAdult", "adult", "old" }),
            ("GLASSES", "glasses", new[] { "yes", "no" }),
            ("FACIAL HAIR", "facialhair", new[] { "yes", "no" }),
        };

        /// <summary>
        /// Shared static state holding one picked value per key. The keys are the Base keys plus
        /// shoes.
        /// </summary>
        internal static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();
    }
}
