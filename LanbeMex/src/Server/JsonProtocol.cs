/*
 * Parses incoming command messages and builds response and event messages as compact JSON strings
 * with System.Text.Json nodes. ParseCommand turns one message into a tuple or null, and the Get
 * helpers read typed values out of its data object with fallbacks. Each Create method builds a
 * fresh JsonObject and serializes it with the shared options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeMex.Server;

/// <summary>
/// Frontend-to-backend JSON protocol: commands carry "command", "requestId" and "data";
/// responses echo "response" + "requestId"; events carry "event" + "data".
/// </summary>
public static class JsonProtocol
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Returns null for invalid JSON, a non-object root, a missing or empty command, or a command,
    /// requestId or data of the wrong type, since those throw inside the try. A missing requestId
    /// becomes 0 and missing data an empty object.
    /// </summary>
    public static (string command, long requestId, JsonObject data)? ParseCommand(string json)
    {
        try
        {
            var obj = JsonNode.Parse(json) as JsonObject;
            if (obj is null) return null;

            var cmd = obj["command"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(cmd)) return null;

            long reqId = 0;
            if (obj["requestId"] != null) reqId = obj["requestId"]!.GetValue<long>();

            var data = obj["data"]?.AsObject() ?? new JsonObject();
            return (cmd, reqId, data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The data node is attached to the new response, and System.Text.Json rejects a node that
    /// already has a parent, so pass one not yet placed in another tree; CreateEvent has the same
    /// rule.
    /// </summary>
    public static string CreateSuccessResponse(string responseType, long requestId, JsonObject? data = null)
    {
        var resp = new JsonObject
        {
            ["response"] = responseType,
            ["requestId"] = requestId,
            ["success"] = true
        };
        if (data != null) resp["data"] = data;
        return resp.ToJsonString(SerializerOptions);
    }

    public static string CreateErrorResponse(string responseType, long requestId, string error)
    {
        var resp = new JsonObject
        {
            ["response"] = responseType,
            ["requestId"] = requestId,
            ["success"] = false,
            ["error"] = error
        };
        return resp.ToJsonString(SerializerOptions);
    }

    public static string CreateEvent(string eventType, JsonObject data)
    {
        var evt = new JsonObject
        {
            ["event"] = eventType,
            ["data"] = data
        };
        return evt.ToJsonString(SerializerOptions);
    }

    /// <summary>
    /// Missing keys, JSON null and values of another type, such as the string "1.5", all return
    /// defaultValue.
    /// </summary>
    public static double GetDouble(JsonObject data, string key, double defaultValue = 0)
    {
        var node = data[key];
        if (node == null) return defaultValue;
        try { return node.GetValue<double>(); } catch { return defaultValue; }
    }

    /// <summary>
    /// Unlike the other getters there is no try, so a present but non-string value throws to the
    /// caller.
    /// </summary>
    public static string GetString(JsonObject data, string key, string defaultValue = "")
    {
        return data[key]?.GetValue<string>() ?? defaultValue;
    }

    public static bool GetBool(JsonObject data, string key, bool defaultValue = false)
    {
        var node = data[key];
        if (node == null) return defaultValue;
        try { return node.GetValue<bool>(); } catch { return defaultValue; }
    }

    /// <summary>
    /// A fractional number such as 2.5 cannot be read as int and returns defaultValue.
    /// </summary>
    public static int GetInt(JsonObject data, string key, int defaultValue = 0)
    {
        var node = data[key];
        if (node == null) return defaultValue;
        try { return node.GetValue<int>(); } catch { return defaultValue; }
    }

    /// <summary>
    /// Returns null for a missing key or JSON null, but throws when the value is present and not an
    /// object.
    /// </summary>
    public static JsonObject? GetObject(JsonObject data, string key)
    {
        return data[key]?.AsObject();
    }
}
