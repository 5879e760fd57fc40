/*
 * Drives the citizen search end to end. Each test resets the shared world from World, replays
 * scripted commands through Run, and checks the panel's cells, Traits.Chosen and the citizens
 * Shown. Traits.Chosen, the Plugin settings and App are shared across tests, so most tests begin
 * with Reset and put back any setting they change. One test starts a separate dotnet host with
 * --rework and asserts on its console output instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using SoDCitizenSearch;
using UnityEngine;
using Xunit;
using static World;

// One test a job of shared/JOBS.md, through Plugin.Load's patches on the stand-ins' layout.
public class JobTests
{
    /// <summary>
    /// The expected lists are built with this same predicate, so they follow the rule the filter is
    /// meant to apply.
    /// </summary>
    private static readonly Func<Citizen, bool> Male = c => c.gender == Human.Gender.male;

    [Fact]
    public void Load_WritesTheSettingsAndPatchesTheGame()
    {
        // This test calls no Reset: it checks the log and config written by the one plugin load.
        Assert.Contains("[Info   :Citizen Database Search] Citizen Database Search 1.1.6 loaded", LoadLog);
        Assert.Matches(@"\[Search\][^\[]*Mode = Open", LoadConfig);
        Assert.Matches(@"\[Database\][^\[]*LinkFingerprints = True", LoadConfig);
        // Each of these four methods must carry a postfix owned by the plugin's Harmony id, and
        // Contains fails for the first one that lacks it.
        foreach (var m in new[] { AccessTools.Method(typeof(DatabaseApp), "UpdateSearch"), AccessTools.Method(typeof(ComputerOSMultiSelect), "NextPage"),
                                  AccessTools.Method(typeof(ComputerOSUIComponent), "OnLeftClick"), AccessTools.Method(typeof(DatabaseApp), "Update") })
            Assert.Contains("alnotra.sod.citizensearch", Harmony.GetPatchInfo(m).Postfixes.Select(p => p.owner));
        // After a plain load with no rework present, the scene holds no Poller.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Poller>());
    }

    [Fact]
    public void TraitsPanel_OpensOverThePreview_BesideExit()
    {
        Reset();
        Run("click traits", "click sex");
        var exit = Find<RectTransform>(App, "Exit");
        var toggle = Find<RectTransform>(App, "CitizenSearchToggle");
        // The toggle sits left of Exit by 1.08 Exit widths. For example, Exit at x=500 with width
        // 100 puts the toggle at x=392, compared to 3 decimal places.
        Assert.Equal(exit.anchoredPosition.x - exit.rect.width * 1.08f, toggle.anchoredPosition.x, 3);
        Assert.Equal(exit.anchoredPosition.y, toggle.anchoredPosition.y);
        // While the panel is open, the preview is hidden.
        Assert.False(Find<RectTransform>(App, "DataDisplay").gameObject.activeSelf);
        // SkipWhile starts the comparison at the first "Done" text, so only the panel's rows and
        // buttons are compared, in their order.
        Assert.Equal(new[] { "Done", "SEX MALE", "HEIGHT ANY", "BUILD ANY", "EYES ANY", "HAIR ANY", "STYLE ANY", "BLOOD ANY", "AGE ANY",
                             "GLASSES ANY", "FACIAL HAIR ANY", "SHOES ANY", "FROM CASE", "CLEAR", "DONE" }, Texts(App).SkipWhile(t => t != "Done"));
        // With the city as loaded, the shoe sizes present run from 5 to 12.
        Assert.Equal(new[] { "5", "6", "7", "8", "9", "10", "11", "12" }, Traits.All.Single(t => t.label == "SHOES").values);
        // Read again once the city has changed, the shoe row holds the sizes of who lives there now.
        var sized = City[0].descriptors;
        var size = sized.shoeSize;
        // The size is raised to 13 only long enough to read the row again, and is put back below
        // so later tests see the city unchanged.
        sized.shoeSize = 13;
        Assert.Contains("13", Traits.All.Single(t => t.label == "SHOES").values);
        sized.shoeSize = size;
        // The cloned cells type no letter, and the toggle cloned from Exit does not exit.
        Assert.Equal("", App.searchString);
        Assert.True(App.gameObject.activeInHierarchy);

        Run("click done");
        // The asterisk marks that traits are still chosen after the panel closes.
        Assert.Equal("Traits*", Find<RectTransform>(App, "CitizenSearchToggle").GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
        Assert.True(Find<RectTransform>(App, "DataDisplay").gameObject.activeSelf);
        // Once the choices are cleared, the label loses its asterisk.
        Run("click traits", "click clear", "click done");
        Assert.Contains("Traits", Texts(App));
    }

    [Fact]
    public void OpenMode_CyclesEachTrait_AndFiltersTheSearch()
    {
        Reset();
        Run("click traits", "click sex");
        Assert.Equal("SEX\nMALE", Cell("SEX"));
        // With no name search, the first page is the first PerPage males in list order.
        Assert.Equal(Listed(Male).Take(ComputerOSMultiSelect.PerPage), Shown);
        Run("click sex");
        Assert.Equal("SEX\nFEMALE", Cell("SEX"));
        // Four clicks in all bring SEX back to ANY, so the cycle holds one more value after
        // FEMALE.
        Run("click sex", "click sex");
        Assert.Equal("SEX\nANY", Cell("SEX"));
        // Choosing ANY removes the key rather than storing it.
        Assert.Empty(Traits.Chosen);

        // A longer name search keeps the game's results that have the traits.
        Reset();
        Run("search an", "click traits", "click sex");
        // There is no Take here: the filtered results of the "an" search are compared whole.
        Assert.Equal(Listed(c => Male(c) && c.GetCitizenName().Contains("an", StringComparison.OrdinalIgnoreCase)), Shown);
        // One letter counts as no name search: the whole city.
        Reset();
        Run("search z", "click traits", "click sex");
        Assert.Equal(Listed(Male).Take(ComputerOSMultiSelect.PerPage), Shown);
    }

    [Fact]
    public void DetectiveMode_PicksOnlyWhatTheCaseGives()
    {
        Reset();
        // The mode is set in code, without going through the config file.
        Plugin.Mode.Value = SearchMode.Detective;
        // Case 3 gives only gender and build, so height has no clue and its click changes nothing.
        Run("case 3 gender build", "click traits", "click height", "click sex");
        Assert.Equal("HEIGHT\nNO CLUE", Cell("HEIGHT"));
        Assert.Equal("SEX\nMALE", Cell("SEX"));
        // A cell showing NO CLUE adds no key.
        Assert.Equal(new[] { "sex" }, Traits.Chosen.Keys);
        Run("click sex");
        Assert.Equal("SEX\nANY", Cell("SEX"));
    }

    [Fact]
    public void FromCase_TakesTheRichestUnnamedUnpicturedProfile()
    {
        Reset();
        // Case 1 has a name and case 10 a photo, so neither is used. Case 5 gives two fields and
        // cases 9 and 6 give seven each, so the traits come from one of those two.
        Run("case 1 name gender height build eyeColour hairColour bloodType shoeSize age",
            "case 5 gender heightMark",
            "case 9 gender hairColour bloodType shoeSize ageMark consBeard consAffliction",
            "case 6 gender hairColour bloodType shoeSize ageMark consBeard consAffliction",
            "case 10 photo gender height build eyeColour hairColour bloodType shoeSize age consAffliction",
            "click traits", "click from case");
        var henry = new Dictionary<string, string>
        {
            ["sex"] = "male", ["hair"] = "white", ["style"] = "bald", ["blood"] = "Opos", ["shoes"] = "11",
            ["age"] = "old", ["facialhair"] = "yes", ["glasses"] = "no",
        };
        // Both sides are sorted by key, so the order of dictionary entries does not matter.
        Assert.Equal(henry.OrderBy(k => k.Key), Traits.Chosen.OrderBy(k => k.Key));
        // The chosen traits are enough to leave one citizen.
        Assert.Equal(new[] { "Ivanov, Henry" }, Shown);
    }

    [Fact]
    public void Clear_DropsEveryChoice_AndTheGamesListComesBack()
    {
        Reset();
        // Sex and hair are chosen while the "an" search is active, then cleared.
        Run("search an", "click traits", "click sex", "click hair", "click clear");
        Assert.Empty(Traits.Chosen);
        Assert.Equal("SEX\nANY", Cell("SEX"));
        Assert.Equal(Listed(c => c.GetCitizenName().Contains("an", StringComparison.OrdinalIgnoreCase)).Take(ComputerOSMultiSelect.PerPage), Shown);
    }

    [Fact]
    public void NextPage_DropsWhatTheTraitsRuleOut()
    {
        Reset();
        // The trait is set directly, with no panel open.
        Traits.Chosen["sex"] = "female";
        Run("page");
        // Paging past the first PerPage females shows the rest of them.
        Assert.Equal(Listed(c => c.gender == Human.Gender.female).Skip(ComputerOSMultiSelect.PerPage), Shown);
        // The whole option list is filtered, not just the visible page.
        Assert.All(App.list.allOptions, o => Assert.Equal(Human.Gender.female, o.human.gender));
    }

    [Fact]
    public void Rework_ThePollerFiltersItsList()
    {
        // A fresh working directory keeps the host's config and log away from the test's own, and
        // it is deleted afterwards.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" --rework")
        { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
        using var host = Process.Start(start);
        host.StandardInput.Write("search a\nclick traits\nclick sex\nselect 1\n");
        // Closing input gives the host end of file after the four commands. Reading all output
        // before WaitForExit keeps a full pipe from blocking both sides.
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Directory.Delete(dir, true);

        var withA = Listed(c => c.GetCitizenName().Contains("a", StringComparison.OrdinalIgnoreCase));
        var males = Listed(c => Male(c) && c.GetCitizenName().Contains("a", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("[SEARCH] Government Database Rework installed, filtering its list", output);
        // The count reads as males within the "a" results, out of all "a" results.
        Assert.Contains($"[SEARCH] rework \"a\" + sex=male: {males.Length} of {withA.Length}", output);
        Assert.Contains($"search line: \"a\", {males.Length} citizens", output);
        // "1/2" means the filtered list spans two pages.
        Assert.Contains($"page 1/2: {string.Join("; ", males.Take(ComputerOSMultiSelect.PerPage))}", output);
        Assert.Contains("record opened: Boris Abbott's prints (letter 0)", output);
    }

    [Fact]
    public void SelectingACitizen_LinksTheirPrints()
    {
        Reset();
        // The letter counter starts at 3, and Zoe already holds letter 7.
        GameplayController.Instance.printsLetterLoop = 3;
        Named("Zoe").fingerprintLoop = 7;
        // Boris receives the next letter (3) and the counter moves on to 4. Zoe keeps 7, and the
        // counter does not move for her.
        Run("select 1", "select 2");
        Assert.Equal(3, Named("Boris").fingerprintLoop);
        Assert.Equal(7, Named("Zoe").fingerprintLoop);
        Assert.Equal(4, GameplayController.Instance.printsLetterLoop);
        // Boris's name entry is merged with his fingerprints.
        Assert.Contains((Evidence.DataKey.name, Evidence.DataKey.fingerprints), Named("Boris").evidenceEntry.merged);

        // With linking off, Adam keeps -1 and nothing is merged.
        Plugin.LinkPrints.Value = false;
        Run("select 3");
        Assert.Equal(-1, Named("Adam").fingerprintLoop);
        Assert.Empty(Named("Adam").evidenceEntry.merged);
    }

    [Fact]
    public void EditedSettings_AreReadWhilePlaying()
    {
        Reset();
        const string path = "BepInEx/config/alnotra.sod.citizensearch.cfg";
        // The file is edited on disk, and "wait 3" gives the change time to be picked up while
        // playing.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Mode = Open", "Mode = Detective"));
        var output = Run("wait 3", "click traits", "click sex");
        // The mode is put back before the asserts, so a failing assert cannot leave Detective set
        // for later tests.
        Plugin.Mode.Value = SearchMode.Open;
        Assert.Contains("[CONFIG] settings changed while playing: Search/Mode", output);
        // No case was given, so in Detective mode SEX has no clue.
        Assert.Equal("SEX\nNO CLUE", Cell("SEX"));
        Assert.Empty(Traits.Chosen);
    }

    [Fact]
    public void ReworkHooks_RunACellsAction_AndAttachThePanel()
    {
        Reset();
        Run("click traits");
        // The hook is called directly on the SEX cell, as the rework would call it.
        ClickPatch.FromRework(Find<ComputerOSUIComponent>(App, "CitizenSearchSEX"));
        Assert.Equal("male", Traits.Chosen["sex"]);

        var screen = App.transform.parent.gameObject;
        var other = Game.OpenDatabase();
        // Both screens are hidden while 0.3 seconds of frames run.
        screen.SetActive(false);
        other.transform.parent.gameObject.SetActive(false);
        FrameLoop.Run(0.3f);
        AttachPatch.FromRework(other);
        screen.SetActive(true);
        // Passing true includes inactive children, so the toggle is found even if it is not shown.
        Assert.Contains(other.GetComponentsInChildren<RectTransform>(true), t => t.name == "CitizenSearchToggle");
    }
}
