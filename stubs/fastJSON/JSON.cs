// Stand-in for the fastJSON library, which no package registry here serves. It holds only the
// members the project calls and hands the work to System.Text.Json. Type extensions are never
// written: UseExtensions is kept for the callers, which turn it off.
using System.Text.Json;

namespace fastJSON
{
    public class JSONParameters
    {
        public bool UseExtensions;

        public bool ShowReadOnlyProperties;
    }

    public static class JSON
    {
        // System.Text.Json caches what it learns of each type in its options, so the plain ones are kept
        private static readonly JsonSerializerOptions PlainOptions = Options(new JSONParameters(), false);

        public static string ToJSON(object obj)
        {
            return JsonSerializer.Serialize(obj, PlainOptions);
        }

        public static string ToNiceJSON(object obj, JSONParameters parameters)
        {
            return JsonSerializer.Serialize(obj, Options(parameters, true));
        }

        public static T ToObject<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, PlainOptions);
        }

        private static JsonSerializerOptions Options(JSONParameters parameters, bool indented)
        {
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indented,
                IgnoreReadOnlyProperties = !parameters.ShowReadOnlyProperties
            };
        }
    }
}
