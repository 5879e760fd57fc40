/*
 * Holds the searchable traits, the value chosen for each, and the test a citizen must pass. Chosen
 * maps a trait key to one value. Cycle changes it from the panel, either stepping through the
 * trait's values or, in Detective mode, copying the value CaseClues found. Match requires every
 * chosen entry to equal the citizen's value as produced by Value, except face, which is checked
 * against all of the citizen's facial features.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoDCitizenSearch
{
    // The traits a citizen can be searched by and the values currently chosen.
    internal static class Traits
    {
        /// <summary>
        /// Values must equal the ToString text of the matching game field, since Match compares
        /// strings.
        /// </summary>
        private static readonly (string Text, string Key, string[] Values)[] Base =
        {
            ("SEX", "sex", new[] { "male", "female", "nonBinary" }),
            ("HEIGHT", "height", new[] { "veryShort", "hShort", "hAverage", "tall", "veryTall" }),
            ("BUILD", "build", new[] { "skinny", "average", "overweight", "muscular" }),
            ("EYES", "eyes", new[] { "blueEyes", "brownEyes", "greenEyes", "greyEyes" }),
            ("HAIR", "hair", new[] { "black", "brown", "blonde", "ginger", "red", "grey", "white", "blue", "green", "purple", "pink" }),
            ("STYLE", "style", new[] { "bald", "shortHair", "longHair" }),
            ("BLOOD", "blood", new[] { "Apos", "Aneg", "Bpos", "Bneg", "Opos", "Oneg", "ABpos", "ABneg" }),
            ("AGE", "age", new[] { "youngAdult", "adult", "old" }),
            ("FACE", "face", new[] { "glasses", "beard", "moustache", "tattoo", "piercing", "scaring", "mole" }),
        };
        /// <summary>
        /// Rebuilt on every read, so SHOES lists the sizes of the current city; it always comes
        /// after the fixed traits.
        /// </summary>
        internal static (string Text, string Key, string[] Values)[] All =>
            Base.Append(("SHOES", "shoes", ShoeSizes())).ToArray();

        private static string[] ShoeSizes()
        {
            var seen = new SortedSet<int>();
            try
            {
                foreach (var c in CityData.Instance.citizenDirectory)
                    if (c?.descriptors != null) seen.Add(c.descriptors.shoeSize);
            }
            catch { }
            // Distinct sizes as text in ascending order, for example 11, 9, 11 gives "9", "11". An
            // exception stops the scan and keeps whatever was gathered, possibly nothing.
            return seen.Select(x => x.ToString()).ToArray();
        }

        internal static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();
        internal static bool Any => Chosen.Count > 0;
        internal static string Describe() => Any
            ? string.Join(", ", Chosen.Select(k => k.Key + "=" + k.Value)) : "none";

        /// <summary>
        /// Builds the display label from explicit cases first. Otherwise a value ending in Eyes
        /// loses that suffix, for example "greenEyes" becomes "GREEN", and anything else is
        /// upper-cased, for example "tall" becomes "TALL".
        /// </summary>
        internal static string Pretty(string v) => v switch
        {
            "veryShort" => "VERY SHORT",
            "hShort" => "SHORT",
            "hAverage" => "AVERAGE",
            "veryTall" => "VERY TALL",
            "nonBinary" => "NON-BINARY",
            "shortHair" => "SHORT",
            "longHair" => "LONG",
            "youngAdult" => "YOUNG ADULT",
            "scaring" => "SCARS",
            "Apos" => "A+", "Aneg" => "A-", "Bpos" => "B+", "Bneg" => "B-",
            "Opos" => "O+", "Oneg" => "O-", "ABpos" => "AB+", "ABneg" => "AB-",
            _ => v.EndsWith("Eyes") ? v[..^4].ToUpperInvariant() : v.ToUpperInvariant(),
        };

        /// <summary>
        /// In Detective mode a chosen trait is cleared; an unchosen one is set only if the open
        /// case yields a value for it, so a click on an unknown trait does nothing. In Open mode
        /// each call steps none, first, …, last, none; for example SEX goes male, female,
        /// nonBinary, then cleared. A stored value missing from values gives IndexOf -1 and
        /// restarts at the first value.
        /// </summary>
        internal static void Cycle(string key, string[] values)
        {
            if (Plugin.Mode.Value == SearchMode.Detective)
            {
                CaseClues.Read();
                if (Chosen.ContainsKey(key)) { Chosen.Remove(key); return; }
                if (CaseClues.Known.TryGetValue(key, out var cv)) Chosen[key] = cv;
                return;
            }
            // "" stands for not chosen and comes before every value
            var i = Chosen.TryGetValue(key, out var s) ? Array.IndexOf(values, s) + 1 : 0;
            if (i >= values.Length) Chosen.Remove(key);
            else Chosen[key] = values[i];
        }

        /// <summary>
        /// Returns null when descriptors is null or the key has no case (face included), and Match
        /// then fails against any chosen value.
        /// </summary>
        internal static string Value(Human h, string key) => key switch
        {
            "sex" => h.gender.ToString(),
            "height" => h.descriptors?.height.ToString(),
            "build" => h.descriptors?.build.ToString(),
            "eyes" => h.descriptors?.eyeColour.ToString(),
            "hair" => h.descriptors?.hairColourCategory.ToString(),
            "style" => h.descriptors?.hairType.ToString(),
            "blood" => h.bloodType.ToString(),
            "shoes" => h.descriptors?.shoeSize.ToString(),
            "age" => h.GetAgeGroup().ToString(),
            _ => null,
        };

        private static bool HasFeature(Human h, string feature)
        {
            var list = h.descriptors?.facialFeatures;
            if (list == null) return false;
            foreach (var f in list)
            {
                if (f.feature.ToString() == feature) return true;
            }
            return false;
        }

        /// <summary>
        /// Every chosen trait must hold, and with nothing chosen every citizen matches.
        /// </summary>
        internal static bool Match(Human h)
        {
            foreach (var t in Chosen)
            {
                if (t.Key == "face") { if (HasFeature(h, t.Value)) continue; return false; }
                if (Value(h, t.Key) != t.Value) return false;
            }
            return true;
        }
    }
}
