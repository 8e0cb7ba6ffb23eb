/*
 * Declares how the admin models for shipping rules are built. It covers the rule search and list
 * models, one rule's model, a requirement model, and the rule's coupon code list. It also covers
 * the rule's product list and a single linked product model. Each method is asynchronous and
 * returns the prepared model for the views.
 */
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Factories
{
    /// <summary>
    /// Represents the shipping rules model factory
    /// </summary>
    public interface IShippingRulesFactory
    {
        Task<ShippingRuleSearchModel> PrepareShippingRuleSearchModelAsync(ShippingRuleSearchModel searchModel);

        Task<ShippingRuleListModel> PrepareShippingRuleListModelAsync(ShippingRuleSearchModel searchModel);

        Task<ShippingRuleModel> PrepareShippingRuleModelAsync(ShippingRuleModel model, ShippingRule shippingRule, bool excludeProperties);

        Task<RequirementModel> PrepareRequirementModelAsync(RequirementModel model, ShippingRuleRequirement shippingRuleRequirement);

        Task<ShippingRuleCouponCodeListModel> PrepareShippingRuleCouponCodeListModelAsync(ShippingRuleCouponCodeSearchModel searchModel);

        Task<ShippingRuleProductListModel> PrepareShippingRuleProductListModelAsync(ShippingRuleProductSearchModel searchModel);

        Task<ShippingRuleProductModel> PrepareShippingRuleProductModelAsync(ShippingRuleProduct shippingRuleProduct);
    }
}
