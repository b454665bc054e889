// Replaces part of the maker's TeamRobot library (no registry serves it): JSON, settings binding and
// the null-safe enumeration helper, over Newtonsoft.Json and Microsoft.Extensions.Configuration.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TeamRobot
{
    public static class JsonUtility
    {
        public static string SerializeObject(object obj)
        {
            return SerializeObject(obj, false, false, false);
        }

        /// <summary>
        /// ignoreNulls leaves null members out; enumsAsStrings writes enum names instead of numbers.
        /// </summary>
        public static string SerializeObject(object obj, bool indented, bool ignoreNulls, bool enumsAsStrings)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include
            };
            if (enumsAsStrings)
            {
                settings.Converters.Add(new StringEnumConverter());
            }
            return JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None, settings);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T Clone<T>(T obj)
        {
            return DeserializeObject<T>(SerializeObject(obj));
        }

        /// <summary>
        /// The JSON text gzipped into a memory stream positioned at its start.
        /// </summary>
        public static MemoryStream SerializeObjectToGzippedStream(object obj)
        {
            var stream = new MemoryStream();
            using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
            {
                var bytes = Encoding.UTF8.GetBytes(SerializeObject(obj));
                gzip.Write(bytes, 0, bytes.Length);
            }
            stream.Position = 0;
            return stream;
        }
    }

    public static class ConfigUtility
    {
        /// <summary>
        /// A new T bound to the configuration section named like the type.
        /// </summary>
        public static T CreateSettings<T>(IConfiguration config) where T : new()
        {
            var settings = new T();
            config.GetSection(typeof(T).Name).Bind(settings);
            return settings;
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// The sequence itself, or an empty one when it is null.
        /// </summary>
        public static IEnumerable<T> If<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }
    }

    /// <summary>
    /// The library's own settings; the client only passes them on.
    /// </summary>
    public class TrSettings
    {
    }

    public class ErrorData
    {
        public string Id { get; set; } = TrUtil.NewGuid();
        public string Message { get; set; }
        public string Type { get; set; }
        public string StackTrace { get; set; }
    }
}
