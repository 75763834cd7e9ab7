/*
 * Holds the base64 SPKI public key used to check signed update manifests.
 */
namespace Evtarel.Launcher;

/// The node-signing public key, as a base64 SPKI.
internal static class PublicKey
{
    public const string Spki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJIKGQD5AgmU4AZ93WDsNvKEl0yzHvvdzi0lViH1cmH2SlsYb5FP2J9TLbkAuAzbzsAwLXM2MvKQpV6MIZlS7BQ==";
}
