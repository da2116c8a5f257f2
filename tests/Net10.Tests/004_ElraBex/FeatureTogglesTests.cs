using Xunit;
using ElraBex.Helper;
using Feature = ElraBex.Helper.FeatureToggles.Feature;

namespace Net10.Tests.Part004;

[Collection("StandIn")]
public class FeatureTogglesTests
{
    /// <summary>
    /// Key names are stored lower-cased on disk. This folder is HKEY_CURRENT_USER\SOFTWARE\Brinovel
    /// Logic\PELLAVIA\FeatureToggles.
    /// </summary>
    private static readonly string[] ToggleKey =
        ["registry", "CurrentUser", "software", "brinovel logic", "pellavia", "featuretoggles", "values.xml"];

    /// <summary>Values and int lists from the registry key, and a watcher.</summary>
    [Fact]
    public void TogglesComeFromTheRegistryAndAreWatched()
    {
        using var home = new StandInFolder();
        home.Write("""
            <values>
              <value name="SecretClicks" type="string">True</value>
              <value name="NumberOfPsapBands" type="string">5</value>
              <value name="ToneLevelStep" type="string">1, 2,3</value>
              <value name="PretendBrinovelModels" type="string">Mic=ModelB, Speakers=ModelC</value>
              <value name="NotAFeature" type="int">1</value>
            </values>
            """, ToggleKey);
        // Toggles are cached, and the reset loads them again from this key.
        FeatureToggles.ResetEnabledFeatures(new RegistryDataStore());

        Assert.True(FeatureToggles.IsFeatureEnabled(Feature.SecretClicks));
        Assert.False(FeatureToggles.IsFeatureEnabled(Feature.Sandbox));
        Assert.Equal(5, FeatureToggles.GetValueInt(Feature.NumberOfPsapBands));
        // Spaces around the commas in "1, 2,3" are ignored.
        Assert.Equal([1, 2, 3], FeatureToggles.GetValueIntList(Feature.ToneLevelStep));
        // "USB Mic Pro" contains "Mic", so the Mic entry applies.
        Assert.Equal("ModelB", FeatureToggles.GetPretendBrinovelModel("USB Mic Pro"));

        using var watcher = FeatureToggles.CreateWatcher(Feature.FakeOrientation);
        var changed = 0;
        // The watcher fires on another thread, so the count uses Interlocked and the test waits
        // for it.
        watcher.ValueChanged += (_, _) => Interlocked.Increment(ref changed);
        FeatureToggles.SetValue(Feature.FakeOrientation, "Faceup");
        StandInFolder.WaitFor(() => changed == 1);
        // Without forceRegRead the cached value from the last reset is returned, and it had no
        // FakeOrientation yet.
        Assert.Null(FeatureToggles.GetValue(Feature.FakeOrientation));
        Assert.Equal("Faceup", FeatureToggles.GetValue(Feature.FakeOrientation, forceRegRead: true));
        Assert.Contains("name=\"FakeOrientation\" type=\"string\">Faceup<", home.Read(ToggleKey));
    }

    /// <summary>With no toggle key, toggles read as unset and a watcher sees the first value set.</summary>
    [Fact]
    public void WatcherWorksBeforeTheToggleKeyExists()
    {
        using var home = new StandInFolder();
        FeatureToggles.ResetEnabledFeatures(new RegistryDataStore());
        Assert.Null(FeatureToggles.GetValue(Feature.FakeContortion, forceRegRead: true));

        using var watcher = FeatureToggles.CreateWatcher(Feature.FakeContortion);
        var changed = 0;
        watcher.ValueChanged += (_, _) => Interlocked.Increment(ref changed);
        FeatureToggles.SetValue(Feature.FakeContortion, "Laptop");
        StandInFolder.WaitFor(() => changed == 1);
        Assert.Equal("Laptop", FeatureToggles.GetValue(Feature.FakeContortion, forceRegRead: true));
    }
}
