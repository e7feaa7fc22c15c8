using System.Collections.Generic;
using LightTranslate;
using Xunit;

public class RuleTests
{
    [Fact]
    public void OccurrenceCountsOverlappingMatches()
    {
        Assert.Equal(1, Engine.Occurrence("aaa", "aa", 1));
    }
}
