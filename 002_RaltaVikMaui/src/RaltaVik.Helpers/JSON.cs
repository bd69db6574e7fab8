/*
 * Thin wrappers over Json.NET with its default settings; ToJsonString is an extension on any
 * object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaltaVik.Helpers;

public static class JSON
{
    public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);

    public static JToken ToJsonDynamic(string json) => JToken.Parse(json);

    public static string ToJsonString(this object obj) => JsonConvert.SerializeObject(obj);
}
