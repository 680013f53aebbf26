/*
 * Compile-time connection settings for the network client: an endpoint with host and port, a
 * server key, a sessions URL, a hex hash and CIDR address ranges.
 */
namespace SuporteRemoto {
    // Constantes usadas pelo cliente de rede.
    internal static class NetworkBuildConfig {
        internal const string Endpoint = "vpn.remote-support.example:51821";
        internal const string ServerPublicKey = "mb3hwJmPK1r0u4h2Qcy3yEM15fJ6o54Ij3gDi0eluDE=";
        internal const string HttpsUrl = "https://vpn.remote-support.example:8443/v1/sessions";
        /// <summary>
        /// 64 hex characters, the length of a SHA-256 digest in hex.
        /// </summary>
        internal const string SpkiSha256 = "db20850cb147af0cde397cf1f0eeb771fd8d526a171844af4d798e41e306f360";
        internal const string ClientPool = "10.255.0.0/16";
        /// <summary>
        /// C# does not allow const arrays, so this is static readonly: the reference is fixed, but
        /// the elements can still be changed.
        /// </summary>
        internal static readonly string[] OperatorCidrs = new string[] { "10.254.0.0/24" };
    }
}
