/*
 * Holds supply-chain options: credentials for several distributor services, currency, sourcing
 * flags and a distributor priority list, each starting from a default value.
 */
using System.Collections.Generic;

namespace Bastion.Core.Bom
{
    public class SupplyChainSettings
    {
        public string NexarClientId { get; set; } = string.Empty;
        public string NexarClientSecret { get; set; } = string.Empty;
        public string MouserApiKey { get; set; } = string.Empty;
        public string DigiKeyClientId { get; set; } = string.Empty;
        public string DigiKeyClientSecret { get; set; } = string.Empty;
        public string LcscApiKey { get; set; } = string.Empty;
        public string Currency { get; set; } = "USD";
        
        public bool PreferAuthorizedDistributorsOnly { get; set; } = true;
        public bool EnableOfflineFallback { get; set; } = true;
        
        public List<string> PreferredDistributorPriority { get; set; } = new()
        {
            "DigiKey", "Mouser", "LCSC", "Arrow", "Newark", "RS Components"
        };

        /// <summary>
        /// Only the Nexar, Mouser, DigiKey and LCSC identifiers or keys are checked, not the
        /// secrets; a whitespace-only value counts as absent.
        /// </summary>
        public bool HasAnyLiveApiKey => 
            !string.IsNullOrWhiteSpace(NexarClientId) || 
            !string.IsNullOrWhiteSpace(MouserApiKey) || 
            !string.IsNullOrWhiteSpace(DigiKeyClientId) || 
            !string.IsNullOrWhiteSpace(LcscApiKey);
    }
}
