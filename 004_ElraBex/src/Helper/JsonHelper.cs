/*
 * Converts between objects and JSON text with Newtonsoft.Json default settings; the async forms
 * run the same conversion on the thread pool.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ElraBex.Helper;

public static class JsonHelper
{
    public static async Task<T> ToObjectAsync<T>(string value)
    {
        return await Task.Run(() => ToObject<T>(value));
    }

    public static async Task<string> StringifyAsync(object value)
    {
        return await Task.Run(() => Stringify(value));
    }

    public static T ToObject<T>(string value)
    {
        return JsonConvert.DeserializeObject<T>(value);
    }

    public static string Stringify(object value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
