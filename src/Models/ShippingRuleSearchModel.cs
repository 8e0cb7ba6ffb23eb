using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule search model
/// </summary>
public record ShippingRuleSearchModel : BaseSearchModel
{
    /// <summary>
    /// Gets or sets the shipping rule id
    /// </summary>
    public int ShippingRuleId { get; set; }
}
