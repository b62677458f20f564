/*
 * Opens a STEP plate with a hole through StepPartModel.OpenAsync over a geometry client, checks
 * its body, faces, areas and volume, and checks that the reader's errors arrive as GeoProblem
 * codes.
 */
using Calsavel.Geo;

namespace Calsavel.Tests;

/// <summary>Job 6's ground: a STEP part read through GeoClient and StepPartModel.</summary>
public class GeometryReaderTests
{
    public GeometryReaderTests() => TestEnv.Init();

    [Fact]
    public async Task BoxWithHoleOpensAsOneBodyWithItsFacesAreasAndVolume()
    {
        var path = TestEnv.Step("plate", TestEnv.BoxWithHole);
        using var geo = TestEnv.Geo();
        var part = await StepPartModel.OpenAsync(geo, path);

        var body = Assert.Single(part.Bodies);
        Assert.True(body.Solid);
        // Seven faces, exactly one of them a cylinder.
        Assert.Equal(7, part.Faces(body.Id).Count);
        // 100·50·20 = 100000 mm³ less a radius-5, 20 mm cylinder (π·25·20 ≈ 1570.8) gives ≈ 98429
        // mm³, checked to whole units.
        Assert.Equal(100 * 50 * 20 - Math.PI * 25 * 20, body.VolumeMm3, 0);
        // Max minus min per axis, rounded to 3 places, is the box's 100 × 50 × 20 extent.
        Assert.Equal(new[] { 100.0, 50, 20 }, body.MaxMm!.Zip(body.MinMm!, (a, b) => Math.Round(a - b, 3)).ToArray());
        var hole = Assert.Single(part.Faces(body.Id), f => f.Kind == "cylinder");
        Assert.Equal(2 * Math.PI * 5 * 20, hole.AreaMm2, 1);
        Assert.Equal(5, hole.RadiusMm!.Value, 3);
    }

    [Fact]
    public async Task MissingFileAndNoOpenPartGiveTheReadersProblems()
    {
        using var geo = TestEnv.Geo();
        // Asking for faces before any part is open gives no_part.
        var noPart = await Assert.ThrowsAsync<GeoProblem>(() => geo.CallAsync("faces"));
        Assert.Equal("no_part", noPart.Code);
        var missing = await Assert.ThrowsAsync<GeoProblem>(() => StepPartModel.OpenAsync(geo, Path.Combine(TestEnv.Home, "nothing.step")));
        Assert.False(string.IsNullOrEmpty(missing.Code));
        // A missing file gives its own code, not no_part.
        Assert.NotEqual("no_part", missing.Code);
    }
}
