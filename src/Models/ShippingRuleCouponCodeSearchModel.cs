using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule couponcode search model
/// </summary>
public record ShippingRuleCouponCodeSearchModel : BaseSearchModel
{
    /// <summary>
    /// Gets or sets the shipping rule id
    /// </summary>
    public int ShippingRuleId { get; set; }

    /// <summary>
    /// Gets or sets the apply flag
    /// </summary>
    public bool Apply { get; set; }

}
