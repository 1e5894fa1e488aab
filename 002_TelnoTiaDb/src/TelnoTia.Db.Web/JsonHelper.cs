/*
 * Converts between JSON text and plain .NET values with Newtonsoft.Json, and uses the same
 * settings in both directions: nulls are kept, dates use the Microsoft \/Date(...)\/ form, and
 * dates are treated as UTC. DeserializeRequest takes the JSON text out of an ASP.NET request and
 * hands it to Deserialize, which parses a top-level object. Every value then passes through
 * DeserializeValue, which recursively turns JArray, JObject and JValue tokens into List<object>,
 * Dictionary<string, object> and bare scalars. The result holds no Newtonsoft token types, so
 * callers can walk it with ordinary collection casts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Web;

using Newtonsoft.Json.Linq;
using System.Data.Common;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Web
{
    public class JsonHelper
    {
        /// <summary>
        /// Сериализация объекта в Json.
        /// </summary>
        public static string Serialize(object data)
        {
            using (StringWriter writer = new StringWriter())
            {
                // Include writes null members as explicit nulls instead of dropping them. The date
                // settings match those used when parsing, so a date round-trips as the same UTC
                // instant.
                var serializer = new JsonSerializer() {
                    NullValueHandling = NullValueHandling.Include,
                    DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                };
                serializer.Serialize(writer, data);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Десериализация запроса.
        /// Если данные пришли Form - параметром, значит запрос был GET или POST,
        /// например <javascript>$.get(url, {haha: true, now: new Date()}, ) </javascript>.
        /// В противном случае запрос был POST, а данные запросом в Json-формате,
        /// <javascript>$.post(url, JSON.stringify(data), function(){});</javascript>.
        /// </summary>
        public static IDictionary<string, object> DeserializeRequest(HttpContext context)
        {
            IDictionary<string, object> hashtable = null;
            // The request is read only if the form has at least one field or a raw body was filed
            // under the null key; otherwise the caller gets an empty dictionary.
            if (context.Request.Form.Count > 0 || !string.IsNullOrEmpty(context.Request.Params[null]))
            {
                string jsonText = null;
                if (context.Request.Form.Count == 0)
                {
                    // With no form fields, the whole JSON body sits under the null key, as when a
                    // client posts JSON.stringify(data) with no '=' in it.
                    jsonText = context.Request.Params[null];
                }
                else
                {
                    // With form fields, only the first value is taken as the JSON text, so a
                    // request whose first field is not JSON ends up in the fallback below.
                    jsonText = context.Request.Form[0];
                    // Mono files a body with no '=' as a key with an empty value (.NET: the value of a null key)
                    if (string.IsNullOrEmpty(jsonText) && Type.GetType("Mono.Runtime") != null)
                    {
                        jsonText = context.Request.Form.GetKey(0);
                    }
                }
                // If parsing fails and the request had form fields, the form's own string form is
                // URL-decoded and parsed instead. A second failure, or a failure on a null-key
                // body, propagates to the caller.
                try
                {
                    hashtable = Deserialize(jsonText);
                }
                catch (Exception ex) when (context.Request.Form.Count > 0) {
                    jsonText = HttpUtility.UrlDecode(context.Request.Form.ToString());
                    hashtable = Deserialize(jsonText);
                }
            }
            // Callers always get a dictionary: a missing body, an empty string or a JSON null all
            // end up as an empty one.
            if (hashtable == null)
            {
                hashtable = new Dictionary<string, object>();
            }
            return hashtable;
        }

        /// <summary>
        /// Parses a JSON object into a dictionary whose values are converted by DeserializeValue.
        /// Null or empty text returns null, and so does the literal null; a root that is not an
        /// object makes the serializer throw. For example, {"a":[1,{"b":null}]} yields a -&gt; List
        /// { 1, Dictionary { b -&gt; null } }.
        /// </summary>
        public static IDictionary<string, object> Deserialize(string jsonText)
        {
            if (!string.IsNullOrEmpty(jsonText))
            {
                using (StringReader sr = new StringReader(jsonText))
                {
                    using (JsonTextReader tr = new JsonTextReader(sr))
                    {                       

                        var serializer = new JsonSerializer() {
                            NullValueHandling = NullValueHandling.Include,
                            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                            DateTimeZoneHandling = DateTimeZoneHandling.Utc
                        };
                        // Only the top level comes back as a real dictionary; nested arrays and
                        // objects are still JToken instances, hence the converting copy below.
                        var hashtable = serializer.Deserialize<Dictionary<string, object>>(tr);
                        if (hashtable != null) {
                            var result = new Dictionary<string, object>();
                            foreach (var entry in hashtable)
                            {
                                result.Add(entry.Key, DeserializeValue(entry.Value));
                            }
                            return result;
                        }
                        return hashtable;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Walks a token tree recursively. Arrays become List&lt;object&gt; in the same order,
        /// objects become Dictionary&lt;string, object&gt;, and a JValue is unwrapped to its
        /// underlying CLR value, which is null for a JSON null. A value that is not a token goes
        /// straight to DeserializeScalar.
        /// </summary>
        public static object DeserializeValue(object value)
        {
            if (value is JArray)
            {
                var result = new List<object>();
                foreach (JToken item in ((JArray)value))
                {
                    result.Add(DeserializeValue(item));
                }
                return result;
            }
            else if (value is JValue)
            {
                var jValue = value as JValue;
                return DeserializeScalar(jValue.Value);
            }
            else if (value is JObject)
            {
                var result = new Dictionary<string, object>();
                foreach (var entry in (JObject)value)
                {
                    result.Add(entry.Key, DeserializeValue(entry.Value));
                }
                return result;
            }

            return DeserializeScalar(value);
        }

        /// <summary>
        /// Works like Deserialize but accepts any JSON root: an array gives a List&lt;object&gt;,
        /// an object gives a Dictionary&lt;string, object&gt;, and a scalar gives its plain value.
        /// Null or empty text returns null.
        /// </summary>
        public static object DeserializeJson(string jsonText)
        {
            if (!string.IsNullOrEmpty(jsonText)) {
                using (StringReader sr = new StringReader(jsonText))
                {
                    using (JsonTextReader tr = new JsonTextReader(sr))
                    {
                        var serializer = new JsonSerializer() {
                            NullValueHandling = NullValueHandling.Include,
                            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                            DateTimeZoneHandling = DateTimeZoneHandling.Utc
                        };
                        var deserialized = serializer.Deserialize(tr);

                        return DeserializeValue(deserialized);
                    }
                }
            }

            return null;
        }
        


        /// <summary>
        /// DBNull becomes null; every other value, DateTime included, is returned as it is.
        /// </summary>
        private static object DeserializeScalar(object value)
        {
            if (value is DBNull)
            {
                return null;
            }
            else if (value is DateTime)
            {
                return (DateTime)value;
            }
            else
                return value;
        }


    }
}
