// Stand-in for JsonConvertHelp of the maker's shared library TALNELIX.ShareClass, which can't be had:
// the two members the program calls, handed on to Newtonsoft.Json.
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace TALNELIX.ShareClass
{
    public static class JsonConvertHelp
    {
        // Not inlined, so that Mono looks for Newtonsoft.Json only when the call runs, after
        // DoMainNew.Init has registered its AssemblyResolve handler.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
