using System.Collections.Generic;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

/// <summary>
/// Contains extension methods for collections received from the <see cref="IShippingRulesService"/>
/// </summary>
public static class ShippingRulesServiceExtensions
{
    /// <summary>
    /// Finds a specific ShippingRuleProduct item from a collection.
    /// </summary>
    public static ShippingRuleProduct FindShippingRuleProduct(this IList<ShippingRuleProduct> source, int productId, int shippingRuleId)
    {
        foreach (var product in source)
            if (product.ProductId == productId && product.ShippingRuleId == shippingRuleId && string.IsNullOrWhiteSpace(product.AttributesXml))
                return product;

        return null;
    }
    /// <summary>
    /// Finds a specific ShippingRuleCouponCode item from a collection.
    /// </summary>
    public static ShippingRuleCouponCode FindShippingRuleCouponCode(this IList<ShippingRuleCouponCode> source, string couponCode, int shippingRuleId)
    {
        foreach (var coupon in source)
            if (coupon.CouponCode == couponCode && coupon.ShippingRuleId == shippingRuleId)
                return coupon;

        return null;
    }
}
