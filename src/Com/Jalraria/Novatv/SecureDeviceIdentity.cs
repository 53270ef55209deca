/*
 * Exposes a Java class's static device-identity calls to .NET through JNI. Each property and
 * method looks up its Java static method in the shared _members table by a "name.signature" key,
 * invokes it, and turns any returned Java string into a .NET string while freeing the JNI local
 * reference. No instance state is kept, and instances only ever wrap Java objects that already
 * exist.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Jalraria.Novatv
{
    [Register("com/jalraria/novatv/SecureDeviceIdentity", DoNotGenerateAcw = true)]
    public sealed class SecureDeviceIdentity : Java.Lang.Object
    {
        /// <summary>
        /// Binds the Java class path to this type once; every JNI call below resolves its method
        /// through this table.
        /// </summary>
        private static readonly JniPeerMembers _members =
            new XAPeerMembers("com/jalraria/novatv/SecureDeviceIdentity", typeof(SecureDeviceIdentity));

        internal static IntPtr class_ref => _members.JniPeerType.PeerReference.Handle;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass => _members.JniPeerType.PeerReference.Handle;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override Type ThresholdType => _members.ManagedPeerType;

        /// <summary>
        /// Used by the runtime to wrap a Java reference it already holds; transfer says whether
        /// this wrapper takes ownership of that reference.
        /// </summary>
        internal SecureDeviceIdentity(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer) { }

        public static unsafe bool IsHardwareBacked
        {
            [Android.Runtime.Register("isHardwareBacked", "()Z", "")]
            get
            {
                return _members.StaticMethods.InvokeBooleanMethod("isHardwareBacked.()Z", null);
            }
        }

        public static unsafe string PublicKeyBase64
        {
            [Android.Runtime.Register("getPublicKeyBase64", "()Ljava/lang/String;", "")]
            get
            {
                const string __id = "getPublicKeyBase64.()Ljava/lang/String;";
                var __rm = _members.StaticMethods.InvokeObjectMethod(__id, null);
                // TransferLocalRef hands the returned local reference to GetString, which copies
                // the characters and frees the reference, so repeated reads do not leak local
                // references.
                return JNIEnv.GetString(__rm.Handle, Android.Runtime.JniHandleOwnership.TransferLocalRef);
            }
        }

        public static unsafe string SecurityLevel
        {
            [Android.Runtime.Register("getSecurityLevel", "()Ljava/lang/String;", "")]
            get
            {
                const string __id = "getSecurityLevel.()Ljava/lang/String;";
                var __rm = _members.StaticMethods.InvokeObjectMethod(__id, null);
                return JNIEnv.GetString(__rm.Handle, Android.Runtime.JniHandleOwnership.TransferLocalRef);
            }
        }

        [Android.Runtime.Register("signChallenge", "(Ljava/lang/String;)Ljava/lang/String;", "")]
        public static unsafe string SignChallenge(string p0)
        {
            const string __id = "signChallenge.(Ljava/lang/String;)Ljava/lang/String;";
            // NewString creates a Java local reference that must stay alive during the call, so it
            // is released in finally, which also runs when the Java method throws.
            IntPtr __p0 = JNIEnv.NewString(p0);
            try
            {
                // The single argument slot lives on the stack, so no heap allocation is made per
                // call.
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(__p0);
                var __rm = _members.StaticMethods.InvokeObjectMethod(__id, __args);
                return JNIEnv.GetString(__rm.Handle, Android.Runtime.JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(__p0);
            }
        }
    }
}
