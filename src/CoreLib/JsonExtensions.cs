// Part of Alpha.UtilidadesCalnonix.CoreLib, the maker's utility library, written here since it can't be had.
using Newtonsoft.Json;

namespace Alpha.UtilidadesCalnonix.CoreLib.Util
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Uses Newtonsoft's default settings, so property names keep their C# casing.
        /// </summary>
        public static string ToJson(this object Obj)
        {
            return JsonConvert.SerializeObject(Obj);
        }
    }
}
