/*
 * Exposes the generated Android resource constants under the app namespace by inheriting them from
 * the designer base type.
 */
using _Microsoft.Android.Resource.Designer;

namespace NovaTv.Android
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Android.Resource.Designer", "16.2.17")]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
#pragma warning restore 1591
