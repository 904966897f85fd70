// Stands in for the Utf8Json package, which the registry does not serve: only the two members
// that kasrsdk calls, handing the work on to System.Text.Json with public fields included and
// member names as written.
using System.Text.Json;

namespace Utf8Json
{
    public static class JsonSerializer
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T Deserialize<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
        }

        public static string ToJsonString<T>(T value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value, options);
        }
    }
}
