using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a shipping coupon code
/// </summary>
public class ShippingRuleCouponCode : BaseEntity
{
    /// <summary>
    /// Gets or sets the shipping rule identifier
    /// </summary>
    public int ShippingRuleId { get; set; }

    /// <summary>
    /// Gets or sets the coupon code
    /// </summary>
    public string CouponCode { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether is the coupon code applied
    /// </summary>
    public bool Apply { get; set; }
}
