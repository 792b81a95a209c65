/*
 * Converts JSON text from the page into UserInfosEvent or CallControlEvent objects, and turns
 * PostMessageData into JSON, all through one shared set of serializer options. Parsing goes
 * through FromJSON, which turns any exception into a logged error and a null result, so callers
 * must handle null.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace cti_win.Sources.Utils
{
    /// <summary>
    /// Reads the page's messages and writes the replies, as camelCase JSON.
    /// </summary>
    public static class WebViewEventsUtils
    {
        /// <summary>
        /// The Web defaults give camelCase names and case-insensitive reading. Null properties are
        /// left out of the output, so the page sees missing fields rather than null values.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static UserInfosEvent? JSONToUserInfosEvent(string json)
        {
            return FromJSON<UserInfosEvent>(json);
        }

        public static CallControlEvent? JSONToCallControlEvent(string json)
        {
            return FromJSON<CallControlEvent>(json);
        }

        public static string PostMessageDataToJSON(PostMessageData postMessageData)
        {
            return JsonSerializer.Serialize(postMessageData, _options);
        }

        private static T? FromJSON<T>(string json) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, _options);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(nameof(WebViewEventsUtils), $"FromJSON<{typeof(T).Name}>", ex);
            }
            return null;
        }
    }
}
