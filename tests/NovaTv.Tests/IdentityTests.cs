/*
 * Checks the TV device identity three ways: through the identity.getOrCreate bridge command, by
 * reading the provider directly after editing its stored preferences or the device's Android ID,
 * and through the signing class that holds the key. The fingerprint test depends on
 * TvDeviceIdentityProvider.Get() reading Device.Current at call time, because it changes the
 * device between calls.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;
using Com.Jalraria.Novatv;
using NovaTv.Android;

namespace NovaTv.Tests;

public sealed class IdentityTests {
    [Fact]
    public void GetOrCreateRepliesTheSameDeviceIdentity() {
        using var tv = new TvHarness();
        var first = tv.Post("1", "identity.getOrCreate");
        Assert.True(first.GetProperty("ok").GetBoolean());
        // The reply's error field holds the identity as JSON text, so it is parsed a second time.
        // The second call must return the same raw text, which shows the identity is stored and
        // not regenerated.
        var identity = JsonDocument.Parse(TvHarness.Text(first, "error")).RootElement;
        Assert.Equal(identity.GetRawText(), TvHarness.Text(tv.Post("2", "identity.getOrCreate"), "error"));
        Assert.Matches("^tv_[0-9a-f]{32}$", TvHarness.Text(identity, "installationId"));
        var publicKey = Convert.FromBase64String(TvHarness.Text(identity, "publicKey"));
        // The fingerprint is the lowercase hex SHA-256 of the decoded public key bytes, so the
        // 32-byte hash gives 64 hex characters.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(), TvHarness.Text(identity, "keyFingerprint"));
        // This equals the second and third TestDevice values, "Nova" and "TV Box", joined by a
        // space.
        Assert.Equal("Nova TV Box", TvHarness.Text(identity, "deviceName"));
        Assert.Equal("TV Box", TvHarness.Text(identity, "deviceModel"));
        // The key in this run reports as software, so hardwareBacked is false and securityLevel is
        // "software".
        Assert.False(identity.GetProperty("hardwareBacked").GetBoolean());
        Assert.Equal("software", TvHarness.Text(identity, "securityLevel"));
    }

    [Fact]
    public void FingerprintsFollowTheRulesForStoredAndAndroidIds() {
        Device.Current = TvHarness.TestDevice;
        var preferences = Application.Context.GetSharedPreferences("nova_tv_identity", FileCreationMode.Private)!;
        // The stored id has only 20 hex digits after tv_, so the provider must not return it and
        // must yield a 32-digit id instead.
        preferences.Edit()!.PutString("installation_id", "tv_0123456789abcdef0123")!.Apply();
        Assert.Matches("^tv_[0-9a-f]{32}$", TvDeviceIdentityProvider.Get().InstallationId);

        // Sets a device that differs only in its Android ID, then reads the fingerprint the
        // provider derives from it.
        string HardwareFingerprint(string androidId) {
            Device.Current = TvHarness.TestDevice with { AndroidId = androidId };
            return TvDeviceIdentityProvider.Get().HardwareFingerprint;
        }
        // The short ID and 9774d56d682e549c must give the same fingerprint, while two distinct
        // 16-digit IDs must give different ones.
        Assert.Equal(HardwareFingerprint("abc1234"), HardwareFingerprint("9774d56d682e549c"));
        Assert.NotEqual(HardwareFingerprint("abc1234"), HardwareFingerprint("0123456789abcdef"));
        Assert.NotEqual(HardwareFingerprint("fedcba9876543210"), HardwareFingerprint("0123456789abcdef"));
    }

    [Fact]
    public void BindingSignsChallengesWithTheKeystoreKey() {
        // The challenge is fresh for each run, so the signature can't be compared to a fixed value
        // and is only verified with the exported public key.
        var challenge = RandomNumberGenerator.GetBytes(32);
        var signature = Convert.FromBase64String(SecureDeviceIdentity.SignChallenge(Convert.ToBase64String(challenge)));
        using var key = ECDsa.Create();
        // PublicKeyBase64 is a SubjectPublicKeyInfo blob. VerifyData hashes the challenge with
        // SHA-256 and expects a DER sequence signature.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SecureDeviceIdentity.PublicKeyBase64), out _);
        Assert.True(key.VerifyData(challenge, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(SecureDeviceIdentity.IsHardwareBacked);
        Assert.Equal("software", SecureDeviceIdentity.SecurityLevel);

        // An empty challenge is refused with its own message.
        Assert.Equal("Device challenge is empty", Assert.Throws<CryptographicException>(() => TvDeviceIdentityProvider.Sign("")).Message);
        // The Java side's own error comes back through the provider's error handling.
        Assert.Equal("Android Keystore call failed: signChallenge", Assert.Throws<CryptographicException>(() => TvDeviceIdentityProvider.Sign("not base64!")).Message);
    }
}
