using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Zaltatia {
    /// <summary>JSON for bridge messages, manifests and stored settings, up to the 96 MB message limit.</summary>
    static class Json {
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 96 * 1024 * 1024 }; }
        public static string Encode(object value) { return Serializer().Serialize(value); }
        /// <summary>Anything but a JSON object is refused with an IOException.</summary>
        public static Dictionary<string,object> Object(string text) {
            object value;
            try { value = Serializer().DeserializeObject(text); } catch (ArgumentException) { value = null; } catch (InvalidOperationException) { value = null; }
            var result = value as Dictionary<string,object>;
            if (result == null) throw new IOException("Expected a JSON object.");
            return result;
        }
        public static string Text(Dictionary<string,object> d, string key, string fallback) {
            object value; if (d == null || !d.TryGetValue(key, out value) || value == null || value is Dictionary<string,object> || value is object[]) return fallback;
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>Whole numbers within the int range; anything else gives the fallback.</summary>
        public static int Number(Dictionary<string,object> d, string key, int fallback) {
            object value; if (d == null || !d.TryGetValue(key, out value) || !(value is int || value is long || value is decimal || value is double)) return fallback;
            decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return number == decimal.Truncate(number) && number >= int.MinValue && number <= int.MaxValue ? (int)number : fallback;
        }
        public static bool Bool(Dictionary<string,object> d, string key) { object value; return d != null && d.TryGetValue(key, out value) && value is bool && (bool)value; }
        public static object[] Array(Dictionary<string,object> d, string key) { object value; return d != null && d.TryGetValue(key, out value) && value is object[] ? (object[])value : new object[0]; }
    }
}
