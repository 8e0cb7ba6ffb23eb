using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services.Caching;

/// <summary>
/// Cache event consumer for shipping rule requirement caching events.
/// </summary>
/// <seealso cref="CacheEventConsumer&lt;ShippingRuleRequirement&gt;" />
public class ShippingRuleRequirementCacheEventConsumer : CacheEventConsumer<ShippingRuleRequirement>
{
    /// <summary>
    /// Clears the entity cache.
    /// </summary>
    /// <param name="entity">The entity.</param>
    protected override async Task ClearCacheAsync(ShippingRuleRequirement entity)
    {
        await RemoveByPrefixAsync(ModelCacheEventConsumer.ShippingRules_Pattern_PrefixCacheKey);
    }
}
