// Stand-in for the Android runtime on a plain JVM: registers a software "AndroidKeyStore" provider
// (keys kept in memory for the process), then reads one call a line from standard input, invokes
// that static method by reflection and writes one reply line. The format is in stubs/Android/Java.cs.
import android.security.keystore.KeyGenParameterSpec;
import android.security.keystore.KeyInfo;
import android.security.keystore.KeyProperties;
import java.io.BufferedReader;
import java.io.InputStream;
import java.io.InputStreamReader;
import java.io.OutputStream;
import java.lang.reflect.InvocationTargetException;
import java.nio.charset.StandardCharsets;
import java.security.GeneralSecurityException;
import java.security.Key;
import java.security.KeyFactorySpi;
import java.security.KeyPair;
import java.security.KeyPairGenerator;
import java.security.KeyPairGeneratorSpi;
import java.security.KeyStoreSpi;
import java.security.PrivateKey;
import java.security.ProviderException;
import java.security.PublicKey;
import java.security.SecureRandom;
import java.security.Security;
import java.security.cert.Certificate;
import java.security.spec.AlgorithmParameterSpec;
import java.security.spec.ECGenParameterSpec;
import java.security.spec.KeySpec;
import java.util.Base64;
import java.util.Date;
import java.util.Enumeration;
import java.util.Map;
import java.util.concurrent.ConcurrentHashMap;

public final class AndroidRuntimeHost {
    private static final Map<String, KeyPair> KEYS = new ConcurrentHashMap<>();

    public static void main(String[] args) throws Exception {
        Security.addProvider(new KeyStoreProvider());
        BufferedReader input = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        for (String line; (line = input.readLine()) != null; ) {
            String[] fields = line.split(" ", -1);
            String reply;
            try {
                String[] typeNames = decode(fields[2]).isEmpty() ? new String[0] : decode(fields[2]).split(",");
                Class<?>[] types = new Class<?>[typeNames.length];
                Object[] values = new Object[typeNames.length];
                for (int i = 0; i < types.length; i++) {
                    types[i] = Class.forName(typeNames[i]);
                    values[i] = decode(fields[3 + i]);
                }
                Object result = Class.forName(decode(fields[0])).getDeclaredMethod(decode(fields[1]), types).invoke(null, values);
                reply = result == null ? "n" : (result instanceof Boolean ? "z" : "s") + encode(result.toString());
            } catch (InvocationTargetException exception) {
                reply = "e" + encode(exception.getCause().toString());
            } catch (Exception exception) {
                reply = "e" + encode(exception.toString());
            }
            System.out.println(reply);
        }
    }

    private static String decode(String field) {
        return new String(Base64.getDecoder().decode(field), StandardCharsets.UTF_8);
    }

    private static String encode(String text) {
        return Base64.getEncoder().encodeToString(text.getBytes(StandardCharsets.UTF_8));
    }

    public static final class KeyStoreProvider extends java.security.Provider {
        public KeyStoreProvider() {
            super("AndroidKeyStore", "1.0", "Stand-in Android Keystore");
            put("KeyStore.AndroidKeyStore", Store.class.getName());
            put("KeyPairGenerator.EC", Generator.class.getName());
            put("KeyFactory.EC", Factory.class.getName());
        }
    }

    public static final class Store extends KeyStoreSpi {
        public Key engineGetKey(String alias, char[] password) {
            KeyPair pair = KEYS.get(alias);
            return pair == null ? null : pair.getPrivate();
        }

        public Certificate engineGetCertificate(String alias) {
            KeyPair pair = KEYS.get(alias);
            return pair == null ? null : new PublicKeyCertificate(pair.getPublic());
        }

        public boolean engineContainsAlias(String alias) {
            return KEYS.containsKey(alias);
        }

        public void engineLoad(InputStream stream, char[] password) { }

        public Certificate[] engineGetCertificateChain(String alias) { throw new UnsupportedOperationException(); }
        public Date engineGetCreationDate(String alias) { throw new UnsupportedOperationException(); }
        public void engineSetKeyEntry(String alias, Key key, char[] password, Certificate[] chain) { throw new UnsupportedOperationException(); }
        public void engineSetKeyEntry(String alias, byte[] key, Certificate[] chain) { throw new UnsupportedOperationException(); }
        public void engineSetCertificateEntry(String alias, Certificate cert) { throw new UnsupportedOperationException(); }
        public void engineDeleteEntry(String alias) { throw new UnsupportedOperationException(); }
        public Enumeration<String> engineAliases() { throw new UnsupportedOperationException(); }
        public int engineSize() { throw new UnsupportedOperationException(); }
        public boolean engineIsKeyEntry(String alias) { throw new UnsupportedOperationException(); }
        public boolean engineIsCertificateEntry(String alias) { throw new UnsupportedOperationException(); }
        public String engineGetCertificateAlias(Certificate cert) { throw new UnsupportedOperationException(); }
        public void engineStore(OutputStream stream, char[] password) { throw new UnsupportedOperationException(); }
    }

    /** Carries the public key only; a keystore entry's certificate is not otherwise read. */
    private static final class PublicKeyCertificate extends Certificate {
        private final PublicKey publicKey;

        PublicKeyCertificate(PublicKey publicKey) {
            super("X.509");
            this.publicKey = publicKey;
        }

        public PublicKey getPublicKey() { return publicKey; }
        public byte[] getEncoded() { throw new UnsupportedOperationException(); }
        public void verify(PublicKey key) { throw new UnsupportedOperationException(); }
        public void verify(PublicKey key, String sigProvider) { throw new UnsupportedOperationException(); }
        public String toString() { return "PublicKeyCertificate"; }
    }

    /** Makes an EC P-256 pair under the spec's alias. */
    public static final class Generator extends KeyPairGeneratorSpi {
        private String alias;

        public void initialize(int keysize, SecureRandom random) { throw new UnsupportedOperationException(); }

        public void initialize(AlgorithmParameterSpec params, SecureRandom random) {
            alias = ((KeyGenParameterSpec) params).getKeystoreAlias();
        }

        public KeyPair generateKeyPair() {
            try {
                KeyPairGenerator generator = KeyPairGenerator.getInstance("EC", "SunEC");
                generator.initialize(new ECGenParameterSpec("secp256r1"));
                KeyPair pair = generator.generateKeyPair();
                KEYS.put(alias, pair);
                return pair;
            } catch (GeneralSecurityException exception) {
                throw new ProviderException(exception);
            }
        }
    }

    /** Every key is in software, outside secure hardware. */
    public static final class Factory extends KeyFactorySpi {
        protected <T extends KeySpec> T engineGetKeySpec(Key key, Class<T> keySpec) {
            return keySpec.cast(new KeyInfo(false, KeyProperties.SECURITY_LEVEL_SOFTWARE));
        }

        protected PublicKey engineGeneratePublic(KeySpec keySpec) { throw new UnsupportedOperationException(); }
        protected PrivateKey engineGeneratePrivate(KeySpec keySpec) { throw new UnsupportedOperationException(); }
        protected Key engineTranslateKey(Key key) { throw new UnsupportedOperationException(); }
    }
}
