/*
 * Checks the trait rules directly on named citizens from World: how glasses and facial hair are
 * derived, how Match treats a citizen without data, and where the cells go when the preview is
 * small. Only the Match test touches Traits.Chosen, and it clears it afterwards.
 */
using System.Linq;
using SoDCitizenSearch;
using UnityEngine;
using Xunit;
using static World;

// The rules under the jobs.
public class RuleTests
{
    [Fact]
    public void Glasses_ComeFromShortOrFarSight()
    {
        Assert.Equal("yes", Traits.Value(Named("Adam"), "glasses"));
        Assert.Equal("yes", Traits.Value(Named("Boris"), "glasses"));
        Assert.Equal("no", Traits.Value(Named("Alice"), "glasses"));
    }

    [Fact]
    public void FacialHair_ComesFromTheOutfitWhereThereIsOne_ElseFromTheFace()
    {
        // Clothes named beard, moustache or mustache, or a preset covering the face.
        foreach (var name in new[] { "Adam", "Daniel", "Nils", "Umar", "Jack", "Rosa" })
            Assert.Equal("yes", Traits.Value(Named(name), "facialhair"));
        // An outfit without them says no, whatever the face has.
        Assert.Equal("no", Traits.Value(Named("Boris"), "facialhair"));
        // No outfit data: the facial features decide.
        Assert.Equal("yes", Traits.Value(Named("Henry"), "facialhair"));
        Assert.Equal("yes", Traits.Value(Named("Paul"), "facialhair"));
        Assert.Equal("no", Traits.Value(Named("Edith"), "facialhair"));
    }

    [Fact]
    public void Match_LeavesOutACitizenLackingWhatATraitReads()
    {
        Reset();
        // With nothing chosen, even an empty citizen matches.
        Assert.True(Traits.Match(new Citizen()));
        Traits.Chosen["height"] = "tall";
        // Once a trait is chosen, a citizen without the data it reads fails.
        Assert.False(Traits.Match(new Citizen()));
        Assert.True(Traits.Match(Named("Adam")));
        Traits.Chosen.Clear();
    }

    [Fact]
    public void WithoutALargePreview_TheCellsCoverTheKeyboard()
    {
        var other = Game.OpenDatabase();
        // A 100 by 100 preview is too small to hold the panel.
        Find<RectTransform>(other, "DataDisplay").sizeDelta = new Vector2(100f, 100f);
        other.UpdateSearch();
        Find<ComputerOSUIComponent>(other, "CitizenSearchToggle").OnLeftClick();
        var keyboard = Find<RectTransform>(other, "OnscreenKeyboard");
        var shown = Texts(keyboard);
        // The screen is hidden before the asserts, so a failure still leaves it off.
        other.transform.parent.gameObject.SetActive(false);
        // On the keyboard, each cell reads "LABEL: VALUE" on one line, ending with KEYS.
        Assert.Equal("SEX: ANY", shown.First());
        Assert.Equal("KEYS", shown.Last());
        Assert.DoesNotContain("A", shown);
        // In this layout the preview stays visible.
        Assert.True(Find<RectTransform>(other, "DataDisplay").gameObject.activeSelf);
    }
}
