using Xunit;
using System.Collections.Specialized;
using ElraBex.Helper;
using ElraBex.Models;
using IniParser.Parser;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Windows.System;
using Feature = ElraBex.Helper.FeatureToggles.Feature;

namespace Net10.Tests.Part004;

[Collection("StandIn")]
public class HelperTests
{
    /// <summary>Data store, JSON, dictionary compare, math, files and hashes, INI.</summary>
    [Fact]
    public async Task DataAndFileHelpers()
    {
        using var home = new StandInFolder();
        var store = new RegistryDataStore();
        using (var created = store.CreateKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Contoso\Test", true)!)
        {
            created.SetValue("Count", 5);
            created.SetValue("Name", "x");
        }

        var entry = store.OpenKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Contoso\Test", true)!;
        Assert.Equal(5, entry.GetValue("Count"));
        entry.DeleteValue("Name");
        Assert.Equal(["Count"], entry.GetValueNames());
        entry.DeleteKey(true);
        // The key is gone once DeleteKey(true) has removed it with its values.
        Assert.Null(store.OpenKey(@"SOFTWARE\Contoso\Test"));

        var json = await JsonHelper.StringifyAsync(new Dictionary<string, int[]> { ["a"] = [1, 2] });
        Assert.True(DictionaryHelper.Equals(JsonHelper.ToObject<Dictionary<string, int[]>>(json),
            new Dictionary<string, int[]> { ["a"] = [1, 2] }));

        var words = MathHelper.SamplesToDspWords([0x1234, 0xABCD, 0x5678]);
        // Three 16-bit samples pack into two 24-bit words. Word 0 holds 0x1234 plus the low byte
        // 0xCD of the second sample. Word 1 holds its high byte 0xAB plus 0x5678 shifted up 8
        // bits.
        Assert.Equal([0x00CD1234u, 0x005678ABu], words);
        Assert.Equal([0x1234, 0xABCD, 0x5678], MathHelper.DspWordsToSamples(words));
        Assert.Equal((1, 9), MathHelper.GetMinMax([5, 1, 9]));

        home.Write("Key = value\n", "a", "same.txt");
        home.Write("Key = value\n", "b", "same.txt");
        // Equal content in two files still hashes differently, so the hash depends on more than
        // the bytes.
        Assert.NotEqual(FileHelper.GetFileHash(home.PathOf("a", "same.txt")), FileHelper.GetFileHash(home.PathOf("b", "same.txt")));
        // With the flag true, "Key = value" matches "key=v": case and spaces are ignored.
        Assert.True(FileHelper.SearchForLineStartingWith(home.PathOf("a", "same.txt"), "key=v", true));
        // The space becomes '-' and the NUL is dropped.
        Assert.Equal("my-file.txt", FileHelper.SanitizeFilename("my file\0.txt"));

        var ini = new IniDataParser().Parse("[UseCase]\nApps = teams\n");
        Assert.Equal("teams", ini.Sections.GetSectionData("UseCase").GetValueOfFirstKey("Apps"));
    }

    /// <summary>Debug info, property accessor, debouncer, batch collection, bookend executor,
    /// interaction suppressor, fixed-size queue, page data builder.</summary>
    [Fact]
    public void StateAndTimingHelpers()
    {
        using var home = new StandInFolder();
        FeatureToggles.ResetEnabledFeatures(new RegistryDataStore(),
            new() { [Feature.SecretClicks] = "true", [Feature.FakeActivationKind] = "Friday" });
        var wasDebug = DebugHelper.Instance.IsDebug;
        // Alt+Shift alone does not toggle; Ctrl must be held too. SecretClicks is enabled above.
        DebugHelper.ToggleDebugIfSecretKeysPressed(VirtualKeyModifiers.Menu | VirtualKeyModifiers.Shift);
        Assert.Equal(wasDebug, DebugHelper.Instance.IsDebug);
        DebugHelper.ToggleDebugIfSecretKeysPressed(VirtualKeyModifiers.Menu | VirtualKeyModifiers.Shift | VirtualKeyModifiers.Control);
        Assert.Equal(!wasDebug, DebugHelper.Instance.IsDebug);

        var day = DayOfWeek.Monday;
        // "Friday" is parsed into the DayOfWeek, and the toggle is then marked acknowledged in the
        // registry.
        Assert.True(FeatureToggles.SetPropertyFromFeatureToggle(new PropertyAccessor<DayOfWeek>(d => day = d, () => day), Feature.FakeActivationKind));
        Assert.Equal(DayOfWeek.Friday, day);
        using (var toggles = new RegistryDataStore().OpenKey(@"HKEY_CURRENT_USER\SOFTWARE\Brinovel Logic\PELLAVIA\FeatureToggles")!)
        {
            Assert.Equal("True", toggles.GetValue("FakeActivationKindAcknowledged"));
        }

        var runs = new List<bool>();
        using (var debouncer = new ActionDebouncer(50, forced => runs.Add(forced)))
        {
            debouncer.Queue();
            debouncer.Queue();
            debouncer.WaitUntilActionRuns();
        }

        // Two calls queued within 50 ms run the action once, not forced.
        Assert.Equal([false], runs);

        var collection = new BatchObservableCollection<int>();
        var events = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (_, e) => events.Add(e.Action);
        collection.AddRange([1, 2, 3]);
        // AddRange raises one Reset instead of one Add per item.
        Assert.Equal([NotifyCollectionChangedAction.Reset], events);

        var order = new List<string>();
        var suppressor = new InteractionSuppressor();
        using (new BookendExecutor(() => order.Add("pre"), () => order.Add("post")))
        {
            // Nested suppression stays on inside and turns off only when the outer call ends.
            suppressor.SuppressInteraction(() => suppressor.SuppressInteraction(() => order.Add($"inner {suppressor.Suppressed}")));
        }

        Assert.Equal(["pre", "inner True", "post"], order);
        Assert.False(suppressor.Suppressed);

        var queue = new FixedSizeQueue<int>(3);
        queue.EnqueueRange([1, 2, 3, 4, 5]);
        // With capacity 3, only the last three items remain.
        Assert.Equal([3, 4, 5], queue.Items);

        var page = new NavigablePageData.Builder("tag", "Home", typeof(HelperTests)).WithPayload("p").Build();
        var renamed = 0;
        page.PageDataUpdated += (_, _) => renamed++;
        // Setting the name it already has raises no event.
        page.PageName = "Home";
        page.PageName = "Settings";
        Assert.Equal(1, renamed);
    }

    /// <summary>An exception thrown by a state's action reaches the log with the state's name.</summary>
    [Fact]
    public async Task StateExecutorLogsTheExceptionOfAState()
    {
        using var home = new StandInFolder();
        home.Set("Logging__RotatingFile__RootPath", home.PathOf("logs"));
        try
        {
            HostHelper.Initialize((context, services) =>
                services.AddLogging(builder => LogHelper.CustomizeLogging(builder, context, LogLevel.Warning)));
            // The exception still reaches the caller after it is logged.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new StateExecutor<string>(
                [new("Broken", _ => throw new InvalidOperationException("Malformed IP"), false)]).RunAsync());
        }
        finally
        {
            // The mock logger is restored even on failure, so the host's logger does not reach
            // later tests.
            LogHelper.UseMockLogger();
        }

        // The log folder must hold exactly one file.
        var log = home.Read("logs", Path.GetFileName(Assert.Single(Directory.GetFiles(home.PathOf("logs")))));
        Assert.Contains("Broken", log);
        Assert.Contains("Malformed IP", log);
    }
}
