/*
 * Adds an extension method that serializes any object to a JSON string with Nancy's
 * JavaScriptSerializer.
 */
using Nancy.Json;

namespace BaseServices.Util
{
    public static class JSONHelper
    {
        public static string ToJSON(this object obj)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);

        }
    }
}
