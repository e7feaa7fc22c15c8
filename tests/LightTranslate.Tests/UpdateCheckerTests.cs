/*
 * Checks how UpdateChecker reads a release JSON keyed by edition. It is valid only when the named
 * edition has a version. Only a strictly newer version is reported, and the comparison gives false
 * whenever either side does not parse.
 */
using LightTranslate;
using Xunit;

/// <summary>The rules the update check rests on.</summary>
public class UpdateCheckerTests
{
    [Fact]
    public void IsValidNeedsTheEditionWithAVersion()
    {
        Assert.True(UpdateChecker.IsValid("{\"offline\":{\"version\":\"0.8\"}}", "offline"));
        Assert.False(UpdateChecker.IsValid("{\"online\":{\"version\":\"0.8\"}}", "offline"));
        Assert.False(UpdateChecker.IsValid("{\"offline\":{\"display\":\"0.8\"}}", "offline"));
        Assert.False(UpdateChecker.IsValid("not json", "offline"));
    }

    [Fact]
    public void InterpretReportsOnlyANewerVersion()
    {
        Assert.Null(UpdateChecker.Interpret("{\"offline\":{\"version\":\"0.6.9\"}}", "offline", "0.7.0"));
        // "0.7" equals "0.7.0", so no release is reported.
        Assert.Null(UpdateChecker.Interpret("{\"offline\":{\"version\":\"0.7\"}}", "offline", "0.7.0"));
        var release = UpdateChecker.Interpret("{\"offline\":{\"version\":\"0.8\",\"notes\":\"" + new string('n', 130) + "\"}}", "offline", "0.7.0");
        Assert.Equal("0.8", release.Display);
        // Notes over 120 characters are cut to 120 plus an ellipsis. A display field, when
        // present, replaces the version as the shown name.
        Assert.Equal(new string('n', 120) + "…", release.Notes);
        Assert.Equal("0.8 正式版", UpdateChecker.Interpret("{\"offline\":{\"version\":\"0.8\",\"display\":\"0.8 正式版\"}}", "offline", "0.7.0").Display);
    }

    [Fact]
    public void IsNewerIsFalseWhenEitherSideDoesNotParse()
    {
        Assert.True(UpdateChecker.IsNewer("0.8", "0.7.0"));
        // A "-beta" suffix, or a five-part current version, fails to parse, and either failure
        // gives false.
        Assert.False(UpdateChecker.IsNewer("0.8-beta", "0.7.0"));
        Assert.False(UpdateChecker.IsNewer("0.8", "1.2.3.4.5"));
    }
}
