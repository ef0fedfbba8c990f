using System;
using GameData;
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>
/// The exosuit network channel. Pilot requests and rocket launch requests go to
/// the host; the host answers with rejects, launches, carry checkpoints and
/// hits, and broadcasts bumps and fire events.
/// </summary>
internal static class FrameNetwork
{
    private const int InboxLimit = 256;
    private static NetChannel? _channel;

    internal static void Register()
    {
        // Repeat calls are ignored, so handlers are never attached twice.
        if (_channel != null) return;
        _channel = Net.Open(Plugin.Id, InboxLimit);
        _channel.On<FrameRequestMessage>("Request", FrameWorld.OnRequest);
        _channel.On<FrameRejectMessage>("Reject", FrameWorld.OnReject);
        // Fire, Bump and Hit go out best-effort. The rest use the channel's default delivery.
        _channel.On<FrameFireMessage>("Fire", FrameWorld.OnFire, NetDelivery.BestEffort);
        _channel.On<FrameBumpMessage>("Bump", FrameWorld.OnBump, NetDelivery.BestEffort);
        _channel.On<FrameRocketMessage>("RocketRequest", FrameWorld.OnRocketRequest);
        _channel.On<FrameRocketMessage>("RocketLaunch", FrameWorld.OnRocketLaunch);
        _channel.On<FrameCheckpointMessage>("Checkpoint", FrameWorld.OnCheckpoint);
        _channel.On<FrameHitMessage>("Hit", FrameWorld.OnHit, NetDelivery.BestEffort);
        _channel.PeerSynced += FrameWorld.PeerSynced;
    }

    internal static void Pump() => _channel?.Pump();
    internal static void Reset() => _channel?.Clear();

    /// <summary>
    /// Throws before Register has run, whereas Pump and Reset above are then no-ops.
    /// </summary>
    private static NetChannel Channel =>
        _channel ?? throw new InvalidOperationException("The exosuit network channel is not open.");

    /// <summary>Host applies locally; a client tries to send it to the host.</summary>
    internal static void ToHost(FrameRequestMessage message)
    {
        // The host calls the handler directly with its own id as sender, so handlers see the same
        // arguments on either path.
        if (Session.IsHost) FrameWorld.OnRequest(SNet.LocalPlayer.Lookup, message);
        else Channel.TryToHost("Request", message);
    }

    /// <summary>Targeted handback; a departed pilot is skipped rather than faulting the frame.</summary>
    internal static void Reject(ulong to, FrameRejectMessage message)
    {
        if (!Session.IsHost) return;
        // A reject aimed at the host itself is handled locally instead of being sent.
        if (to == SNet.LocalPlayer.Lookup) FrameWorld.OnReject(SNet.LocalPlayer.Lookup, message);
        else if (SNet.TryGetPlayer(to, out _)) Channel.To(to, "Reject", message);
    }

    /// <summary>Launch request; the host applies it locally, a client sends it to the host.</summary>
    internal static void RocketToHost(FrameRocketMessage message)
    {
        if (Session.IsHost) FrameWorld.OnRocketRequest(SNet.LocalPlayer.Lookup, message);
        else Channel.TryToHost("RocketRequest", message);
    }

    /// <summary>Authorised launch, applied locally and sent to every peer.</summary>
    internal static void RocketLaunch(FrameRocketMessage message)
    {
        if (!Session.IsHost) return;
        FrameWorld.OnRocketLaunch(SNet.LocalPlayer.Lookup, message);
        Channel.Broadcast("RocketLaunch", message);
    }

    /// <summary>Host carry state: a snapshot for a late joiner, or a live change to the whole session.</summary>
    internal static void Checkpoint(FrameCheckpointMessage message, ulong to = 0)
    {
        // A target of 0 means the whole session. Any other target gets one peer and is dropped if
        // that peer has left.
        if (to == 0) Channel.Broadcast("Checkpoint", message);
        else if (SNet.TryGetPlayer(to, out _)) Channel.To(to, "Checkpoint", message);
    }

    /// <summary>One attacker's face hits, delivered only to the pilot who took them.</summary>
    internal static void Hit(ulong to, FrameHitMessage message)
    {
        // Silently dropped when the target pilot is no longer in the session.
        if (SNet.TryGetPlayer(to, out _)) Channel.To(to, "Hit", message);
    }

    /// <summary>Collision bump event, sent to every peer.</summary>
    internal static void Bump(FrameBumpMessage message) => Channel.Broadcast("Bump", message);
    internal static void Fire(FrameFireMessage message) => Channel.Broadcast("Fire", message);
}
