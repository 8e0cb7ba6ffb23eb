/*
 * Persisted plugin options, including the Version that update checks compare against the release
 * version.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Shipping.ShippingRules;

public class ShippingRulesSettings : ISettings
{
    public bool Enabled { get; set; }
    public int Version { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
}
