using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule couponcode list model
/// </summary>
public record ShippingRuleCouponCodeListModel : BasePagedListModel<ShippingRuleCouponCodeModel>
{
}
