using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule product search model
/// </summary>
public record ShippingRuleProductSearchModel : BaseSearchModel
{
    /// <summary>
    /// Gets or sets the shipping rule id
    /// </summary>
    public int ShippingRuleId { get; set; }
}
