/*
 * Decides whether one shipping rule applies to a cart by running a fixed sequence of checks and
 * returning false at the first that fails. The checks cover date window, time of day, weekday,
 * store mapping, customer-role ACL, coupon codes, product list, weight and dimensions, subtotal
 * range, applied discounts, and finally the rule's requirement tree. When debug info is enabled,
 * each rejection writes its reason through LogIfEnabledAsync. Coupon codes, rule products and
 * requirements are read through the default cache, keyed by rule id. Shipping option requests are
 * built only when a weight or dimension bound is set, and the order-total service is resolved only
 * when a subtotal or discount check needs it.
 */
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;

using Microsoft.Extensions.DependencyInjection;

using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

using System.Text;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

public partial class AdvancedShippingService : ShippingService, IAdvancedShippingService
{
    public virtual async Task<bool> IsShippingRuleValidAsync(ShippingRule shippingRule, IList<ShoppingCartItem> cart, Customer customer, Address shippingAddress, int storeId)
    {
        // A null rule throws; a null cart is not guarded here and would fail at the Any call
        // below.
        ArgumentNullException.ThrowIfNull(shippingRule);

        // An empty cart never qualifies, and the steps below rely on this because they read the
        // first cart item.
        if (!cart.Any()) return false;

        // When no customer is passed, the owner of the first cart item is used; coupon and role
        // checks below depend on this customer.
        customer = customer ?? await _customerService.GetCustomerByIdAsync(cart.FirstOrDefault().CustomerId);

        // A store id of 0 means none was given, so the first cart item's store is used for the
        // store mapping check and for building shipping requests.
        if (storeId == 0) storeId = cart.FirstOrDefault().StoreId;

        // utcNow is used for the date window and the weekday; userNow is used only for the
        // time-of-day window.
        var utcNow = DateTime.UtcNow;
        var userNow = await _dateTimeHelper.ConvertToUserTimeAsync(utcNow, DateTimeKind.Utc);

        // Stored start and end dates are forced to UTC kind before comparing, so a start later
        // than now rejects the rule. The bounds are inclusive: a start exactly equal to now
        // passes.
        if (shippingRule.StartDateTimeUtc.HasValue && DateTime.SpecifyKind(shippingRule.StartDateTimeUtc.Value, DateTimeKind.Utc).CompareTo(utcNow) > 0)
        {
            if (showDebugInfo)
                await LogIfEnabledAsync($"The rule(id={shippingRule.Id}) is not applicable because the current date ({shippingRule.StartDateTimeUtc}) is less than the rule period ({utcNow}).");
            return false;
        }

        // An end date earlier than now rejects the rule; an end equal to now still passes.
        if (shippingRule.EndDateTimeUtc.HasValue && DateTime.SpecifyKind(shippingRule.EndDateTimeUtc.Value, DateTimeKind.Utc).CompareTo(utcNow) < 0)
        {
            if (showDebugInfo)
                await LogIfEnabledAsync($"The rule(id={shippingRule.Id}) is not applicable because current date ({shippingRule.EndDateTimeUtc}) is greater than the rule period ({utcNow}).");
            return false;
        }

        // Only the hour and minute of StartTimeUtc are used. They are converted to the user's time
        // and placed on the user's current date. For example, a start of 09:00 user time with the
        // user clock at 08:30 builds 09:00 today, which is later than now, so the rule is
        // rejected.
        if (shippingRule.StartTimeUtc.HasValue)
        {
            var start = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.StartTimeUtc.Value, DateTimeKind.Utc);
            var targetStartTime = new DateTime(userNow.Year, userNow.Month, userNow.Day, start.Hour, start.Minute, 0, DateTimeKind.Local);
            if (DateTime.SpecifyKind(targetStartTime, DateTimeKind.Local).CompareTo(userNow) > 0)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule {shippingRule.Name} (id={shippingRule.Id}) is not applicable because the start time ({targetStartTime:HH:mm:ss}) does not fit the current time ({userNow:HH:mm:ss}). Start time: {targetStartTime}, current time: {userNow}.");
                return false;
            }
        }

        // The same construction for the end of the daily window, with seconds set to 0. An end of
        // 17:00 with the user clock at 17:00:30 compares 17:00:00 < 17:00:30 and rejects, so the
        // window closes at the start of the end minute.
        if (shippingRule.EndTimeUtc.HasValue)
        {
            var end = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.EndTimeUtc.Value, DateTimeKind.Utc);
            var targetEndTime = new DateTime(userNow.Year, userNow.Month, userNow.Day, end.Hour, end.Minute, 0, DateTimeKind.Local);
            if (DateTime.SpecifyKind(targetEndTime, DateTimeKind.Local).CompareTo(userNow) < 0)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule {shippingRule.Name} (id={shippingRule.Id}) is not applicable because the end time ({targetEndTime:HH:mm:ss}) does not fit the current time ({userNow:HH:mm:ss}). End time: {targetEndTime}, current time: {userNow}.");
                return false;
            }
        }

        // DaysOfWeek is a comma-separated list of DayOfWeek numbers, with Sunday as 0. For
        // example, "1,3,5" on a Wednesday gives day 3, which matches. The day is taken from UTC
        // time, not the user's time, and entries are matched as exact text.
        if (!string.IsNullOrWhiteSpace(shippingRule.DaysOfWeek))
        {
            var day = (int)utcNow.DayOfWeek;
            if (!shippingRule.DaysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(day.ToString()))
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because current day of the week ({day}) not included in rule ({shippingRule.DaysOfWeek}).");
                return false;
            }
        }

        // A store-limited rule passes only if the resolved store id is among the stores mapped to
        // the rule; a rule with no mapped stores then rejects every store.
        if (shippingRule.LimitedToStores)
        {
            bool isValid = false;
            foreach (var storeOfRule in await _storeMappingService.GetStoresIdsWithAccessAsync(shippingRule))
            {
                if (storeId == storeOfRule)
                {
                    isValid = true;
                    break;
                }
            }

            if (!isValid)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because it is not valid for the current store.");
                return false;
            }
        }

        // Hidden roles are included, so a role not shown to customers can still grant access to
        // the rule.
        if (shippingRule.SubjectToAcl)
        {
            var customerRoles = await _customerService.GetCustomerRolesAsync(customer, showHidden: true);

            // The debug log lists each ACL record of the rule with its role name (empty if the
            // role no longer exists), then the customer's own roles, so mismatches can be compared
            // side by side.
            if (showDebugInfo)
            {
                StringBuilder log = new();
                log.AppendLine($"Shipping rule(id={shippingRule.Id}) customer roles ids:");
                log.AppendLine("Id,RoleId,RoleName,RoleSystemName");

                foreach (var acl in await _aclService.GetAclRecordsAsync(shippingRule))
                {
                    var customerRole = await _customerService.GetCustomerRoleByIdAsync(acl.CustomerRoleId);
                    log.AppendLine($"{acl.Id},{acl.CustomerRoleId},{customerRole?.Name},{customerRole?.SystemName}");
                }

                log.AppendLine("Customer roles (Id,RoleName,RoleSystemName):");
                foreach (var customerRole in customerRoles)
                {
                    log.AppendLine($"{customerRole.Id},{customerRole.Name},{customerRole.SystemName}");
                }

                await LogIfEnabledAsync(log.ToString());
            }

            // The rule passes if any one customer role appears among the role ids granted access;
            // the allowed ids are fetched again for each customer role until a match is found.
            bool isValid = false;
            foreach (var customerRole in customerRoles)
            {
                foreach (var qualifiedCustomerRoleId in await _aclService.GetCustomerRoleIdsWithAccessAsync(shippingRule.Id, nameof(ShippingRule)))
                {
                    if (customerRole.Id == qualifiedCustomerRoleId)
                    {
                        isValid = true;
                        break;
                    }
                }

                if (isValid)
                    break;
            }

            if (!isValid)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable due to customer roles and rule settings.");
                return false;
            }
        }

        // Coupon codes are cached per rule id. Entries with Apply false exclude, and entries with
        // Apply true require; a rule with no entries skips this step.
        var cacheKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShippingRule_CouponCode_CacheKey, shippingRule.Id);
        var requireCouponCodes = await _cacheManager.GetAsync(cacheKey, async () => await _shippingRulesService.GetCouponCodesByShippingRuleIdAsync(shippingRule.Id));
        if (requireCouponCodes.Any())
        {
            var enteredCoupons = await _customerService.ParseAppliedDiscountCouponCodesAsync(customer);
            // Any entered coupon matching an excluded code, ignoring case, rejects the rule even
            // if a required code is also entered, because exclusions are checked first.
            foreach (var couponCode in requireCouponCodes.Where(c => c.Apply == false))
            {
                if (enteredCoupons.Any(c => c.Equals(couponCode.CouponCode, StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (showDebugInfo)
                        await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the entered coupon code ({couponCode.CouponCode}) has been excluded. entered coupon codes:{string.Join(',', enteredCoupons)}.");
                    return false;
                }
            }

            // When required codes exist, entering just one of them is enough. For example, with
            // required codes A and B, entering "b" passes.
            if (requireCouponCodes.Any(c => c.Apply))
            {
                var isValid = false;
                foreach (var couponCode in requireCouponCodes.Where(c => c.Apply))
                {
                    if (enteredCoupons.Any(c => c.Equals(couponCode.CouponCode, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        isValid = true;
                        break;
                    }
                }

                if (!isValid)
                {
                    if (showDebugInfo)
                        await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the coupon code has not been entered. entered coupon codes:{string.Join(',', enteredCoupons)}.");
                    return false;
                }
            }
        }

        // When the rule lists products, every cart item must be one of them, so a single unlisted
        // item rejects the whole cart.
        cacheKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShippingRule_Product_CacheKey, shippingRule.Id);
        var shippingRuleProducts = await _cacheManager.GetAsync(cacheKey, async () => await _shippingRulesService.GetShippingRuleProductsByShippingRuleIdAsync(shippingRule.Id));
        if (shippingRuleProducts.Any())
        {
            foreach (var cartItem in cart)
            {
                if (!shippingRuleProducts.Any(c => c.ProductId == cartItem.ProductId))
                {
                    if (showDebugInfo)
                        await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the specified product not included in cart products. productId={cartItem.ProductId}");
                    return false;
                }

                // A rule product with empty AttributesXml matches any attribute selection.
                // Otherwise the cart item's attributes must equal one listed combination, compared
                // by the product attribute parser with its last argument false.
                var isValid = false;
                foreach (var shippingRuleProduct in shippingRuleProducts.Where(c => c.ProductId == cartItem.ProductId))
                {
                    if (string.IsNullOrWhiteSpace(shippingRuleProduct.AttributesXml))
                    {
                        isValid = true;
                        break;
                    }

                    if (await _productAttributeParser.AreProductAttributesEqualAsync(cartItem.AttributesXml, shippingRuleProduct.AttributesXml, false))
                    {
                        isValid = true;
                        break;
                    }
                }

                if (!isValid)
                {
                    if (showDebugInfo)
                        await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable due to incorrect selection of product attributes. productId={cartItem.ProductId}");
                    return false;
                }
            }
        }

        // Shipping option requests are only built when at least one weight or dimension bound is
        // set, since that step runs for the whole cart.
        if (shippingRule.WeightFrom.HasValue || shippingRule.WeightTo.HasValue || shippingRule.LengthFrom.HasValue || shippingRule.LengthTo.HasValue
            || shippingRule.WidthFrom.HasValue || shippingRule.WidthTo.HasValue || shippingRule.HeightFrom.HasValue || shippingRule.HeightTo.HasValue
            || shippingRule.GirthFrom.HasValue || shippingRule.GirthTo.HasValue)
        {
            var (shippingOptionRequests, isFreeShipping) = await CreateShippingOptionRequestsAsync(cart, shippingAddress, storeId);

            if (shippingRule.WeightFrom.HasValue || shippingRule.WeightTo.HasValue)
            {
                StringBuilder log = new();
                // Weight is summed over all shipping option requests, skipping free-shipped items.
                // Both bounds are inclusive: with WeightFrom 2 and WeightTo 10, a total of 10
                // passes and 10.5 fails.
                var totalWeight = 0.0M;
                foreach (var shippingOptionRequest in shippingOptionRequests)
                {
                    totalWeight += await GetTotalWeightAsync(shippingOptionRequest, ignoreFreeShippedItems: true);
                }

                // The per-item breakdown is only appended when debug info is enabled, and it is
                // written only if a weight bound then rejects the rule.
                if (showDebugInfo)
                {
                    log.AppendLine("The cart weights are as follows:");
                    foreach (var cartItem in cart)
                    {
                        log.AppendLine($"productId={cartItem.ProductId},quantity={cartItem.Quantity}");
                    }

                    log.AppendLine("shipping option request weights are as follows(package item):");
                    foreach (var shippingOptionRequest in shippingOptionRequests)
                    {
                        log.AppendLine("----------------------------");
                        foreach (var item in shippingOptionRequest.Items)
                        {
                            log.AppendLine($"productId = {item.Product?.Id}, Quantities={item.GetQuantity()}, Weight={item.Product?.Weight}, IsFreeShipping={item.Product?.IsFreeShipping}");
                        }
                    }
                }

                if (shippingRule.WeightFrom.HasValue && totalWeight < shippingRule.WeightFrom.Value)
                {
                    if (showDebugInfo)
                    {
                        log.AppendLine($"The rule ({shippingRule.Id}) is not applicable because the weight ({totalWeight}) is less than the WeightFrom ({shippingRule.WeightFrom}) requirement.");
                        await LogIfEnabledAsync(log.ToString());
                    }
                    return false;
                }

                if (shippingRule.WeightTo.HasValue && totalWeight > shippingRule.WeightTo.Value)
                {
                    if (showDebugInfo)
                    {
                        log.AppendLine($"The rule ({shippingRule.Id}) is not applicable because the weight ({totalWeight}) is greater than the WeightTo ({shippingRule.WeightTo}) requirement.");
                        await LogIfEnabledAsync(log.ToString());
                    }
                    return false;
                }
            }

            if (shippingRule.LengthFrom.HasValue || shippingRule.LengthTo.HasValue || shippingRule.WidthFrom.HasValue
                || shippingRule.WidthTo.HasValue || shippingRule.HeightFrom.HasValue || shippingRule.HeightTo.HasValue
                || shippingRule.GirthFrom.HasValue || shippingRule.GirthTo.HasValue)
            {
                var totalWidth = 0.0M;
                var totalHeight = 0.0M;
                var totalLength = 0.0M;

                // In per-product mode each non-free-shipping product must fit the bounds on its
                // own. Products that cannot be loaded are skipped. Quantities are ignored, so two
                // units of a 30-wide product are tested as 30.
                if (shippingRule.DimensionForEachProduct)
                {
                    foreach (var cartItem in cart)
                    {
                        var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
                        if (product is null || product.IsFreeShipping)
                            continue;

                        // Arguments go in width, length, height order, which differs from the
                        // order of the accumulator variables above.
                        if (!await IsRuleValidByDimensionsAsync(shippingRule, product.Width, product.Length, product.Height))
                            return false;
                    }
                }
                else
                {
                    // Otherwise the dimensions reported for each shipping option request are added
                    // together, and the summed box is tested once. For example, two requests of
                    // 10×20×5 and 10×20×7 are tested as width 20, height 12, length 40.
                    foreach (var shippingOptionRequest in shippingOptionRequests)
                    {
                        var dimensions = await GetDimensionsAsync(shippingOptionRequest.Items, ignoreFreeShippedItems: true);
                        totalWidth += dimensions.width;
                        totalHeight += dimensions.height;
                        totalLength += dimensions.length;
                    }

                    if (!await IsRuleValidByDimensionsAsync(shippingRule, totalWidth, totalLength, totalHeight))
                        return false;
                }
            }
        }

        // The service is resolved lazily and shared with the discount step, so it is resolved at
        // most once per call.
        IOrderTotalCalculationService orderTotalCalculationService = null;
        // A subtotal bound of zero or less counts as unset, so a rule cannot require a subtotal of
        // at least 0.
        if (shippingRule.OrderSubTotalFrom > decimal.Zero || shippingRule.OrderSubTotalTo > decimal.Zero)
        {
            orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
            // The subtotal includes tax only when prices are shown with tax and tax is not forced
            // out of the subtotal; the comparison uses the subtotal after discounts.
            var includingTax = await EngineContext.Current.Resolve<Nop.Services.Tax.ITaxService>().GetTaxDisplayTypeAsync() == TaxDisplayType.IncludingTax && !_taxSettings.ForceTaxExclusionFromOrderSubtotal;
            var (_, _, _, subTotalWithDiscount, _) = await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, includingTax);
            // Both bounds are inclusive: with OrderSubTotalFrom 50, a discounted subtotal of 50
            // passes and 49.99 fails.
            if (shippingRule.OrderSubTotalFrom > decimal.Zero && subTotalWithDiscount < shippingRule.OrderSubTotalFrom)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the subtotal score ({subTotalWithDiscount}) is less than the OrderSubTotalFrom ({shippingRule.OrderSubTotalFrom}) requirement.");
                return false;
            }

            if (shippingRule.OrderSubTotalTo > decimal.Zero && subTotalWithDiscount > shippingRule.OrderSubTotalTo)
            {
                if (showDebugInfo)
                    await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the subtotal score ({subTotalWithDiscount}) is greater than the OrderSubTotalTo ({shippingRule.OrderSubTotalTo}) requirement.");
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(shippingRule.DiscountIdsApply) || !string.IsNullOrWhiteSpace(shippingRule.DiscountIdsSkip))
        {
            orderTotalCalculationService ??= EngineContext.Current.Resolve<IOrderTotalCalculationService>();
            // The discounts applied to the cart total are taken from the full order-total
            // calculation, which computes the complete total only to read that discount list.
            var (_, _, discounts, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            // When no discounts are applied, both the apply and skip lists pass, so a rule
            // requiring a discount still matches a cart with none.
            if (discounts.Any())
            {
                // The apply list passes when at least one applied discount id, as text, equals an
                // entry. For example, DiscountIdsApply "4,7" with applied discount 7 passes.
                if (!string.IsNullOrWhiteSpace(shippingRule.DiscountIdsApply) && !shippingRule.DiscountIdsApply.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(d =>
                {
                    var res = false;
                    foreach (var discount in discounts)
                    {
                        if (d.Equals(discount.Id.ToString()))
                        {
                            res = true;
                            break;
                        }
                    }

                    return res;
                }))
                {
                    if (showDebugInfo)
                        await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the current coupon code ({string.Join(',', discounts)}) does not exist in the specified ID ({shippingRule.DiscountIdsApply}).");
                    return false;
                }

                // Any applied discount whose id appears in the skip list rejects the rule, and
                // this is checked after the apply list, so an id in both lists still rejects.
                if (!string.IsNullOrWhiteSpace(shippingRule.DiscountIdsSkip))
                {
                    var ids = (shippingRule.DiscountIdsSkip ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var discount in discounts)
                    {
                        if (ids.Any(d => d.Equals(discount.Id.ToString())))
                        {
                            if (showDebugInfo)
                                await LogIfEnabledAsync($"The rule ({shippingRule.Id}) is not applicable because the current coupon code ({discount.Id}) exists in the specified ID ({shippingRule.DiscountIdsSkip}).");
                            return false;
                        }
                    }
                }
            }
        }

        // Requirements are cached per rule id after loading through
        // GetRequirementsForCachingAsync; the entry in the default requirement group category is
        // used as the root.
        cacheKey = _cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShippingRule_Requirements_CacheKey, shippingRule.Id);
        var requirements = await _cacheManager.GetAsync(cacheKey, async () => await GetRequirementsForCachingAsync(await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, true)));
        var group = requirements.FirstOrDefault(r => r.RequirementCategory.Equals(RequirementCategory.DefaultRequirementGroup.ToString()));
        // A missing root, an empty group or a root without an interaction type leaves the rule
        // with no requirements, so the method returns true: every earlier check has already
        // passed.
        if (group is null || (group.IsGroup && !group.ChildRequirements.Any()) || group.InteractionType == null)
        {
            if (showDebugInfo)
                await LogIfEnabledAsync($"The rule (id={shippingRule.Id}) is not valid because missing requirements, the first requirement must be a shipping requirement in a group or default rule.");
            return true;
        }

        // The rule's result is whatever IsRequirementMet returns for the requirement tree,
        // combined using the root group's interaction type, with the same cart, customer, address
        // and store.
        return await IsRequirementMet(requirements, group.InteractionType.Value, cart, customer, shippingAddress, storeId);
    }
}
