// Stand-in for the Android platform's Java interop layer (Java.Lang, Java.Lang.Reflect,
// Java.Interop, Android.Runtime): static calls into the app's Java classes run in one `java` child
// process (stubs/Android/java/AndroidRuntimeHost.java), started on first use. Only static methods
// that take and return strings or booleans are carried.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Android.Runtime;
using Java.Interop;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr javaReference, JniHandleOwnership transfer) { }

        public virtual JniPeerMembers JniPeerMembers => throw new NotSupportedException();
        protected virtual IntPtr ThresholdClass => IntPtr.Zero;
        protected virtual Type ThresholdType => GetType();

        public void Dispose() { }
    }

    public sealed class String(string value) : Object
    {
        public override string ToString() => value;
    }

    public sealed class Boolean(bool value) : Object
    {
        public bool BooleanValue() => value;
    }

    public sealed class Class(string name) : Object
    {
        public string Name { get; } = name;

        public static Class FromType(Type type) => new(type.Namespace!.ToLowerInvariant() + "." + type.Name);

        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes) => new(Name, name, parameterTypes.Select(type => type.Name).ToArray());
    }

    public sealed class ClassLoader : Object
    {
        public Class LoadClass(string name) => new(name);
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method(string owner, string name, string[] parameterTypes) : Object
    {
        public Object? Invoke(Object? obj, params Object[] args) => JavaProcess.CallStatic(owner, name, parameterTypes, args.Select(arg => arg.ToString()).ToArray()) switch
        {
            bool value => new Boolean(value),
            string value => new String(value),
            _ => null
        };
    }
}

namespace Java.Security
{
    public sealed class KeyStore { }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
    {
        public JniType JniPeerType { get; } = new();
        public Type ManagedPeerType { get; } = managedPeerType;
        public JniStaticMethods StaticMethods { get; } = new(jniPeerTypeName.Replace('/', '.'));
    }

    public sealed class JniType
    {
        public JniObjectReference PeerReference { get; }
    }

    public readonly struct JniObjectReference(IntPtr handle)
    {
        public IntPtr Handle { get; } = handle;
    }

    public readonly struct JniArgumentValue(IntPtr value)
    {
        internal IntPtr Value { get; } = value;
    }

    /// <summary>
    /// A member is encoded as "name.(parameter types)return type"; only object parameters are read.
    /// </summary>
    public sealed unsafe class JniStaticMethods(string className)
    {
        public bool InvokeBooleanMethod(string encodedMember, JniArgumentValue* parameters) => (bool)Call(encodedMember, parameters)!;

        public JniObjectReference InvokeObjectMethod(string encodedMember, JniArgumentValue* parameters) => new(JNIEnv.NewString((string?)Call(encodedMember, parameters)));

        private object? Call(string encodedMember, JniArgumentValue* parameters)
        {
            var dot = encodedMember.IndexOf('.');
            var signature = encodedMember[(dot + 1)..encodedMember.IndexOf(')')];
            var types = Regex.Matches(signature, "L([^;]+);").Select(match => match.Groups[1].Value.Replace('/', '.')).ToArray();
            var args = new string?[types.Length];
            for (var i = 0; i < types.Length; i++)
            {
                args[i] = JNIEnv.GetString(parameters[i].Value, JniHandleOwnership.DoNotTransfer);
            }
            return JavaProcess.CallStatic(className, encodedMember[..dot], types, args);
        }
    }

    /// <summary>
    /// One request line of Base64 fields (class, method, comma-joined parameter types, arguments);
    /// one reply line: a type letter (n, z, s, or e for a Java exception) and a Base64 value.
    /// </summary>
    internal static class JavaProcess
    {
        private static readonly object Sync = new();
        private static Process? _process;

        public static object? CallStatic(string className, string method, string[] parameterTypes, string?[] args)
        {
            lock (Sync)
            {
                _process ??= Process.Start(new ProcessStartInfo("java", ["-cp", Path.Combine(AppContext.BaseDirectory, "java"), "AndroidRuntimeHost"])
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                })!;
                string[] fields = [className, method, string.Join(",", parameterTypes), .. args.Select(arg => arg ?? "")];
                _process.StandardInput.WriteLine(string.Join(" ", fields.Select(field => Convert.ToBase64String(Encoding.UTF8.GetBytes(field)))));
                var reply = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("java process ended");
                var value = Encoding.UTF8.GetString(Convert.FromBase64String(reply[1..]));
                return reply[0] switch
                {
                    'n' => null,
                    'z' => value == "true",
                    's' => value,
                    _ => throw new InvalidOperationException(value)
                };
            }
        }
    }
}

namespace Android.Runtime
{
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { }
        public RegisterAttribute(string name, string signature, string connector) { }

        public bool DoNotGenerateAcw { get; set; }
    }

    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef }

    public sealed class XAPeerMembers(string jniPeerTypeName, Type managedPeerType) : JniPeerMembers(jniPeerTypeName, managedPeerType);

    /// <summary>
    /// Local references are handles to strings kept here until they are deleted or transferred.
    /// </summary>
    public static class JNIEnv
    {
        private static readonly Dictionary<IntPtr, string> LocalReferences = new();
        private static long _next;

        public static IntPtr NewString(string? text)
        {
            if (text is null)
            {
                return IntPtr.Zero;
            }
            lock (LocalReferences)
            {
                var handle = (IntPtr)(++_next);
                LocalReferences[handle] = text;
                return handle;
            }
        }

        public static string GetString(IntPtr handle, JniHandleOwnership transfer)
        {
            lock (LocalReferences)
            {
                LocalReferences.TryGetValue(handle, out var text);
                if (transfer == JniHandleOwnership.TransferLocalRef)
                {
                    LocalReferences.Remove(handle);
                }
                return text!;
            }
        }

        public static void DeleteLocalRef(IntPtr handle)
        {
            lock (LocalReferences)
            {
                LocalReferences.Remove(handle);
            }
        }
    }
}
