/*
 * Reads and changes the Windows audio state and the current media session for the audio card.
 * Volume, mute, the playback devices and the microphone go through Core Audio (NAudio's
 * MMDeviceEnumerator); the default playback device is switched through the shell's PolicyConfig
 * COM interface. The playing track comes from the system media transport controls, and the
 * player buttons send the media keys, so any player that follows them reacts. A missing device or
 * session leaves the snapshot's defaults, and no call throws.
 */
using System;
using System.Runtime.InteropServices;
using GeminiServerWidget.Models;
using NAudio.CoreAudioApi;
using Windows.Media.Control;

namespace GeminiServerWidget.Services;

public class WindowsAudioMediaService
{
    private const byte VK_MEDIA_NEXT_TRACK = 0xB0;
    private const byte VK_MEDIA_PREV_TRACK = 0xB1;
    private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// Requested once on first use and kept, since the manager follows session changes itself.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _mediaManager;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// Synchronous; MainWindow calls it on a worker thread, where waiting for the media session's
    /// asynchronous answers blocks nothing.
    /// </summary>
    public AudioMediaSnapshot GetSnapshot()
    {
        var snap = new AudioMediaSnapshot();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                using var output = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                snap.MasterVolumePercent = (int)Math.Round(output.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
                snap.IsMuted = output.AudioEndpointVolume.Mute;
                snap.ActiveOutputName = output.FriendlyName ?? "";
            }

            // NAudio 3's collection holds the native device list until it is disposed.
            using var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in devices)
            {
                using (device)
                {
                    snap.OutputDevices.Add(new AudioOutputDeviceItem { Id = device.ID, Name = device.FriendlyName });
                }
            }

            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
            {
                using var mic = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                snap.HasMic = true;
                snap.MicMuted = mic.AudioEndpointVolume.Mute;
            }
        }
        catch { }

        try
        {
            _mediaManager ??= GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().GetAwaiter().GetResult();
            var session = _mediaManager.GetCurrentSession();
            if (session != null)
            {
                var props = session.TryGetMediaPropertiesAsync().AsTask().GetAwaiter().GetResult();
                snap.HasMediaSession = true;
                snap.MediaSourceApp = session.SourceAppUserModelId ?? "";
                snap.TrackTitle = props?.Title ?? "";
                snap.TrackArtist = props?.Artist ?? "";
                snap.IsPlaying = session.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            }
        }
        catch { }

        return snap;
    }

    public void SetMasterVolume(int percent)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var output = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            output.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f;
        }
        catch { }
    }

    public bool ToggleMasterMute(out bool isMuted) => ToggleMute(DataFlow.Render, Role.Multimedia, out isMuted);

    public bool ToggleMicMute(out bool isMuted) => ToggleMute(DataFlow.Capture, Role.Multimedia, out isMuted);

    /// <summary>
    /// Flips the mute flag of the default device for that direction; false when there is none.
    /// </summary>
    private static bool ToggleMute(DataFlow flow, Role role, out bool isMuted)
    {
        isMuted = false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(flow, role)) return false;
            using var device = enumerator.GetDefaultAudioEndpoint(flow, role);
            isMuted = !device.AudioEndpointVolume.Mute;
            device.AudioEndpointVolume.Mute = isMuted;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Makes the endpoint the default for all three roles, as the Windows sound settings do.
    /// </summary>
    public bool SetDefaultOutputDevice(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        try
        {
            var policy = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                foreach (var role in new[] { ERole.eConsole, ERole.eMultimedia, ERole.eCommunications })
                {
                    if (policy.SetDefaultEndpoint(id, role) != 0) return false;
                }
                return true;
            }
            finally
            {
                Marshal.ReleaseComObject(policy);
            }
        }
        catch { return false; }
    }

    public void PreviousTrack() => SendMediaKey(VK_MEDIA_PREV_TRACK);

    public void TogglePlayPause() => SendMediaKey(VK_MEDIA_PLAY_PAUSE);

    public void NextTrack() => SendMediaKey(VK_MEDIA_NEXT_TRACK);

    private static void SendMediaKey(byte key)
    {
        try
        {
            keybd_event(key, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
            keybd_event(key, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        catch { }
    }

    private enum ERole
    {
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    /// <summary>
    /// The shell's undocumented policy interface; only SetDefaultEndpoint is called, but the
    /// methods before it must be declared so that it sits at the right vtable slot.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int useDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int useDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int fxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int fxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ERole role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }
}
