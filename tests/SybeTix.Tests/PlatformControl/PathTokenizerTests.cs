/*
 * Checks how a machine path becomes a shareable form built on environment-variable tokens, which
 * segments hold that form back for review, and how placing wildcards releases it.
 */
using BRITEZA.PlatformControl.AutoPilot;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class PathTokenizerTests
{
    /// <summary>
    /// One set of roots, built from a single user profile folder, serves every case, so the
    /// expected token forms stay fixed.
    /// </summary>
    private static readonly MachinePathTokenRoots Roots = new(@"C:\Users\alice");

    [Fact]
    public void PathUnderAKnownRootRoundTripsToItsTokenForm()
    {
        var r = PathTokenizer.Tokenize(@"C:\Users\alice\AppData\Local\Studio\Game\settings.ini", 0, null, Roots, null);
        Assert.Equal(PathTokenizeStatus.Success, r.Status);
        Assert.Equal(@"%LOCALAPPDATA%\Studio\Game\settings.ini", r.TokenPath);
        // Expanding the token form again gives back the resolved path exactly.
        Assert.Equal(r.ResolvedPath, r.ExpandedPath);
    }

    [Fact]
    public void PerUserSegmentNeedsReviewAndWildcardPlacementMakesItShareable()
    {
        var r = PathTokenizer.Tokenize(@"C:\Users\alice\Documents\My Games\Game\76561198000000001\cfg.ini", 0, null, Roots, null);
        Assert.Equal(PathTokenizeStatus.NeedsReview, r.Status);
        Assert.Null(r.TokenPath);
        // Position 7 is counted from 1 over the eight segments, drive included, and the token form
        // stays withheld while that segment stands.
        Assert.Equal(("76561198000000001", 7, "steamid64"), (r.FlaggedSegment, r.FlaggedSegmentPosition, r.FlaggedSegments[0].ShapeClass));
        Assert.Equal(8, r.SegmentCount);

        // Wildcard placement swaps the flagged segment for * and yields the shareable token path.
        var placed = PathTokenizer.PlaceWildcards(r, 0, Roots, null);
        Assert.True(placed.IsSuccess);
        Assert.Equal(@"%USERPROFILE%\Documents\My Games\Game\*\cfg.ini", placed.TokenPath);
    }

    [Fact]
    public void KnownIdAndTheGamesOwnAppIdAreToldApart()
    {
        // The segment equal to the passed app id is not flagged; only the one listed as known is.
        var r = PathTokenizer.Tokenize(@"C:\Users\alice\AppData\Roaming\Game\1245620\40000001\save.cfg", 1245620, new[] { "40000001" }, Roots, null);
        Assert.Equal(PathTokenizeStatus.NeedsReview, r.Status);
        Assert.Single(r.FlaggedSegments);
        Assert.Equal("known", r.FlaggedSegments[0].ShapeClass);
    }

    [Fact]
    public void PathOutsideTheRootsNeedsReviewWithNoFlaggedSegment()
    {
        var r = PathTokenizer.Tokenize(@"D:\Games\Game\cfg.ini", 0, null, Roots, null);
        Assert.Equal(PathTokenizeStatus.NeedsReview, r.Status);
        Assert.Empty(r.FlaggedSegments);
        // With no root to anchor it, there is no token form to withhold either.
        Assert.Null(r.WithheldTokenPath);
    }

    [Fact]
    public void TokenFormThatDoesNotExpandBackIsRoundTripFailed()
    {
        // A literal token inside the path expands into a second root on the way back.
        var r = PathTokenizer.Tokenize(@"C:\Users\alice\AppData\Local\Game\%APPDATA%\cfg.ini", 0, null, Roots, null);
        Assert.Equal(PathTokenizeStatus.RoundTripFailed, r.Status);
        Assert.NotEqual(r.ResolvedPath, r.ExpandedPath);
    }
}
