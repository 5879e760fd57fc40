// Stand-in for the detective game's own classes that the plug-in reads and patches (global namespace, as
// in the game's assembly): the city's citizens and their looks, the evidence and the open case, and the
// database app as the game lays it out on a computer screen. Game is the stand-in's own start: it reads a
// city from a CSV file and opens the database app, for the example host and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Game.Start must run first: it replaces the CityData, Toolbox, case, gameplay, session and player
/// singletons, then turns each CSV row into a Citizen whose Evidence, with ID "citizen" plus its
/// index in the directory, is registered for Toolbox.TryGetEvidence, and whose face-covering
/// clothes get a preset covering the Face anchor. A row with fewer than fourteen columns, or a
/// field that int.Parse or Enum.Parse rejects, throws. OpenDatabase builds the screen, and each
/// keyboard key edits searchString and calls UpdateSearch, which refills the list from Game.Named,
/// sets page 0 and calls SpawnList to show at most ten options. Pages rounds up and is never below
/// one: 23 matches give (23 + 9) / 10 = 3 pages, the last holding 3, and no matches give one empty
/// page. NextPage wraps from the last page to the first.
/// </summary>
public class Human : Il2CppObjectBase
{
    public enum Gender { male, female, nonBinary }
    public enum BloodType { Apos, Aneg, Bpos, Bneg, Opos, Oneg, ABpos, ABneg }
    public enum AgeGroup { youngAdult, adult, old }

    public Descriptors descriptors;
    public Gender gender;
    public BloodType bloodType;
    public AgeGroup ageGroup;
    public List<CharacterTrait> characterTraits = new List<CharacterTrait>();
    public CitizenOutfitController outfitController;
    public Evidence evidenceEntry;
    public int fingerprintLoop = -1;

    public AgeGroup GetAgeGroup() => ageGroup;
    public string GetCitizenName() => this is Citizen c ? c.firstName + " " + c.surName : "";
}

public class Citizen : Human
{
    public string firstName, surName;
}

public class CharacterTrait : UnityEngine.Object { }

public class Descriptors : Il2CppObjectBase
{
    public enum Height { veryShort, hShort, hAverage, tall, veryTall }
    public enum Build { skinny, average, overweight, muscular }
    public enum EyeColour { blueEyes, brownEyes, greenEyes, greyEyes }
    public enum HairColour { black, brown, blonde, ginger, red, grey, white, blue, green, purple, pink }
    public enum HairStyle { bald, shortHair, longHair }
    public enum FacialFeature { Beard, Moustache, Mole }

    public class FacialFeatureSettings { public FacialFeature feature; }

    public Height height;
    public Build build;
    public EyeColour eyeColour;
    public HairColour hairColourCategory;
    public HairStyle hairType;
    public int shoeSize;
    public List<FacialFeatureSettings> facialFeatures = new List<FacialFeatureSettings>();
}

public class CitizenOutfitController : Il2CppObjectBase
{
    public enum CharacterAnchor { Head, Face, Body }

    public class OutfitClothes { public string clothes; }
    public class Outfit { public List<OutfitClothes> clothes = new List<OutfitClothes>(); }

    public List<Outfit> outfits = new List<Outfit>();
}

public class ClothesPreset : Il2CppObjectBase
{
    public List<CitizenOutfitController.CharacterAnchor> covers = new List<CitizenOutfitController.CharacterAnchor>();
}

public class Evidence : Il2CppObjectBase
{
    public enum DataKey { name, photo, gender, height, heightMark, build, eyeColour, hairColour, bloodType, shoeSize, age, ageMark, consAffliction, consBeard, fingerprints }

    public string evidenceID;
    public Il2CppObjectBase controller;
    // Pairs of keys that the evidence holds as one.
    public readonly List<(DataKey, DataKey)> merged = new List<(DataKey, DataKey)>();

    public void MergeDataKeys(DataKey a, DataKey b)
    {
        if (a != b && !merged.Contains((a, b)) && !merged.Contains((b, a))) merged.Add((a, b));
    }
}

public class Case : Il2CppObjectBase
{
    public class CaseElement
    {
        public List<Evidence.DataKey> dk = new List<Evidence.DataKey>();
        public string id, n;
    }

    public List<CaseElement> caseElements = new List<CaseElement>();
}

public class Interactable : Il2CppObjectBase { }

public class CasePanelController { public static CasePanelController Instance; public Case activeCase; }
public class CityData { public static CityData Instance; public Il2CppSystem.Collections.Generic.List<Citizen> citizenDirectory = new Il2CppSystem.Collections.Generic.List<Citizen>(); }
public class GameplayController { public static GameplayController Instance; public int printsLetterLoop; }
public class SessionData { public static SessionData Instance; public bool startedGame; }
public class Player { public static Player Instance; public Interactable computerInteractable; }

public class Toolbox
{
    public static Toolbox Instance;
    public Dictionary<string, ClothesPreset> clothesDictionary = new Dictionary<string, ClothesPreset>();
    internal readonly Dictionary<string, Evidence> evidence = new Dictionary<string, Evidence>();

    public bool TryGetEvidence(string id, ref Evidence found) => evidence.TryGetValue(id, out found);
}

public class ComputerOSUIComponent : MonoBehaviour
{
    public Button button;

    // A left click on the in-game screen presses the button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftClick() => button?.onClick.Invoke();
}

public class ComputerOSMultiSelect : MonoBehaviour
{
    public const int PerPage = 10;

    public class OSMultiOption : Il2CppObjectBase
    {
        public string text;
        public Human human;
        public OSMultiOption(string text, Human human) { this.text = text; this.human = human; }
    }

    public Il2CppSystem.Collections.Generic.List<OSMultiOption> allOptions = new Il2CppSystem.Collections.Generic.List<OSMultiOption>();
    public int page;
    // The options shown on screen.
    public List<OSMultiOption> shown = new List<OSMultiOption>();

    public int Pages => Math.Max(1, (allOptions.Count + PerPage - 1) / PerPage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnList()
    {
        page = Math.Clamp(page, 0, Pages - 1);
        shown = allOptions.Skip(page * PerPage).Take(PerPage).ToList();
    }

    // The last page is followed by the first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextPage()
    {
        page = (page + 1) % Pages;
        SpawnList();
    }
}

public class DatabaseApp : MonoBehaviour
{
    public enum CitizenPool { allCitizens }

    public ComputerOSMultiSelect list;
    public string searchString = "";
    public CitizenPool citizenPool;
    public Human selectedHuman;

    // The game's name search: the pool's citizens whose name holds the search.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSearch()
    {
        var opts = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        foreach (var c in Game.Named(searchString))
            opts.Add(new ComputerOSMultiSelect.OSMultiOption(c.surName + ", " + c.firstName, c));
        list.allOptions = opts;
        list.page = 0;
        list.SpawnList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public static class Game
{
    // Clothes that cover the face.
    private static readonly string[] FaceCovering = { "Balaclava", "SurgicalMask" };

    // One citizen a row after the header: first name, surname, sex, height, build, eyes, hair colour,
    // hair style, blood type, shoe size, age group, character traits, worn clothes, facial features
    // (lists split by ';'). An empty clothes column means no outfit data.
    public static void Start(string cityCsv)
    {
        CityData.Instance = new CityData();
        Toolbox.Instance = new Toolbox();
        CasePanelController.Instance = new CasePanelController { activeCase = new Case() };
        GameplayController.Instance = new GameplayController();
        SessionData.Instance = new SessionData { startedGame = true };
        Player.Instance = new Player { computerInteractable = new Interactable() };
        foreach (var line in File.ReadLines(cityCsv).Skip(1).Where(l => l.Trim().Length > 0))
        {
            var f = line.Split(',').Select(s => s.Trim()).ToArray();
            string[] List(int i) => f[i].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var c = new Citizen
            {
                firstName = f[0], surName = f[1],
                gender = Enum.Parse<Human.Gender>(f[2]),
                descriptors = new Descriptors
                {
                    height = Enum.Parse<Descriptors.Height>(f[3]),
                    build = Enum.Parse<Descriptors.Build>(f[4]),
                    eyeColour = Enum.Parse<Descriptors.EyeColour>(f[5]),
                    hairColourCategory = Enum.Parse<Descriptors.HairColour>(f[6]),
                    hairType = Enum.Parse<Descriptors.HairStyle>(f[7]),
                    shoeSize = int.Parse(f[9]),
                    facialFeatures = List(13).Select(x => new Descriptors.FacialFeatureSettings { feature = Enum.Parse<Descriptors.FacialFeature>(x) }).ToList(),
                },
                bloodType = Enum.Parse<Human.BloodType>(f[8]),
                ageGroup = Enum.Parse<Human.AgeGroup>(f[10]),
                characterTraits = List(11).Select(x => new CharacterTrait { name = x }).ToList(),
            };
            if (List(12).Length > 0)
            {
                var outfit = new CitizenOutfitController.Outfit();
                foreach (var name in List(12))
                {
                    outfit.clothes.Add(new CitizenOutfitController.OutfitClothes { clothes = name });
                    var preset = new ClothesPreset();
                    if (FaceCovering.Contains(name)) preset.covers.Add(CitizenOutfitController.CharacterAnchor.Face);
                    Toolbox.Instance.clothesDictionary[name] = preset;
                }
                c.outfitController = new CitizenOutfitController();
                c.outfitController.outfits.Add(outfit);
            }
            c.evidenceEntry = new Evidence { evidenceID = "citizen" + CityData.Instance.citizenDirectory.Count, controller = c };
            Toolbox.Instance.evidence[c.evidenceEntry.evidenceID] = c.evidenceEntry;
            CityData.Instance.citizenDirectory.Add(c);
        }
    }

    // The citizens whose name holds the search, by surname then first name.
    public static IEnumerable<Citizen> Named(string search) =>
        CityData.Instance.citizenDirectory.Where(c => c.GetCitizenName().Contains(search ?? "", StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.surName).ThenBy(c => c.firstName);

    // A computer screen of 1280 by 720 with the database app on it: its list, the preview
    // ("DataDisplay"), an on-screen keyboard of keys A to Z and a bottom row, and an Exit button.
    public static DatabaseApp OpenDatabase()
    {
        var screen = Box(null, "ComputerScreen", Vector2.zero, new Vector2(1280f, 720f));
        var root = Box(screen, "DatabaseApp", Vector2.zero, Vector2.zero);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        var app = root.gameObject.AddComponent<DatabaseApp>();
        app.list = Box(root, "List", new Vector2(-320f, 100f), new Vector2(560f, 400f)).gameObject.AddComponent<ComputerOSMultiSelect>();
        Box(root, "DataDisplay", new Vector2(320f, 100f), new Vector2(560f, 400f));
        var kb = Box(root, "OnscreenKeyboard", new Vector2(0f, -250f), new Vector2(640f, 200f));
        string[] rows = { "ABCDEFGHIJ", "KLMNOPQRS", "TUVWXYZ" };
        for (var r = 0; r < rows.Length; r++)
            for (var i = 0; i < rows[r].Length; i++)
            {
                var letter = rows[r][i].ToString();
                Key(kb, letter, new Vector2(-270f + i * 60f, 70f - r * 50f), new Vector2(56f, 44f), () => { app.searchString += letter; app.UpdateSearch(); });
            }
        Key(kb, "SPACE", new Vector2(-120f, -80f), new Vector2(236f, 44f), () => { app.searchString += " "; app.UpdateSearch(); });
        Key(kb, "BACK", new Vector2(120f, -80f), new Vector2(236f, 44f), () =>
        {
            if (app.searchString.Length > 0) app.searchString = app.searchString[..^1];
            app.UpdateSearch();
        });
        Key(root, "Exit", new Vector2(560f, 320f), new Vector2(120f, 40f), () => root.gameObject.SetActive(false));
        return app;
    }

    private static RectTransform Box(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        return rt;
    }

    // A key: a ComputerOSUIComponent with a Button, and a text child.
    private static void Key(Transform parent, string label, Vector2 position, Vector2 size, Action press)
    {
        var rt = Box(parent, label, position, size);
        var key = rt.gameObject.AddComponent<ComputerOSUIComponent>();
        key.button = rt.gameObject.AddComponent<Button>();
        key.button.onClick.AddListener(press);
        var text = Box(rt, "Text", Vector2.zero, Vector2.zero);
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.gameObject.AddComponent<TextMeshProUGUI>().text = label;
    }
}
