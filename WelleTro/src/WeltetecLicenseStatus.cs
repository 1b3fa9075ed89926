/*
 * Bundles one license check result: configuration, licensed and offline-grace flags, state text,
 * timestamps, checkout URL and device limit.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Record equality compares all nine values, and either timestamp may be null.
/// </summary>
internal sealed record WeltetecLicenseStatus(
    bool Configured,
    bool IsLicensed,
    bool IsWithinOfflineGrace,
    string State,
    string Detail,
    DateTimeOffset? LastValidatedUtc,
    DateTimeOffset? OfflineGraceUntilUtc,
    string CheckoutUrl,
    int DeviceLimit);
