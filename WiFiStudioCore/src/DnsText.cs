using System.Globalization;

namespace WiFiStudio.Core
{
    /// <summary>
    /// What the two apps say when a DNS test fails.
    /// </summary>
    public static class DnsText
    {
        public const string NxDomain = "The resolver says the name does not exist (NXDOMAIN)";
        public const string ServFail = "The resolver could not answer (SERVFAIL)";
        public const string Refused = "The resolver refused the query (REFUSED)";
        public const string Timeout = "No answer from the resolver in 2 s";
        public const string Other = "The DNS lookup failed";
        public const string NoServer = "No DNS server is set on this PC";

        /// <summary>The text for a kind of failure; any kind not listed gets the general one.</summary>
        public static string Of(string kind) => kind switch
        {
            "nxdomain" => NxDomain,
            "servfail" => ServFail,
            "refused" => Refused,
            "timeout" => Timeout,
            _ => Other,
        };

        /// <summary>
        /// Invariant culture keeps the number in plain digits whatever the PC's locale.
        /// </summary>
        public static string Code(int rcode) =>
            "The resolver answered with error code " + rcode.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Texts of 160 characters or fewer come back unchanged. Longer ones keep only their first
        /// 160.
        /// </summary>
        public static string Clip(string text) => text.Length <= 160 ? text : text[..160];
    }
}
