/*
 * Checks how SessionFinishFanOut.Fan chooses, for each finish kind, between raising a notification
 * and playing a sound cue under the given capabilities. It also checks that a failing notifier
 * does not stop the cue. One recorder stands for both services, so their calls land in a single
 * ordered list.
 */
using GardaBex.Core;
using GardaBex.Core.Entitlement;
using GardaBex.Core.Notifications;
using GardaBex.Sound;
using Serilog.Core;

namespace GardaBex.Tests.Sound;

public sealed class SessionFinishFanOutTests
{
    /// <summary>
    /// When throwOnNotify is set, NotifyFinish throws before recording anything, so only later
    /// calls reach the list.
    /// </summary>
    private sealed class Recorder(bool throwOnNotify) : INotificationService, ISoundCueService
    {
        public List<string> Calls { get; } = [];

        public void NotifyFinish(Session session, FinishNotificationKind kind)
        {
            if (throwOnNotify) throw new InvalidOperationException("toast failed");
            Calls.Add($"notify {kind}");
        }

        public void PlayFinish(Session session, FinishNotificationKind kind) => Calls.Add($"play {kind}");
        public void ClearAll() { }
        public void StopForSession(Session session) { }
        public void PlayTestTone(int masterVolume) { }
    }

    /// <summary>
    /// A turn end notifies only when the taskbar flash is on, while a permission gate notifies even
    /// with it off. Sound off means no cue. In the Errored row the notifier throws, yet the cue
    /// still plays and Fan does not rethrow.
    /// </summary>
    [Theory]
    [InlineData(FinishNotificationKind.TurnEnd, true, true, false, "notify TurnEnd,play TurnEnd")]
    [InlineData(FinishNotificationKind.TurnEnd, false, true, false, "play TurnEnd")]
    [InlineData(FinishNotificationKind.PermissionGate, false, false, false, "notify PermissionGate")]
    [InlineData(FinishNotificationKind.Errored, true, true, true, "play Errored")]
    public void Finish_notifies_and_cues_only_where_capabilities_allow(
        FinishNotificationKind kind, bool taskbarFlash, bool sound, bool notifierThrows, string expected)
    {
        var recorder = new Recorder(notifierThrows);
        // Only the two flags vary; every other capability stays as in Capabilities.Full.
        var capabilities = Capabilities.Full with { TurnEndTaskbarFlash = taskbarFlash, SoundEnabled = sound };

        SessionFinishFanOut.Fan(recorder, recorder, new Session(), kind, capabilities, Logger.None);

        Assert.Equal(expected, string.Join(",", recorder.Calls));
    }
}
