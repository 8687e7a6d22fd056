/*
 * Json.NET contract resolver that turns every instance property and field, public or not, into a
 * JSON member. Each member is forced readable and writable, so values without public accessors are
 * written out and set back on deserialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Alpha.Scrap.SessionManager
{
    public class SerializeAllContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            .Select(p => CreateProperty(p, memberSerialization))
                            .Union(
                              type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              .Select(f => CreateProperty(f, memberSerialization))
                              ).ToList();
            // Without these flags, members with private getters or setters would be skipped.
            properties.ForEach(p => { p.Writable = true; p.Readable = true; });
            return properties;
        }
    }
}
