/*
 * Positional records defining the request payloads and result shapes for device pairing,
 * heartbeats, pro unlocking and playback access checks.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace MediaServer.API.Entities
{
    public record DeviceHeartbeatRequest(string DeviceId, string DeviceName, string AuthToken);
    /// <summary>
    /// DeviceName is nullable here, unlike in the heartbeat and unlock requests.
    /// </summary>
    public record PairingCompleteRequest(string DeviceId, string? DeviceName, string PairingCode);
    public record ProUnlockRequest(string DeviceId, string DeviceName, string AuthToken, string ProKey);
    /// <summary>
    /// Unlocked is a nullable bool, so a request may leave it unset.
    /// </summary>
    public record ProNotifyRequest(string DeviceId, string AuthToken, bool? Unlocked);

    public record DeviceRecord(
        string DeviceId,
        string DeviceName,
        DateTime PairedAtUtc,
        DateTime? LastSeenAtUtc,
        bool IsProAuthorized,
        DateTime? ProAuthorizedAtUtc
    );

    /// <summary>
    /// Playback checks return the decision, an HTTP-style status code, an optional error text, and
    /// flags saying whether pairing or pro authorization is required.
    /// </summary>
    public record PlaybackAccessResult(
        bool Allowed,
        int StatusCode,
        string? Error,
        bool RequiresPairing,
        bool RequiresPro
    );
}
