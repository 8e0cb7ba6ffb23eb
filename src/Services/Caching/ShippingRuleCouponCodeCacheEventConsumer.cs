using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;
using Nop.Services.Caching;
namespace MelveVo.Plugin.Shipping.ShippingRules.Services.Caching;

/// <summary>
/// Cache event consumer for shipping rule coupon code caching events.
/// </summary>
/// <seealso cref="CacheEventConsumer&lt;ShippingRuleCouponCode&gt;" />
public class ShippingRuleCouponCodeCacheEventConsumer : CacheEventConsumer<ShippingRuleCouponCode>
{
    /// <summary>
    /// Clears the entity cache.
    /// </summary>
    /// <param name="entity">The entity.</param>
    protected override async Task ClearCacheAsync(ShippingRuleCouponCode entity)
    {
        await RemoveByPrefixAsync(ModelCacheEventConsumer.ShippingRules_Pattern_PrefixCacheKey);
    }
}
