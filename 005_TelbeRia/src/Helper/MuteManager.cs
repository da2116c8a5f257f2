using System.Diagnostics;
using ElraBex.Helper;
using ElraBex.JackRetask;
using ElraBex.Models;
using TelbeRia.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace TelbeRia.Helper;

/// <summary>
/// Mutes sessions before a jack retask and restores them afterwards; MutedPids carries state
/// between MuteSessions and UnmuteSessions, so one instance must see both calls in order.
/// </summary>
public class MuteManager(ICLMMDeviceEnumerator deviceEnumerator)
{
    private const int SEARCH_TIMEOUT = 5000;
    private const int SESSION_REACTIVATION_TIME = 10000;
    private const int YIELD_TIME = 100;
    
    private static readonly Dictionary<eAudioJackType, EndpointFormFactor> _jackTypeToFormFactorMap = new()
    {
        { eAudioJackType.Speaker, EndpointFormFactor.Speakers },
        { eAudioJackType.Headphone, EndpointFormFactor.Headphones },
        { eAudioJackType.LineOut, EndpointFormFactor.LineLevel }
    };

    private ICLMMDeviceEnumerator DeviceEnumerator { get; } = deviceEnumerator;
    private HashSet<uint> MutedPids { get; set; } = [];
    
    public void MuteSessions(eAudioJackType oldJack, eAudioJackType newJack)
    {
        if (!FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.EnableMuteUnmute))
        {
            return;
        }

        // Cleared first so an early return can't leave PIDs from an earlier retask to be unmuted
        // later.
        MutedPids.Clear();
        
        //we're looking for to-Brinovel
        if (!IsJackPlayback(oldJack) || !IsJackPlayback(newJack))
        {
            return;
        }
        
        // Get all active audio render devices
        var allDevices = DeviceEnumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

        // The first playback check guarantees oldJack is in the map, so this lookup never falls
        // back to the default form factor.
        _jackTypeToFormFactorMap.TryGetValue(oldJack, out var oldJackFormFactor);
        
        // allDevices is enumerated again by the foreach below, so the enumerator is queried twice.
        var oldDevice = allDevices
            .FirstOrDefault(device => IsDeviceBrinovelFormFactor(device, oldJackFormFactor, DeviceEnumerator));
        
        // if we can't find a match to retask to, something is wrong, exit & do nothing
        if (oldDevice == null)
        {
            return;
        }
        
        //mute any PIDs on the loopback device, then find any other PIDs that need muting
        MutedPids = MuteDevice(oldDevice);
        
        //mute any PIDs on the other devices, don't build the list (we could theoretically reuse but we don't)
        foreach (var localDevice in allDevices)
        {
            // Skips the old device so its sessions aren't muted twice and its PIDs aren't
            // recounted.
            if (!localDevice.ID.Equals(oldDevice.ID))
            {
                MuteDevice(localDevice, MutedPids);
            }
        }
    }


    public void UnmuteSessions(eAudioJackType oldJack, eAudioJackType newJack)
    {
        if (!FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.EnableMuteUnmute))
        {
            return;
        }

        var sw = new Stopwatch();
        sw.Start();
        
        ICLMMDevice? brinovelDevice;
        //if feature toggle for wait in validation or accessibility mode is enabled, reduce polling time
        var waitTime = FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.WaitInValidation) || FeatureToggles.AccessibilityUnlocked
            ? YIELD_TIME
            : SEARCH_TIMEOUT;
        //wait for matching brinovel device from the new jack - this is to wait for the brinovel audio driver to be ready
        while (!FoundMatchingBrinovelDevice(newJack, out brinovelDevice) && sw.ElapsedMilliseconds < waitTime)
        {
            Thread.Sleep(YIELD_TIME);
            LogHelper.Logger.LogInformation("Waiting for Brinovel device... {Time} ms", sw.ElapsedMilliseconds);
        }

        LogHelper.Logger.LogInformation("Post jack retask, done waiting for brinovel device, unmuting!");

        // A null ID (device not found in time) skips the reactivation wait, and every tracked
        // session on other devices is unmuted straight away.
        UnmuteDevice(brinovelDevice?.ID, DeviceEnumerator, MutedPids);
        // Cleared so a later unmute without a matching mute does nothing.
        MutedPids.Clear();
    }
    
    private static void UnmuteDevice(string? brinovelDeviceId, ICLMMDeviceEnumerator deviceEnumerator, HashSet<uint> mutedPids)
    {
        var localBrinovelDevice = brinovelDeviceId != null ? deviceEnumerator.GetDevice(brinovelDeviceId) : null;
        
        var allOtherDevices = deviceEnumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Where(d => !Equals(brinovelDeviceId, d.ID));

        // The map is built once here; sessions a muted PID opens on other devices after this point
        // aren't tracked or unmuted.
        var pidToOtherDeviceSessions = GetPidToSessionsMap(mutedPids, allOtherDevices);

        //wait up to X ms to check Brinovel device sessions for the same PIDs, then unmute them when they're safe
        var sw = new Stopwatch();
        sw.Start();
        // Polls every 500 ms for up to 10000 ms, so a Brinovel device can add about 10.5 s of
        // blocking before the leftovers pass.
        while (localBrinovelDevice != null
               && sw.ElapsedMilliseconds < SESSION_REACTIVATION_TIME)
        {
            //check brinovel device for sessions that were muted, unmute active sessions
            if (CheckBrinovelDeviceForMutedSessions(localBrinovelDevice, pidToOtherDeviceSessions, mutedPids))
            {
                LogHelper.Logger.LogInformation("Done unmuting early!");
                break;
            }

            Thread.Sleep(500);
        }
        
        //just in case - unmute any ones we're missing
        foreach (var (pid, sessions) in pidToOtherDeviceSessions)
        {
            LogHelper.Logger.LogInformation("Leftovers: unmuting all other devices for this PID: {PID}", pid);
            foreach (var s in sessions)
            {
                s.Mute = false;
            }
        }

        // Sessions of PIDs still muted on the Brinovel device stayed idle through the wait.
        foreach (var s in localBrinovelDevice?.AudioSessionManager.Sessions.Where(session => mutedPids.Contains(session.ProcessId)) ?? [])
        {
            s.Mute = false;
        }
    }
    
    /// <summary>
    /// Unmutes muted, active Brinovel sessions and the same PID's sessions on other devices. Mutates
    /// both collections and returns true once every muted PID has been seen active.
    /// </summary>
    private static bool CheckBrinovelDeviceForMutedSessions(ICLMMDevice localBrinovelDevice, 
        Dictionary<uint, List<ICLAudioSession>> pidToOtherDeviceSessions, 
        HashSet<uint> mutedPids)
    {
        // Refreshes first, since a session list fetched earlier wouldn't show sessions the app
        // opens after the retask.
        localBrinovelDevice.AudioSessionManager.RefreshSessions();
        var localBrinovelDeviceSessions = localBrinovelDevice.AudioSessionManager.Sessions.ToList();
        LogHelper.Logger.LogInformation("Checking sessions, count {count}, mutedPids remaining {pids}", localBrinovelDeviceSessions.Count, mutedPids.Count);
        
        foreach (var session in localBrinovelDeviceSessions)
        {
            LogSessionInfo(localBrinovelDevice, session);
            
            // remove any muted sessions that are active
            if (session is { Mute: true, State: AudioSessionState.AudioSessionStateActive })
            {
                session.Mute = false;
                var pid = session.ProcessId;
                mutedPids.Remove(pid); //mark these so we don't wait on them even if they aren't active
                
                //also unmute on all the other devices if there are any
                if (pidToOtherDeviceSessions.Remove(session.ProcessId, out var otherDeviceSessions))
                {
                    LogHelper.Logger.LogInformation("Unmuting all other devices for this PID: {PID}", pid);
                    foreach (var s in otherDeviceSessions)
                    {
                        s.Mute = false;
                    }
                }

            }
        }

        return mutedPids.Count == 0;
    }
    
    /// <summary>
    /// Groups sessions on the given devices by PID, keeping only PIDs in the muted set; a PID with
    /// no such session gets no entry.
    /// </summary>
    private static Dictionary<uint, List<ICLAudioSession>> GetPidToSessionsMap(HashSet<uint> mutedPids, IEnumerable<ICLMMDevice> allOtherDevices)
    {
        //go through all the other devices & track what sessions match the PIDs we muted
        var pidToOtherDeviceSessions = new Dictionary<uint, List<ICLAudioSession>>();
        foreach (var session in allOtherDevices.Select(otherDevice => otherDevice.AudioSessionManager.Sessions).SelectMany(sessions => sessions))
        {
            var pid = session.ProcessId;
            //if this is a pid we muted, add it to the map
            if (mutedPids.Contains(pid))
            {
                if (pidToOtherDeviceSessions.TryGetValue(pid, out var sessionList))
                {
                    sessionList.Add(session);
                }
                else
                {
                    pidToOtherDeviceSessions[pid] = [session];
                }
            }
        }

        return pidToOtherDeviceSessions;
    }
    
    private static void LogSessionInfo(ICLMMDevice device, ICLAudioSession session)
    {
        LogHelper.Logger.LogInformation(
            "Session {AppName}, sessionState {State}, device {Device} mute: {MuteState}",
            session.ExeName, session.State, device.FriendlyName, session.Mute);
    }
    
    /// <summary>
    /// With no PID set, mutes every active session and returns their PIDs. With a set, mutes every
    /// session of those PIDs whatever its state, so idle ones stay silent when they start up.
    /// </summary>
    private static HashSet<uint> MuteDevice(ICLMMDevice device, HashSet<uint>? pidsToMute = null)
    {
        var pidsToReturn = new HashSet<uint>();
        device.AudioSessionManager.RefreshSessions();
        
        LogHelper.Logger.LogInformation("Muting device ID {ID} {Interface}", device.ID, device.DeviceFriendlyName);
        foreach (var session in device.AudioSessionManager.Sessions)
        {
            //only mute active sessions, or ones we know we need to mute
            if (pidsToMute != null 
                || session.State == AudioSessionState.AudioSessionStateActive)
            {
                //single-session mute
                if (pidsToMute == null || pidsToMute.Contains(session.ProcessId))
                {
                    LogHelper.Logger.LogInformation("Muting for {AppName}, session {Session}, sessionState {State}, device {Device}", 
                        session.ExeName, session.SessionInstanceIdentifier, session.State, device.FriendlyName);
                    session.Mute = true;
                    pidsToReturn.Add(session.ProcessId);
                }
            }
        }
        
        return pidsToReturn;
    }
    
    private bool FoundMatchingBrinovelDevice(eAudioJackType newJack, out ICLMMDevice? matchedDevice)
    {
        // Any jack outside the map counts as found with no device, which stops the polling loop at
        // once.
        if (!_jackTypeToFormFactorMap.TryGetValue(newJack, out var formFactor))
        {
            matchedDevice = null;
            return true;
        }

        var allDevices = DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        matchedDevice = allDevices.FirstOrDefault(device =>
        {
            
            if (IsDeviceBrinovelFormFactor(device, formFactor, DeviceEnumerator))
            {
                LogHelper.Logger.LogInformation(
                    "Found match device ID {ID} {Friendly}", device.ID, device.DeviceFriendlyName);
                return true;
            }

            return false;
        });
        
        return matchedDevice != null;
    }
    
    /// <summary>
    /// Needs both a Brinovel device and the exact endpoint form factor; either one alone doesn't
    /// match.
    /// </summary>
    private static bool IsDeviceBrinovelFormFactor(ICLMMDevice device, EndpointFormFactor formFactor, ICLMMDeviceEnumerator enumerator)
    {
        var endpointFormFactor = device.FormFactor;

        return device
            .GetBrinovelDeviceData(enumerator, device.FriendlyName)
            .IsBrinovelDevice 
               && endpointFormFactor == formFactor;
    }

    private static bool IsJackPlayback(eAudioJackType jack) => jack is eAudioJackType.Speaker or eAudioJackType.Headphone or eAudioJackType.LineOut;
}
