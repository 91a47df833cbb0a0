/*
 * Converts objects to and from UTF-8 JSON text with DataContractJsonSerializer, building a
 * serializer for the requested or runtime type on each call. Both directions report blank input, a
 * null value or any serialization exception as null instead of throwing, so callers only need to
 * test for null.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SupportConsole.Core
{
    /// <summary>잘못된 JSON은 null (예외 없음)</summary>
    public static class Json
    {
        public static T To<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(T));
                    // The as-cast also yields null when the object that was read is not a T.
                    return ser.ReadObject(ms) as T;
                }
            }
            catch (Exception) { return null; }
        }

        public static string From(object value)
        {
            if (value == null) return null;
            try
            {
                using (var ms = new MemoryStream())
                {
                    var ser = new DataContractJsonSerializer(value.GetType());
                    ser.WriteObject(ms, value);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception) { return null; }
        }
    }
}
