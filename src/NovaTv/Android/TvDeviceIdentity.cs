/*
 * Immutable record holding one device's identity fields, compared by value rather than by
 * reference.
 */
using Com.Jalraria.Novatv;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NovaTv.Android;

internal sealed record TvDeviceIdentity(
    string InstallationId,
    string PublicKey,
    string KeyFingerprint,
    string HardwareFingerprint,
    bool HardwareBacked,
    string SecurityLevel,
    string DeviceName,
    string DeviceModel,
    string OsVersion);
