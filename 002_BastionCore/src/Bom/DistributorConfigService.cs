namespace Bastion.Core.Bom;
// SKELETON: replaced by the real implementation.
public class DistributorConfigService { public static DistributorConfigService Instance { get; } = new(); public SupplyChainSettings Settings { get; } = new(); public string ActiveConfigPath { get; } = "distributor_config.json"; }
