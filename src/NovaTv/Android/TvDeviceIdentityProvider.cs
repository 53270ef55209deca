/*
 * Builds the device identity that is sent to the session server, and signs server challenges. The
 * identity combines a per-install ID kept in shared preferences, a public key and a signature
 * produced by a Java class called through reflection, and a SHA-256 hardware fingerprint. Get and
 * Sign load that Java class again on every call. Failures on the Java side surface as
 * CryptographicException, except the hardware-backed query, which falls back to false.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Java.Lang;
using Java.Lang.Reflect;
using System.Linq;
using Java.Security;
using System.Security.Cryptography;
using String = Java.Lang.String;
using Object = Java.Lang.Object;

namespace NovaTv.Android;

internal static class TvDeviceIdentityProvider {
    /// <summary>
    /// Preferences file holding the installation ID. Renaming it or the key below makes every
    /// existing install generate a new ID.
    /// </summary>
    private const string Prefs = "nova_tv_identity";
    private const string InstallationKey = "installation_id";
    /// <summary>
    /// Fully qualified Java class whose static methods are called by reflection. It must match the
    /// Java class name exactly, or every keystore call fails.
    /// </summary>
    private const string JavaTypeName = "com.jalraria.novatv.SecureDeviceIdentity";

    public static TvDeviceIdentity Get() {
        var context = global::Android.App.Application.Context ?? throw new InvalidOperationException("Android application context is unavailable");
        var preferences = context.GetSharedPreferences(Prefs, FileCreationMode.Private) ?? throw new InvalidOperationException("Android shared preferences are unavailable");
        var installationId = preferences.GetString(InstallationKey, string.Empty) ?? string.Empty;
        // An ID shorter than 24 characters, including the empty default, is replaced. A generated
        // one is "tv_" plus 32 hex digits, which makes 35 characters, so later calls keep it.
        // Apply persists it without blocking.
        if (installationId.Length < 24) {
            installationId = "tv_" + Guid.NewGuid().ToString("N");
            var editor = preferences.Edit() ?? throw new InvalidOperationException("Android shared preferences editor is unavailable");
            editor.PutString(InstallationKey, installationId)?.Apply();
        }

        // The key is fetched on every call. A blank result is refused, because the key
        // fingerprint, the fallback hardware fingerprint and the server payload all depend on it.
        var publicKey = InvokeString("getPublicKeyBase64");
        if (string.IsNullOrWhiteSpace(publicKey)) {
            throw new CryptographicException("Android Keystore public key unavailable");
        }
        byte[] publicKeyBytes;
        try { publicKeyBytes = Convert.FromBase64String(publicKey); }
        catch (FormatException exception) { throw new CryptographicException("Android Keystore public key is not valid Base64", exception); }

        string keyFingerprint;
        // The fingerprint is the lowercase hex SHA-256 of the decoded key bytes, always 64
        // characters. The decoded bytes are zeroed afterwards even if hashing throws.
        try { keyFingerprint = Convert.ToHexString(SHA256.HashData(publicKeyBytes)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(publicKeyBytes); }

        // A null Android ID becomes "unknown". After normalization that is 7 characters, so it
        // takes the fallback branch below.
        var stableAndroidId = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId) ?? "unknown";
        var manufacturer = Build.Manufacturer ?? string.Empty;
        var model = Build.Model ?? string.Empty;
        // Trim drops the stray space when one part is empty, so "" and "X1" give "X1". If both
        // parts are empty, the fixed default name is used.
        var deviceName = $"{manufacturer} {model}".Trim();
        if (string.IsNullOrWhiteSpace(deviceName)) {
            deviceName = "Android TV";
        }
        var normalizedAndroidId = stableAndroidId.Trim().ToLowerInvariant();
        // The Android ID is used only if it has at least 8 characters and is not one fixed
        // excluded value. Otherwise the source is built from the key fingerprint, so the hardware
        // fingerprint then changes whenever the keystore key changes. The package name and the
        // fixed prefix strings are part of the hashed input, so changing any of them changes every
        // fingerprint.
        var fingerprintSource = normalizedAndroidId.Length >= 8 && !string.Equals(normalizedAndroidId, "9774d56d682e549c", StringComparison.OrdinalIgnoreCase)
            ? "jalraria-device-v3|android-tv|" + normalizedAndroidId + "|" + context.PackageName
            : "jalraria-device-v3|android-tv-fallback|" + keyFingerprint + "|" + context.PackageName;

        byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(fingerprintSource);
        string hardwareFingerprint;
        try { hardwareFingerprint = Convert.ToHexString(SHA256.HashData(sourceBytes)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(sourceBytes); }
        // Yields false on any failure, so a missing method reads as a software key rather than an
        // error.
        var hardwareBacked = InvokeBoolean("isHardwareBacked");
        var securityLevel = InvokeString("getSecurityLevel");
        // When the Java side reports no level, a label is derived from the hardware-backed flag.
        if (string.IsNullOrWhiteSpace(securityLevel)) {
            securityLevel = hardwareBacked ? "android-keystore-hardware" : "android-keystore";
        }
        var osVersion = Build.VERSION.Release ?? "Unknown";
        var sdk = (int)Build.VERSION.SdkInt;
        // For example, release "12" with SDK 31 gives "Android 12 (SDK 31)".
        var versionLabel = $"Android {osVersion} (SDK {sdk})";
        // The name is "Manufacturer Model"; the model field carries the model alone.
        return new TvDeviceIdentity(
            installationId,
            publicKey,
            keyFingerprint,
            hardwareFingerprint,
            hardwareBacked,
            securityLevel,
            deviceName,
            model,
            versionLabel);
    }

    /// <summary>
    /// A blank challenge is rejected before any Java call. Otherwise the Base64 text is passed
    /// unchanged to signChallenge, and a blank result from it throws.
    /// </summary>
    public static string Sign(string challengeBase64) {
        if (string.IsNullOrWhiteSpace(challengeBase64)) {
            throw new CryptographicException("Device challenge is empty");
        }
        var signature = InvokeString("signChallenge", challengeBase64);
        if (string.IsNullOrWhiteSpace(signature)) {
            throw new CryptographicException("Android Keystore signature unavailable");
        }
        return signature;
    }

    /// <summary>
    /// Loads the class through the application context's class loader on every call. A null at any
    /// step throws InvalidOperationException, which the callers below wrap or swallow.
    /// </summary>
    private static Java.Lang.Class LoadJavaClass() {
        var context = global::Android.App.Application.Context ?? throw new InvalidOperationException("Android application context is unavailable");
        var loader = context.ClassLoader ?? throw new InvalidOperationException("Android application class loader is unavailable");
        return loader.LoadClass(JavaTypeName) ?? throw new InvalidOperationException("Android Java class was not found: " + JavaTypeName);
    }

    /// <summary>
    /// Looks up a static declared method taking one java.lang.String per value, so no values
    /// matches getPublicKeyBase64() and one value matches signChallenge(String). Null values are
    /// sent as empty strings, and a null result is returned as an empty string. Any exception is
    /// rethrown as CryptographicException naming the method.
    /// </summary>
    private static string InvokeString(string methodName, params string[] values) {
        try {
            using var owner = LoadJavaClass();
            using var stringClass = Java.Lang.Class.FromType(typeof(String));
            var parameterTypes = Enumerable.Repeat(stringClass, values.Length).ToArray();
            using var method = owner.GetDeclaredMethod(methodName, parameterTypes);
            var parameters = values.Select(value => (Object)new String(value ?? string.Empty)).ToArray();
            try {
                // The target is null because the Java methods are static.
                using var result = method.Invoke(null, parameters);
                return result?.ToString() ?? string.Empty;
            } finally {
                // The Java string wrappers are disposed whether the invocation succeeded or threw.
                foreach (var parameter in parameters) {
                    parameter.Dispose();
                }
            }
        } catch (System.Exception exception) {
            throw new CryptographicException("Android Keystore call failed: " + methodName, exception);
        }
    }

    /// <summary>
    /// Calls a parameterless static method. Anything other than a Java Boolean true, including an
    /// exception, yields false.
    /// </summary>
    private static bool InvokeBoolean(string methodName) {
        try {
            using var owner = LoadJavaClass();
            using var method = owner.GetDeclaredMethod(methodName);
            using var result = method.Invoke(null);
            return result is Java.Lang.Boolean boolean && boolean.BooleanValue();
        } catch {
            return false;
        }
    }
}
