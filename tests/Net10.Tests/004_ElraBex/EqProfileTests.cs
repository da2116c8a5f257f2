using Xunit;
using ElraBex.Enums;
using ElraBex.Events;
using ElraBex.Helper;
using ElraBex.Interfaces;
using ElraBex.Models;
using Microsoft.Extensions.Options;
using ChangeType = ElraBex.Events.PsapStateChangedEventArgs.Type;

namespace Net10.Tests.Part004;

[Collection("StandIn")]
public class EqProfileTests
{
    /// <summary>What the app does on each change: saves the profiles and the active name.</summary>
    private sealed class SavingNotifier(ILocalSettingsService settings) : INotifyPsapChanges
    {
        public EqProfileManager? Manager { get; set; }
        public List<ChangeType> Changes { get; } = [];

        public void Notify(PsapStateChangedEventArgs args)
        {
            Changes.Add(args.ChangeType);
            // Manager must be set before the first change. The constructor is called before it is
            // set, so building the manager must not notify.
            settings.SaveSettings("Profiles", Manager!.Profiles);
            settings.SaveSettings("ActiveProfile", Manager.ActiveProfile?.Name);
        }
    }

    private static LocalSettingsService NewSettings() =>
        new(new FileService(), Options.Create(new LocalSettingsOptions { LocalSettingsFile = "Psap.json" }));

    /// <summary>Profile changes are notified and persisted through the local settings service.</summary>
    [Fact]
    public void ProfileChangesArePersistedThroughLocalSettings()
    {
        using var home = new StandInFolder();
        var notifier = new SavingNotifier(NewSettings());
        var manager = new EqProfileManager(notifier, activeProfile: "Mine");
        notifier.Manager = manager;

        manager.AddProfile(new EqProfile { Name = "Mine" });
        manager.AddProfile(new EqProfile { Name = "Locked", IsLocked = true });
        manager.UpdateLevels("Mine", new() { [Channel.Left] = [new EqBand(1000, 3)] });
        manager.UpdateUseCaseIndices("Mine", 2, 3);
        manager.RenameProfile("Mine", "Renamed");
        manager.SetActive("Locked");
        manager.DeleteProfile("Locked");

        // The first AddProfile also gives ActiveProfileChanged because "Mine" is the name passed
        // as active. Deleting the active "Locked" profile ends with ActiveProfileChanged.
        Assert.Equal([ChangeType.ProfileAdded, ChangeType.ActiveProfileChanged, ChangeType.ProfileAdded,
            ChangeType.ProfileBandsUpdated, ChangeType.ProfileUseCaseIndicesUpdated, ChangeType.ProfileRenamed,
            ChangeType.ActiveProfileChanged, ChangeType.ProfileDeleted, ChangeType.ActiveProfileChanged], notifier.Changes);
        // The file goes under local app data (XDG_DATA_HOME, the "appdata" folder), then the
        // company and the assembly name.
        Assert.True(File.Exists(home.PathOf("appdata", "Brinovel Logic", LogHelper.AssemblyName, "Psap.json")));

        // A new service reads from disk, so these checks prove the changes were saved and are not
        // just in memory.
        var saved = NewSettings();
        var profile = Assert.Single(saved.ReadSettings<List<EqProfile>>("Profiles"));
        Assert.Equal("Renamed", profile.Name);
        // The bands set before the rename stay with the profile under its new name.
        Assert.Equal(3, Assert.Single(profile.EqBands[Channel.Left]).Level);
        // UpdateUseCaseIndices(name, 2, 3) maps to Left = 2 and Right = 3.
        Assert.Equal(2, profile.UseCaseIndexMap[Channel.Left]);
        Assert.Equal(3, profile.UseCaseIndexMap[Channel.Right]);
        // After "Locked" is deleted, the active profile is the remaining one, saved under its new
        // name.
        Assert.Equal("Renamed", saved.ReadSettings<string>("ActiveProfile"));
    }

    /// <summary>A profile added under the active name in other letter case replaces it and becomes active.</summary>
    [Fact]
    public void ReplacingTheActiveProfileInOtherCaseKeepsItActive()
    {
        using var home = new StandInFolder();
        var notifier = new SavingNotifier(NewSettings());
        notifier.Manager = new EqProfileManager(notifier, [new EqProfile { Name = "Mine" }], "Mine");

        var replacement = new EqProfile { Name = "MINE" };
        notifier.Manager.AddProfile(replacement);

        Assert.Same(replacement, Assert.Single(notifier.Manager.Profiles));
        Assert.Same(replacement, notifier.Manager.ActiveProfile);
    }

    /// <summary>A transient store can be made before its local app data folder exists.</summary>
    [Fact]
    public void TransientSettingsStartWithoutTheirFolder()
    {
        using var home = new StandInFolder();
        var settings = new LocalSettingsService(new FileService(),
            Options.Create(new LocalSettingsOptions { LocalSettingsFile = "Psap.json", IsTransient = true }));

        settings.SaveSettings("ActiveProfile", "Mine");
        // A value saved by the transient store is read back through a normal store on the same
        // file.
        Assert.Equal("Mine", NewSettings().ReadSettings<string>("ActiveProfile"));
    }
}
