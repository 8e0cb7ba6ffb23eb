/*
 * Declares the storage operations for shipping rules and the records kept per rule: requirements,
 * coupon codes and linked products. Each of these four kinds has get-by-id, insert, update and
 * delete. Requirements, coupon codes and products can also be listed by rule id, and requirements
 * by a parent requirement. Every member is asynchronous.
 */
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Represents the shipping rules service
    /// </summary>
    public interface IShippingRulesService
    {
        /// <summary>
        /// Defaults ask for page 0 with a page size of int.MaxValue - 1, so a call without paging
        /// arguments gets one page as large as that size allows; showHidden defaults to false.
        /// </summary>
        Task<IPagedList<ShippingRule>> GetAllShippingRulesAsync(int pageIndex = 0, int pageSize = int.MaxValue - 1, bool showHidden = false);

        Task<ShippingRule> GetShippingRuleByIdAsync(int shippingRuleId);

        Task InsertShippingRuleAsync(ShippingRule shippingRule);

        Task UpdateShippingRuleAsync(ShippingRule shippingRule);

        Task DeleteShippingRuleAsync(ShippingRule shippingRule);

        /// <summary>
        /// topLevelOnly defaults to false.
        /// </summary>
        Task<IList<ShippingRuleRequirement>> GetRequirementsByShippingRuleIdAsync(int shippingRuleId, bool topLevelOnly = false);

        Task<ShippingRuleRequirement> GetShippingRuleRequirementByIdAsync(int shippingRuleRequirementId);

        Task DeleteShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement);

        Task InsertShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement);

        Task UpdateShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement);

        Task<IList<ShippingRuleRequirement>> GetRequirementsByParentAsync(ShippingRuleRequirement shippingRuleRequirement);

        Task<IList<ShippingRuleCouponCode>> GetCouponCodesByShippingRuleIdAsync(int shippingRuleId);

        Task<ShippingRuleCouponCode> GetShippingRuleCouponCodeByIdAsync(int shippingRuleCouponCodeId);

        Task DeleteShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode);

        Task InsertShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode);

        Task UpdateShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode);

        /// <summary>
        /// Uses the same paging defaults as GetAllShippingRulesAsync: page 0 and a page size of
        /// int.MaxValue - 1.
        /// </summary>
        Task<IPagedList<ShippingRuleProduct>> GetShippingRuleProductsByShippingRuleIdAsync(int shippingRuleId, int pageIndex = 0, int pageSize = int.MaxValue - 1);

        Task<ShippingRuleProduct> GetShippingRuleProductByIdAsync(int shippingRuleProductId);

        Task DeleteShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct);

        Task InsertShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct);

        Task UpdateShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct);
    }
}
