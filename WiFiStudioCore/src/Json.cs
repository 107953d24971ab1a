/*
 * Shared JSON helpers: camelCase serializer options, a dictionary builder from key/value pairs,
 * and lookups that return null or default instead of throwing.
 */
using System.Text.Json;
namespace WiFiStudio.Core;
/// <summary>
/// Text returns only string-valued properties, Child returns a default element when the property is
/// missing, and Number returns only finite numbers.
/// </summary>
public static class Json { public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }; public static Dictionary<string,object?> Obj(params (string,object?)[] pairs)=>pairs.ToDictionary(x=>x.Item1,x=>x.Item2); public static string? Text(this JsonElement j,string key)=>j.ValueKind==JsonValueKind.Object&&j.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null; public static JsonElement Child(this JsonElement j,string key)=>j.ValueKind==JsonValueKind.Object&&j.TryGetProperty(key,out var v)?v:default; public static double? Number(this JsonElement j,string key){var v=j.Child(key);return v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var x)&&double.IsFinite(x)?x:null;}}
