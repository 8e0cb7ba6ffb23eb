using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services.Caching;

/// <summary>
/// Cache event consumer for ShippingRuleProduct caching events.
/// </summary>
/// <seealso cref="CacheEventConsumer&lt;ShippingRuleProduct&gt;" />
public class ShippingRuleProductCacheEventConsumer : CacheEventConsumer<ShippingRuleProduct>
{
    /// <summary>
    /// Clears the entity cache.
    /// </summary>
    /// <param name="entity">The entity.</param>
    protected override async Task ClearCacheAsync(ShippingRuleProduct entity)
    {
        await RemoveByPrefixAsync(ModelCacheEventConsumer.ShippingRules_Pattern_PrefixCacheKey);
    }
}
