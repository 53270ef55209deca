package com.jalraria.novatv;

import android.security.keystore.KeyGenParameterSpec;
import android.security.keystore.KeyInfo;
import android.security.keystore.KeyProperties;
import java.io.IOException;
import java.security.GeneralSecurityException;
import java.security.KeyFactory;
import java.security.KeyPairGenerator;
import java.security.KeyStore;
import java.security.PrivateKey;
import java.security.Signature;
import java.util.Base64;

/**
 * The device key: one EC P-256 signing key in the Android Keystore, made on first use. The C#
 * binding Com.Jalraria.Novatv.SecureDeviceIdentity and TvDeviceIdentityProvider call these four
 * static methods.
 */
public final class SecureDeviceIdentity {
    private static final String KEYSTORE = "AndroidKeyStore";
    private static final String ALIAS = "nova_tv_device_key";

    private SecureDeviceIdentity() { }

    public static boolean isHardwareBacked() throws GeneralSecurityException, IOException {
        return keyInfo().isInsideSecureHardware();
    }

    /** Base64 of the public key's X.509 (SubjectPublicKeyInfo) encoding. */
    public static String getPublicKeyBase64() throws GeneralSecurityException, IOException {
        return Base64.getEncoder().encodeToString(keyStore().getCertificate(ALIAS).getPublicKey().getEncoded());
    }

    public static String getSecurityLevel() throws GeneralSecurityException, IOException {
        switch (keyInfo().getSecurityLevel()) {
            case KeyProperties.SECURITY_LEVEL_STRONGBOX:
                return "strongbox";
            case KeyProperties.SECURITY_LEVEL_TRUSTED_ENVIRONMENT:
                return "tee";
            default:
                return "software";
        }
    }

    /** Signs the Base64-decoded challenge; the DER signature comes back in Base64. */
    public static String signChallenge(String challengeBase64) throws GeneralSecurityException, IOException {
        Signature signature = Signature.getInstance("SHA256withECDSA");
        signature.initSign(privateKey());
        signature.update(Base64.getDecoder().decode(challengeBase64));
        return Base64.getEncoder().encodeToString(signature.sign());
    }

    private static synchronized KeyStore keyStore() throws GeneralSecurityException, IOException {
        KeyStore store = KeyStore.getInstance(KEYSTORE);
        store.load(null);
        if (!store.containsAlias(ALIAS)) {
            KeyPairGenerator generator = KeyPairGenerator.getInstance(KeyProperties.KEY_ALGORITHM_EC, KEYSTORE);
            generator.initialize(new KeyGenParameterSpec.Builder(ALIAS, KeyProperties.PURPOSE_SIGN)
                .setDigests(KeyProperties.DIGEST_SHA256)
                .build());
            generator.generateKeyPair();
        }
        return store;
    }

    private static PrivateKey privateKey() throws GeneralSecurityException, IOException {
        return (PrivateKey) keyStore().getKey(ALIAS, null);
    }

    private static KeyInfo keyInfo() throws GeneralSecurityException, IOException {
        PrivateKey key = privateKey();
        return KeyFactory.getInstance(key.getAlgorithm(), KEYSTORE).getKeySpec(key, KeyInfo.class);
    }
}
