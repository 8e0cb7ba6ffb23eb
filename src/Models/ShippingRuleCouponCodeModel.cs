using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule couponcode model.
/// </summary>
public record ShippingRuleCouponCodeModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the shipping rule id
    /// </summary>
    public int ShippingRuleId { get; set; }

    /// <summary>
    /// Gets or sets the coupon code
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.CouponCode.Fields.CouponCode")]
    public string CouponCode { get; set; }

    /// <summary>
    /// Gets or sets the apply flag
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.CouponCode.Fields.Apply")]
    public bool Apply { get; set; }
}
