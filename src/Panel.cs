/*
 * Adds a trait filter panel to a DatabaseApp. On the first successful Attach it measures the
 * on-screen keyboard and uses its first letter key as the template for a three-column grid of
 * cells. It clones the Exit button into a Traits toggle and stores a State under the app's native
 * pointer. The toggle swaps visibility between the grid and either the keyboard keys or the
 * preview it covers. Cell clicks edit Traits.Chosen, then Changed relabels every cell and re-runs
 * the search. Clicks reach their actions through ClickPatch.Actions, keyed by component pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCitizenSearch;

internal static class Panel
{
    // Font size of a vanilla letter key; cell labels are sized from it.
    private static float KeyFont;

    /// <summary>
    /// Done holds apps that are finished or given up on, while Built holds only apps whose whole
    /// panel was made. An app can be in Done without being in Built, for example when no Exit
    /// button exists, and KeepLabel then does nothing for it.
    /// </summary>
    private static readonly HashSet<IntPtr> Done = new();
    private static readonly Dictionary<IntPtr, State> Built = new();

    /// <summary>
    /// While closed the toggle reads "Traits", or "Traits*" when Traits.Any is set; while open it
    /// reads "Done".
    /// </summary>
    private static string ToggleLabel(State st) => !st.Open ? (Traits.Any ? "Traits*" : "Traits") : "Done";

    // Later calls for an already handled app only re-apply the toggle's label.
    private static void KeepLabel(DatabaseApp app)
    {
        if (Built.TryGetValue(app.Pointer, out var st) && st.ToggleText != null)
        {
            var label = ToggleLabel(st);
            // The text is only written when it differs, so repeated calls with nothing changed
            // leave the component untouched.
            if (st.ToggleText.text != label)
            {
                st.ToggleText.text = label;
            }
        }
    }

    /// <summary>
    /// Attach can be called many times for the same app; only the first call that gets past the
    /// key-size check builds anything.
    /// </summary>
    internal static void Attach(DatabaseApp app)
    {
        if (Done.Contains(app.Pointer))
        {
            KeepLabel(app);
            return;
        }

        var kb = Find(app.transform, "OnscreenKeyboard")?.TryCast<RectTransform>();
        if (kb == null)
        {
            Done.Add(app.Pointer);
            Plugin.L.LogWarning("[SEARCH] no on-screen keyboard found, no trait buttons");
            return;
        }

        var st = new State { App = app };
        var keys = new List<Rect>();
        RectTransform key = null;
        // Includes inactive children; every key rect is stored in keyboard-local space, and Keys
        // is later hidden when the panel covers the keyboard.
        foreach (var b in kb.GetComponentsInChildren<ComputerOSUIComponent>(true))
        {
            var rt = b.transform.TryCast<RectTransform>();
            if (rt == null)
            {
                continue;
            }

            st.Keys.Add(b.gameObject);
            keys.Add(LocalRect(kb, rt));
            var text = b.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim();
            // the first single-letter key is the template for the cells
            if (key == null && text != null && text.Length == 1 && char.IsLetter(text[0]))
            {
                key = rt;
            }
        }

        // With no letter key the app is marked done and never retried.
        if (key == null || keys.Count == 0)
        {
            Done.Add(app.Pointer);
            Plugin.L.LogWarning($"[SEARCH] no key to copy ({keys.Count} keys)");
            return;
        }

        // A zero-sized key returns before Done is set, so a later call tries again.
        var keyR = LocalRect(kb, key);
        if (keyR.width < 0.001f || keyR.height < 0.001f)
        {
            return;
        }

        Done.Add(app.Pointer);

        // Example: key centres at y = -40, -10 and 20 with key height 28 give minY = -40, so the
        // bottom row is every key within 14 of -40; k is the one among them with the largest xMax.
        var minY = keys.Min(r => r.center.y);
        var bottomRow = keys.Where(r => Mathf.Abs(r.center.y - minY) < keyR.height * 0.5f);
        var k = bottomRow.OrderBy(r => r.xMax).Last(); // rightmost of the bottom row
        // KeyFont stays 0 when the key has no text; SetText then takes the first cell's own font
        // size instead.
        KeyFont = key.GetComponentInChildren<TextMeshProUGUI>(true)?.fontSize ?? 0f;
        Plugin.L.LogInfo($"[SEARCH] key font {KeyFont}");
        Plugin.L.LogInfo($"[SEARCH] keyboard {kb.rect}, {keys.Count} keys, key {keyR.size}, bottom row ends at {k.xMax:0.#}");

        // Exit is looked up on the app first, then on its parent.
        var exit = FindButton(app.transform, "exit")
                   ?? (app.transform.parent != null ? FindButton(app.transform.parent, "exit") : null);
        if (exit == null)
        {
            Plugin.L.LogWarning("[SEARCH] no Exit button found, no Traits button");
            return;
        }
        // Beside Exit, one button width to its left.
        var toggle = Clone(exit, exit.parent, "CitizenSearchToggle");
        toggle.anchorMin = exit.anchorMin;
        toggle.anchorMax = exit.anchorMax;
        toggle.pivot = exit.pivot;
        toggle.sizeDelta = exit.sizeDelta;
        toggle.localScale = exit.localScale;
        // Example: an Exit 100 wide puts the toggle 108 to its left, leaving an 8-unit gap since
        // both share size and pivot.
        toggle.anchoredPosition = exit.anchoredPosition - new Vector2(exit.rect.width * 1.08f, 0f);
        st.ToggleText = toggle.GetComponentInChildren<TextMeshProUGUI>(true);
        if (st.ToggleText != null)
        {
            st.ToggleText.text = "Traits";
        }
        Plugin.L.LogInfo($"[SEARCH] Traits button beside Exit ({exit.name})");
        Bind(toggle, () => Toggle(st));

        // Bounding box of all keys in keyboard space; it is the cell area unless a preview is
        // used.
        var keysRect = Rect.MinMaxRect(keys.Min(r => r.xMin), keys.Min(r => r.yMin), keys.Max(r => r.xMax), keys.Max(r => r.yMax));

        // A large enough preview is covered instead of the keyboard; cells then use two lines.
        var preview = Find(app.transform, "DataDisplay")?.TryCast<RectTransform>();
        var area = keysRect;
        Transform parent = kb;
        if (preview != null)
        {
            var previewRect = LocalRect(kb, preview);
            // The preview must beat three key widths and three key heights, e.g. more than 120 by
            // 90 for a 40 by 30 key. Its rect is then inset 4% on each side, and the grid goes
            // under the preview's parent while positions stay in keyboard space.
            if (previewRect.width > keyR.width * 3 && previewRect.height > keyR.height * 3)
            {
                area = new Rect(
                    previewRect.x + previewRect.width * 0.04f,
                    previewRect.y + previewRect.height * 0.04f,
                    previewRect.width * 0.92f,
                    previewRect.height * 0.92f);
                parent = preview.parent;
                st.Hide.Add(preview.gameObject);
                st.TwoLines = true;
            }
        }
        // Over the keyboard, the keys themselves are hidden while the panel is open.
        if (!st.TwoLines)
        {
            st.Hide.AddRange(st.Keys);
        }
        Plugin.L.LogInfo($"[SEARCH] trait panel over the {(st.TwoLines ? "preview" : "keyboard")}, area {area}");

        // Anchored to the middle; the cells are placed by world position.
        var grid = new GameObject("CitizenSearchTraits");
        var grt = grid.AddComponent<RectTransform>();
        grt.SetParent(parent, false);
        grt.anchorMin = grt.anchorMax = grt.pivot = new Vector2(0.5f, 0.5f);
        grt.sizeDelta = Vector2.zero;
        grt.anchoredPosition = Vector2.zero;
        st.Grid = grid;

        // One cell per entry in Traits.All, then FROM CASE, CLEAR and a close cell; an empty trait
        // marks a cell whose label never shows a value.
        var actions = new List<(string Label, string Trait, Action OnClick)>();
        foreach (var (label, trait, values) in Traits.All)
        {
            // Each closure gets its own trait and values, because foreach deconstruction variables
            // are fresh per iteration.
            actions.Add((label, trait, () => { Traits.Cycle(trait, values); Changed(st); }));
        }
        actions.Add(("FROM CASE", "", () =>
        {
            // replace the choice with the open case's clues
            CaseClues.Read();
            Traits.Chosen.Clear();
            foreach (var (t, token) in CaseClues.Known)
            {
                Traits.Chosen[t] = token;
            }
            Changed(st);
        }));
        actions.Add(("CLEAR", "", () => { Traits.Chosen.Clear(); Changed(st); }));
        // Labelled DONE over the preview and KEYS over the keyboard; both just toggle.
        actions.Add((st.TwoLines ? "DONE" : "KEYS", "", () => Toggle(st)));

        const int cols = 3;
        // Ceiling division: 8 actions give (8 + 2) / 3 = 3 rows. Cells fill left to right, then
        // top to bottom.
        var rows = (actions.Count + cols - 1) / cols;
        var w = area.width / cols;
        var h = area.height / rows;
        for (var i = 0; i < actions.Count; i++)
        {
            var col = i % cols;
            var row = i / cols;
            var b = Clone(key, grt, "CitizenSearch" + actions[i].Label);
            // Rows count down from yMax because y grows upward. Each cell keeps 92% of the width
            // from a 4% left inset and 84% of the height from an 8% bottom inset, so it sits
            // centred in its slot.
            Place(b, kb, new Rect(area.xMin + col * w + w * 0.04f, area.yMax - (row + 1) * h + h * 0.08f, w * 0.92f, h * 0.84f));
            st.Cells.Add((b.GetComponentInChildren<TextMeshProUGUI>(true), actions[i].Label, actions[i].Trait));
            Bind(b, actions[i].OnClick);
        }

        // The grid starts hidden, and the State is stored only once the panel is complete.
        grid.SetActive(false);
        Refresh(st);
        Built[app.Pointer] = st;
        Plugin.L.LogInfo("[SEARCH] trait buttons added");
    }

    /// <summary>
    /// Per-app panel state. Hide holds objects shown while the panel is closed and hidden while it
    /// is open. Cells pairs each text with its fixed label and trait key.
    /// </summary>
    private sealed class State
    {
        public DatabaseApp App;
        public bool TwoLines;
        public GameObject Grid;
        public TextMeshProUGUI ToggleText;
        public bool Open;
        public readonly List<GameObject> Keys = new();
        public readonly List<GameObject> Hide = new();
        public readonly List<(TextMeshProUGUI Text, string Label, string Trait)> Cells = new();
    }

    private static void Toggle(State st)
    {
        // Hidden objects are null-checked because they may have been destroyed since Attach.
        st.Open = !st.Open;
        foreach (var h in st.Hide)
        {
            if (h != null)
            {
                h.SetActive(!st.Open);
            }
        }

        st.Grid.SetActive(st.Open);
        if (st.ToggleText != null)
        {
            st.ToggleText.text = ToggleLabel(st);
        }

        if (st.Open)
        {
            // Layout diagnostics are logged each time the panel opens.
            Diag(st);
        }
    }

    private static void Diag(State st)
    {
        // Any exception is reduced to a warning, so logging cannot stop a toggle.
        try
        {
            for (var i = 0; i < Math.Min(2, st.Cells.Count); i++)
            {
                var t = st.Cells[i].Text;
                if (t == null)
                {
                    continue;
                }

                var child = t.transform.parent?.TryCast<RectTransform>();
                Plugin.L.LogInfo($"[SEARCH] diag cell {i}: text rect {t.rectTransform.rect.size}, cell rect {child?.rect.size.ToString() ?? "?"}, "
                               + $"font {t.fontSize} (auto {t.enableAutoSizing}, max {t.fontSizeMax}, min {t.fontSizeMin}), scale {t.transform.lossyScale}, "
                               + $"local {t.transform.localScale}, parent local {child?.localScale.ToString() ?? "?"}, "
                               + $"wrap {t.enableWordWrapping}, overflow {t.overflowMode}");
            }

            foreach (var k in st.Keys)
            {
                var kt = k != null ? k.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                if (kt != null && kt.text != null && kt.text.Trim().Length == 1)
                {
                    Plugin.L.LogInfo($"[SEARCH] diag key '{kt.text}': text rect {kt.rectTransform.rect.size}, font {kt.fontSize} (auto {kt.enableAutoSizing}, max {kt.fontSizeMax}), scale {kt.transform.lossyScale}");
                    break;
                }
            }

            Plugin.L.LogInfo($"[SEARCH] diag KeyFont {KeyFont}");
        }
        catch (Exception e) { Plugin.L.LogWarning("[SEARCH] diag " + e.Message); }
    }

    /// <summary>
    /// Runs after every cell action.
    /// </summary>
    private static void Changed(State st)
    {
        Refresh(st);
        Plugin.L.LogInfo($"[SEARCH] traits now {Traits.Describe()}");
        // Rework refreshes the search itself when present; otherwise the vanilla search re-runs
        if (!Rework.Refresh(st.App))
        {
            st.App.UpdateSearch();
        }
    }

    private static void Refresh(State st)
    {
        // In Detective mode, traits with no clue in the open case show NO CLUE instead of ANY.
        var detective = Plugin.Mode.Value == SearchMode.Detective;
        if (detective)
        {
            CaseClues.Read(); // answers follow the open case
        }

        foreach (var (text, label, trait) in st.Cells)
        {
            // Fixed cells get null; chosen traits show Traits.Pretty of the token; otherwise NO
            // CLUE or ANY as above.
            var value = trait.Length == 0 ? null : (Traits.Chosen.TryGetValue(trait, out var v) ? Traits.Pretty(v) : detective && !CaseClues.Known.ContainsKey(trait) ? "NO CLUE" : "ANY");
            // Example: a trait cell labelled L shows "L\nANY" over the preview and "L: ANY" over
            // the keyboard.
            SetText(text, trait.Length == 0 ? label : (st.TwoLines ? label + "\n" + value : label + ": " + value));
        }
    }

    // Wrapping and auto sizing are turned off; the size is scaled down from the key's
    // font by the longest line.
    private static void SetText(TextMeshProUGUI t, string s)
    {
        if (t == null)
        {
            return;
        }

        t.text = s;
        t.enableWordWrapping = false;
        if (KeyFont <= 0f)
        {
            KeyFont = t.fontSize;
        }

        // Stretches the text to fill its cell with no offsets or margin.
        var rt = t.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        t.margin = Vector4.zero;
        t.enableAutoSizing = false;
        var longest = 0;
        foreach (var line in s.Split('\n'))
        {
            longest = Math.Max(longest, line.Length);
        }

        var two = s.Contains('\n');
        // Example: KeyFont 30 and the one-line "LABEL: ANY" of length 10 exceed the budget of 6,
        // so the size is 30 × 6 / 10 = 18. With two lines and a longest line of 9, it is 30 × 0.72
        // × 8 / 9 = 19.2.
        var size = KeyFont * (two ? 0.72f : 1f);
        var budget = two ? 8 : 6;
        if (longest > budget)
        {
            size *= (float)budget / longest;
        }

        t.fontSize = size;
        // Negative spacing pulls the two lines closer together.
        t.lineSpacing = two ? -25f : 0f;
    }

    /// <summary>
    /// A clone without a ComputerOSUIComponent gets no action.
    /// </summary>
    private static void Bind(RectTransform b, Action a)
    {
        var osui = b.GetComponent<ComputerOSUIComponent>();
        if (osui == null)
        {
            return;
        }

        // The cloned onClick is replaced; with Rework the action is also a listener there,
        // and ClickPatch runs it through the component.
        if (osui.button != null)
        {
            // A new event drops the listeners copied from the template, so a cell does not also
            // trigger the cloned key's or Exit's own handler.
            osui.button.onClick = new Button.ButtonClickedEvent();
            if (Rework.Present)
            {
                osui.button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() =>
                {
                    try { a(); } catch (Exception e) { Plugin.L.LogWarning($"[SEARCH] button failed: {e}"); }
                }));
            }
        }

        // Registered whenever the component exists, whether or not it has a button.
        ClickPatch.Actions[osui.Pointer] = a;
    }

    // Clones a vanilla button under a new parent and names it.
    private static RectTransform Clone(RectTransform src, Transform parent, string name)
    {
        // Instantiate copies the whole object with its children and components.
        var go = UnityEngine.Object.Instantiate(src.gameObject);
        go.name = name;
        // False keeps the clone's local values instead of preserving its world placement.
        go.transform.SetParent(parent, false);
        go.SetActive(true);
        // Cast rather than TryCast, so a source that is not a RectTransform would throw here.
        return go.transform.Cast<RectTransform>();
    }

    // Centres a clone on a rect given in the keyboard's local space, via world position.
    private static void Place(RectTransform b, RectTransform kb, Rect r)
    {
        b.anchorMin = b.anchorMax = b.pivot = new Vector2(0.5f, 0.5f);
        b.localScale = Vector3.one;
        b.sizeDelta = r.size;
        // Placing by world position lets cells line up with the keyboard even when their parent is
        // the preview's parent.
        b.position = kb.TransformPoint(new Vector3(r.center.x, r.center.y, 0f));
    }

    // Rect of a RectTransform in another one's local space.
    private static Rect LocalRect(RectTransform space, RectTransform rt)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        // Corners 0 and 2 are bottom-left and top-right in world space; min and max of both keep
        // the rect valid if the axes are flipped.
        rt.GetWorldCorners(corners);
        var a = space.InverseTransformPoint(corners[0]);
        var b = space.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    // match the whole label, ignoring case
    private static RectTransform FindButton(Transform root, string word)
    {
        // Returns the first match in hierarchy order, inactive objects included, or null.
        foreach (var b in root.GetComponentsInChildren<ComputerOSUIComponent>(true))
        {
            var text = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text?.text != null && text.text.Trim().Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                return b.transform.TryCast<RectTransform>();
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first transform with
    /// that exact name, or null.
    /// </summary>
    private static Transform Find(Transform t, string name)
    {
        if (t.name == name)
        {
            return t;
        }

        for (var i = 0; i < t.childCount; i++)
        {
            var r = Find(t.GetChild(i), name);
            if (r != null)
            {
                return r;
            }
        }

        return null;
    }
}
