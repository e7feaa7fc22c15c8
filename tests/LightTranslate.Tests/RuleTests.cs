/*
 * Unit checks of Engine's string helpers and Lang.IsChinese on small inputs whose answers can be
 * traced by hand.
 */
using System.Collections.Generic;
using LightTranslate;
using Xunit;

/// <summary>The alignment and language rules that translation, pairs and lookups rest on.</summary>
public class RuleTests
{
    [Fact]
    public void OccurrenceCountsOverlappingMatches()
    {
        // "aa" is found at 0 and, overlapping, at 1, so occurrence 1 sits at index 1 and there is
        // no occurrence 2.
        Assert.Equal(1, Engine.Occurrence("aaa", "aa", 1));
        Assert.Equal(-1, Engine.Occurrence("aaa", "aa", 2));
    }

    [Fact]
    public void ResolveOccurrencesMovesRepeatsOnAndDropsAPairWithNoFreeCopy()
    {
        var answer = new Answer
        {
            translation = "切向分量，切向",
            alignments = new List<Pair>
            {
                new Pair { source = "tangential", target = "切向" },
                new Pair { source = "tangential", target = "切向" },
                new Pair { source = "tangential", target = "切向" },
                new Pair { source = "component", target = "" }
            }
        };
        // The source and the translation each hold two copies. The first two pairs take
        // occurrences 0 and 1, the third has no free copy, and the empty-target pair goes too,
        // leaving two.
        Engine.ResolveOccurrences("tangential component, tangential", answer);
        Assert.Equal(2, answer.alignments.Count);
        Assert.Equal(1, answer.alignments[1].sourceOccurrence);
        Assert.Equal(1, answer.alignments[1].targetOccurrence);
    }

    [Fact]
    public void LocationsSkipPastEachHitIgnoringCase()
    {
        // Matching ignores case and resumes past each hit, so "aAaa" gives 0 and 2, not the
        // overlapping 1.
        Assert.Equal(new[] { 0, 2 }, Engine.Locations("aAaa", "aa"));
        Assert.Empty(Engine.Locations("abc", " "));
    }

    [Fact]
    public void IsChineseGivesATieToChinese()
    {
        // "H 的" is a tie and counts as Chinese; more Latin text, or no Chinese at all, does not.
        Assert.True(Lang.IsChinese("H 的"));
        Assert.False(Lang.IsChinese("magnetic 的"  + " field"));
        Assert.False(Lang.IsChinese("H2O"));
    }
}
