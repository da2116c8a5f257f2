using System;
using System.Collections.Generic;
using System.Linq;
using ElraBex.Enums;
using ElraBex.Events;
using ElraBex.Helper;
using ElraBex.Interfaces;
using Microsoft.Extensions.Logging;

namespace ElraBex.Models
{
    /// <summary>
    /// Manages multiple equalizer profiles.
    /// </summary>
    public class EqProfileManager
    {
        private readonly INotifyPsapChanges _psapNotifier;
        private string? _cachedActiveProfileName;

        /// <summary>
        /// Gets the list of available equalizer profiles.
        /// </summary>
        public List<EqProfile> Profiles { get; }

        /// <summary>
        /// Gets the currently active equalizer profile.
        /// </summary>
        public EqProfile? ActiveProfile { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EqProfileManager"/> class.
        /// </summary>
        /// <param name="psapNotifier">Service for notifying state changes.</param>
        /// <param name="profiles">Optional initial list of profiles.</param>
        /// <param name="activeProfile">Optional name of the initial active profile.</param>
        public EqProfileManager(INotifyPsapChanges psapNotifier,
            List<EqProfile>? profiles = null,
            string? activeProfile = null)
        {
            // The caller's list itself is kept, not a copy, so outside changes to it are visible
            // here.
            Profiles = profiles ?? [];
            EqProfile? candidate = null;
            try
            {
                // GetProfile throws for an unknown name; the catch keeps construction from failing
                // and leaves ActiveProfile null.
                candidate = activeProfile is not null ? GetProfile(activeProfile) : null;
            }
            catch (InvalidOperationException)
            {
                candidate = null;
                // The requested name is remembered so that AddProfile makes a profile with this
                // exact name active once it arrives.
                _cachedActiveProfileName = activeProfile;
            }

            ActiveProfile = candidate;
            // The notifier is assigned last, and the constructor never notifies, so no events are
            // raised for the initial state.
            _psapNotifier = psapNotifier;
        }

        /// <summary>
        /// Sets the active profile by name.
        /// </summary>
        /// <param name="selectedProfileName">The name of the profile to set as active.</param>
        /// <param name="forceSetActive">
        ///     A flag to indicate if the profile should be set active or not
        ///     If true, the profile will be set force set as active
        ///     If false, the profile will not be set active is already active and also
        ///     no event notification will be sent out
        /// </param>
        public void SetActive(string? selectedProfileName, bool forceSetActive = false)
        {
            // if the profile is already active, no action needed
            if (!forceSetActive && selectedProfileName?.Equals(ActiveProfile?.Name) is true)
                return;

            var previousProfile = ActiveProfile;
            // A null or empty name clears the active profile. An unknown name throws before
            // ActiveProfile or the cached name changes.
            ActiveProfile = string.IsNullOrEmpty(selectedProfileName) ? null : GetProfile(selectedProfileName);
            _cachedActiveProfileName = null;
            // An event is sent even when clearing, with a null profile and the previous name.
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ActiveProfileChanged, ActiveProfile, previousProfile?.Name);
        }

        /// <summary>
        /// Determines whether the specified profile is the currently active profile.
        /// </summary>
        /// <param name="profile">The profile to check.</param>
        /// <returns>True if the profile is active; otherwise, false.</returns>
        public bool IsActive(EqProfile profile) => ActiveProfile == profile;

        /// <summary>
        /// Adds or updates a profile in the collection.
        /// </summary>
        /// <param name="profile">The profile to add or update.</param>
        public void AddProfile(EqProfile profile)
        {
            // Remove any existing profile with the same name (if exists) before adding
            Profiles.RemoveAll(e => 
            {
                // Replacement and the active-name test below match names case-insensitively,
                // while GetProfile and the cached-name test compare case-sensitively.
                var profileMatched = e.Name.Equals(profile.Name, StringComparison.InvariantCultureIgnoreCase);
                // ProfileDeleted fires from inside the RemoveAll predicate, while the list is
                // still being compacted, so a handler must not modify Profiles.
                RuntimeHelper.ExecuteActionIfCondition(profileMatched, () => NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileDeleted, e));
                return profileMatched;
            });
            // Appended at the end, so a replaced profile loses its position in the list.
            Profiles.Add(profile);
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileAdded, profile);

            // If a profile under the same name was flagged as the active profile, 
            // make the new profile flagged as the active profile as well!
            if (ActiveProfile?.Name.Equals(profile.Name, StringComparison.InvariantCultureIgnoreCase) is true || profile.Name.Equals(_cachedActiveProfileName))
            {
                // The cached name is not cleared here, so a later AddProfile with that same name
                // is made active as well.
                ActiveProfile = profile;
                NotifyProfileChanged(PsapStateChangedEventArgs.Type.ActiveProfileChanged, profile);
            }
        }

        private EqProfile GetProfile(string profileName)
        {
            // Exact, case-sensitive match; the first profile found wins.
            var profile = Profiles.Find(e => e.Name == profileName);

            if (profile == null)
                throw new InvalidOperationException($"Profile '{profileName}' does not exist");

            return profile;
        }
        
        /// <summary>
        /// Renames an existing profile.
        /// </summary>
        /// <param name="oldName">The current name of the profile.</param>
        /// <param name="newName">The new name for the profile.</param>
        public void RenameProfile(string oldName, string newName)
        {
            var profile = GetProfile(oldName);
            // The same object is renamed in place, so an active profile stays active. The old name
            // travels with the event.
            profile.Name = newName;
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileRenamed, profile, oldName);
        }

        /// <summary>
        /// Updates the equalizer bands for a profile.
        /// </summary>
        /// <param name="profileName">The name of the profile to update.</param>
        /// <param name="profileEqBands">The new equalizer bands to set for each channel.</param>
        public void UpdateLevels(string profileName, Dictionary<Channel, List<EqBand>> profileEqBands)
        {
            var profile = GetProfile(profileName);
            // Only channels present in the dictionary are replaced. An empty band list is turned
            // into five random bands by SetBands.
            foreach (var (channel, eqBands) in profileEqBands)
                profile.SetBands(channel, eqBands);

            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileBandsUpdated, profile);
        }

        /// <summary>
        /// Deletes a profile from the collection.
        /// </summary>
        /// <param name="profileName">The name of the profile to delete.</param>
        public void DeleteProfile(string profileName)
        {
            var profile = GetProfile(profileName);
            var isDeletingActiveProfile = profile == ActiveProfile;
            
            Profiles.Remove(profile);
            // Listeners always see ProfileDeleted before the ActiveProfileChanged raised by
            // SetActive below.
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileDeleted, profile);

            // if the deleted profile was the active one, select another profile as active
            if (!isDeletingActiveProfile)
                return;

            // Unlocked profiles are preferred. A locked one is chosen only if no unlocked profile
            // remains. With an empty list, SetActive(null) clears the active profile and still
            // notifies.
            var newActiveProfile = Profiles.FirstOrDefault(p => !p.IsLocked)
                                   ?? Profiles.FirstOrDefault(p => p.IsLocked);
            SetActive(newActiveProfile?.Name, false);
        }

        /// <summary>
        /// Updates the current use case index for a channel in the profile.
        /// </summary>
        public void UpdateUseCaseIndices(string profileName, Channel channel, int index)
        {
            var profile = GetProfile(profileName);
            // Unchanged index: no notification.
            if (profile.UseCaseIndexMap[channel] == index)
                return;
            profile.UseCaseIndexMap[channel] = index;
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileUseCaseIndicesUpdated, profile);
        }

        /// <summary>
        /// Both channels are set with a single notification. Force sends it even when nothing
        /// changed.
        /// </summary>
        public void UpdateUseCaseIndices(string profileName, int leftIndex, int rightIndex, bool force = false)
        {
            var profile = GetProfile(profileName);
            if (!force && profile.UseCaseIndexMap[Channel.Left] == leftIndex && profile.UseCaseIndexMap[Channel.Right] == rightIndex)
                return;
            profile.UseCaseIndexMap[Channel.Left] = leftIndex;
            profile.UseCaseIndexMap[Channel.Right] = rightIndex;
            NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileUseCaseIndicesUpdated, profile);
        }

        private void NotifyProfileChanged(PsapStateChangedEventArgs.Type changeType, EqProfile? profile,
            string? previousProfileName = null)
        {
            // Every change event is built and sent synchronously through here.
            var args = new PsapStateChangedEventArgs(changeType, profile, previousProfileName);
            LogHelper.Logger.LogTrace("saving profile information and notifying for {Reason}", changeType);
            _psapNotifier.Notify(args);
            LogHelper.Logger.LogTrace("completed saving profile information and notifying");       
        }

        /// <summary>
        /// Remove all locked profiles from the collection (used during feature level changes)
        /// </summary>
        public void RemoveLockedProfiles()
        {
            // ToList takes a snapshot, because removing from Profiles while enumerating the lazy
            // Where would throw. ActiveProfile is not changed here.
            foreach (var profile in Profiles.Where(p => p.IsLocked).ToList())
            {
                Profiles.Remove(profile);
                NotifyProfileChanged(PsapStateChangedEventArgs.Type.ProfileDeleted, profile);
            }
        }
    }
}
