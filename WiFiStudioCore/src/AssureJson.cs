/*
 * Converts values to and from JSON with one shared set of options, and converts the sensor config
 * to and from a flat JSON object. ReadConfig reads each known key through typed helpers that
 * return null when the key is missing or holds another type, so the default applies, and it copies
 * every other key into Extra. WriteConfig writes the known fields and then adds Extra, skipping
 * known keys so an extra can never replace a typed field. The known-key list also holds "token"
 * and "authorization", which no field reads, so both are dropped on read and on write. WriteConfig
 * writes only TokenProtected, never Token.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WiFiStudio.Core
{
    public static class AssureJson
    {
        /// <summary>
        /// Bytes, Text and Parse all use these options. Null members are left out of the output, so
        /// an EnvPayload whose RequestId is null has no request_id key.
        /// </summary>
        public static readonly JsonSerializerOptions Wire = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = null,            // DTOs carry their own names
        };

        public static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Wire);
        public static string Text<T>(T value) => JsonSerializer.Serialize(value, Wire);
        /// <summary>
        /// On malformed input this throws JsonException; on the literal "null" it returns
        /// default(T).
        /// </summary>
        public static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json, Wire);

        // ---- the sensor config file ----

        /// <summary>
        /// Writes the config. Unknown keys kept in <see cref="SensorConfig.Extra"/>
        /// are carried through, so a newer build's settings survive an older
        /// build's write-back.
        /// </summary>
        public static string WriteConfig(SensorConfig config)
        {
            // The four non-nullable settings are always written, and so is
            // dnsPublicIntervalMinutes. The nullable ones are written only when they have a value.
            var o = new JsonObject
            {
                ["apiBase"] = config.ApiBase,
                ["allowRemoteScans"] = config.AllowRemoteScans,
                ["scanIntervalMinutes"] = config.ScanIntervalMinutes,
                ["startAtSignIn"] = config.StartAtSignIn,
            };
            if (config.TokenProtected != null) o["tokenProtected"] = config.TokenProtected;
            if (config.SensorName != null) o["sensorName"] = config.SensorName;
            if (config.SensorId != null) o["sensorId"] = config.SensorId;
            if (config.LastEnvScanAt != null) o["lastEnvScanAt"] = config.LastEnvScanAt;
            if (config.LastSpeedAt != null) o["lastSpeedAt"] = config.LastSpeedAt;
            if (config.LastDnsPublicAt != null) o["lastDnsPublicAt"] = config.LastDnsPublicAt;
            o["dnsPublicIntervalMinutes"] = config.DnsPublicIntervalMinutes;
            if (config.PairedAt != null) o["pairedAt"] = config.PairedAt;

            foreach (var kv in config.Extra)
            {
                // known and legacy secret keys are never echoed back from extras
                if (IsKnownKey(kv.Key)) continue;
                // A JsonNode can have only one parent, and this node already belongs to Extra, so
                // it is cloned before being added to o.
                o[kv.Key] = kv.Value?.DeepClone();
            }
            return o.ToJsonString();
        }

        /// <summary>
        /// Reads the config; absent or mistyped values keep their defaults and
        /// unrecognised keys are kept in <see cref="SensorConfig.Extra"/>.
        /// </summary>
        public static SensorConfig ReadConfig(string json)
        {
            var c = new SensorConfig();
            // Empty or whitespace input becomes "{}", so every default applies. A root that is not
            // an object, such as an array, fails the cast and returns a default config. Malformed
            // text still throws.
            var o = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject;
            if (o == null) return c;

            c.ApiBase = String(o, "apiBase") ?? "https://api.sensor-cloud.example";
            c.TokenProtected = String(o, "tokenProtected");
            c.SensorName = String(o, "sensorName");
            c.SensorId = String(o, "sensorId");
            c.AllowRemoteScans = Bool(o, "allowRemoteScans") ?? true;
            c.ScanIntervalMinutes = Int(o, "scanIntervalMinutes") ?? 10;
            c.LastEnvScanAt = Long(o, "lastEnvScanAt");
            c.LastSpeedAt = Long(o, "lastSpeedAt");
            c.LastDnsPublicAt = Long(o, "lastDnsPublicAt");
            // Negative values are clamped to 0, which disables the probe: -3 becomes 0. A missing
            // or non-integer value gives 5.
            c.DnsPublicIntervalMinutes = Int(o, "dnsPublicIntervalMinutes") is int dpi
                ? (dpi < 0 ? 0 : dpi) : 5;
            c.PairedAt = Long(o, "pairedAt");
            c.StartAtSignIn = Bool(o, "startAtSignIn") ?? true;

            // known and legacy keys are not carried as extras
            foreach (var kv in o)
            {
                if (IsKnownKey(kv.Key))
                {
                    continue;
                }
                // The node is cloned because it still belongs to o.
                c.Extra[kv.Key] = kv.Value?.DeepClone();
            }
            return c;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Token" is not a known key and would be kept in
        /// Extra.
        /// </summary>
        private static bool IsKnownKey(string key) =>
            key == "token" || key == "authorization" || key == "lastEnvScanAt"
            || key == "startAtSignIn" || key == "apiBase" || key == "tokenProtected"
            || key == "sensorName" || key == "sensorId" || key == "pairedAt"
            || key == "allowRemoteScans" || key == "scanIntervalMinutes"
            || key == "lastSpeedAt" || key == "lastDnsPublicAt"
            || key == "dnsPublicIntervalMinutes";

        /// <summary>
        /// An explicit JSON null makes o[key] a null node, so it fails the JsonValue test and
        /// counts as absent. A string "10" under an int key also yields null, so the default is
        /// used.
        /// </summary>
        private static string String(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        private static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
        private static int? Int(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
        private static long? Long(JsonObject o, string key)
        {
            if (!(o[key] is JsonValue v)) return null;
            if (v.TryGetValue<long>(out var l)) return l;
            // Tries long and then int. A string or fractional value fails both and gives null.
            return v.TryGetValue<int>(out var i) ? i : null;
        }
    }
}
