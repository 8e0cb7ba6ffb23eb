/*
 * Defines the cache keys for shipping rule data as shared static values. Each key carries the
 * common prefix as its prefix argument, so removing entries by that prefix clears all four kinds
 * together.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Caching;
using Nop.Services.Events;

namespace MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer (used for caching of presentation layer models)
/// </summary>
public class ModelCacheEventConsumer
{
    #region Constants

    public const string ShippingRules_Pattern_PrefixCacheKey = "MelveVo.ShippingRules.";


    #endregion Constants

    #region Fields

    /// <summary>
    /// The one key with no placeholder: a single entry for the full set.
    /// </summary>
    public static readonly CacheKey ShippingRule_All_CacheKey = new CacheKey(ShippingRules_Pattern_PrefixCacheKey + "all-All",
           ShippingRules_Pattern_PrefixCacheKey);

    /// <summary>
    /// The {0} slot takes a coupon code, so "ABC" gives "MelveVo.ShippingRules.couponCode-ABC".
    /// </summary>
    public static readonly CacheKey ShippingRule_CouponCode_CacheKey = new CacheKey(ShippingRules_Pattern_PrefixCacheKey + "couponCode-{0}",
           ShippingRules_Pattern_PrefixCacheKey);

    public static readonly CacheKey ShippingRule_Requirements_CacheKey = new CacheKey(ShippingRules_Pattern_PrefixCacheKey + "requirements-{0}",
        ShippingRules_Pattern_PrefixCacheKey);

    public static readonly CacheKey ShippingRule_Product_CacheKey = new CacheKey(ShippingRules_Pattern_PrefixCacheKey + "product-{0}",
        ShippingRules_Pattern_PrefixCacheKey);

    #endregion Fields
}
