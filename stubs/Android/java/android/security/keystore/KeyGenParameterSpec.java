// Stand-in for the Android platform's KeyGenParameterSpec: the alias of the key to make.
package android.security.keystore;

import java.security.spec.AlgorithmParameterSpec;

public final class KeyGenParameterSpec implements AlgorithmParameterSpec {
    private final String keystoreAlias;

    private KeyGenParameterSpec(String keystoreAlias) {
        this.keystoreAlias = keystoreAlias;
    }

    public String getKeystoreAlias() {
        return keystoreAlias;
    }

    public static final class Builder {
        private final String keystoreAlias;

        public Builder(String keystoreAlias, int purposes) {
            this.keystoreAlias = keystoreAlias;
        }

        public Builder setDigests(String... digests) {
            return this;
        }

        public KeyGenParameterSpec build() {
            return new KeyGenParameterSpec(keystoreAlias);
        }
    }
}
