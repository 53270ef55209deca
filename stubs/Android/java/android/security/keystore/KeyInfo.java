// Stand-in for the Android platform's KeyInfo: where a keystore key is held.
package android.security.keystore;

import java.security.spec.KeySpec;

public final class KeyInfo implements KeySpec {
    private final boolean insideSecureHardware;
    private final int securityLevel;

    public KeyInfo(boolean insideSecureHardware, int securityLevel) {
        this.insideSecureHardware = insideSecureHardware;
        this.securityLevel = securityLevel;
    }

    public boolean isInsideSecureHardware() {
        return insideSecureHardware;
    }

    public int getSecurityLevel() {
        return securityLevel;
    }
}
