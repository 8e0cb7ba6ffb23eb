using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a shipping product
/// </summary>
public class ShippingRuleProduct : BaseEntity
{
    /// <summary>
    /// Gets or sets the shipping rule identifier
    /// </summary>
    public int ShippingRuleId { get; set; }

    /// <summary>
    /// Gets or sets the product identifier
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the attributes in XML format
    /// </summary>
    public string AttributesXml { get; set; }
}
