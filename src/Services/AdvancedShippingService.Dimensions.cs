/*
 * Decides whether a shipping rule's size limits admit a package, as one part of the advanced
 * shipping service. The single method compares the package's width, length and height against each
 * optional lower and upper bound on the rule. Only when a girth bound exists does it also compare
 * the computed girth. Checks run in a fixed order and stop at the first failure, which returns
 * false after logging a localized message if debug info is enabled; a rule with no bounds set
 * always passes.
 */
using System;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Advanced shipping service
    /// </summary>
    public partial class AdvancedShippingService : ShippingService
    {
        #region Methods

        #region Utilities

        /// <summary>
        /// Check whether shipping rule applied for the passed objects
        /// </summary>
        /// <param name="shippingRule">Shipping rule</param>
        /// <param name="width">Full package width</param>
        /// <param name="length">Full package length</param>
        /// <param name="height">Full package height</param>
        /// <returns>True if rule passed all checks; otherwise false.</returns>
        protected virtual async Task<bool> IsRuleValidByDimensionsAsync(
            ShippingRule shippingRule, decimal width, decimal length, decimal height)
        {
            // A null bound means no limit on that side, so the check is skipped; bounds are
            // inclusive, so a width of 10 passes a WidthFrom of 10. Values are compared as given
            // with no unit conversion, so callers must pass sizes in the units the rule's bounds
            // use.
            if (shippingRule.WidthFrom != null && width < shippingRule.WidthFrom)
            {
                // The localized resource is fetched only when debug info is on, so the lookup and
                // formatting cost nothing when it is off.
                if (_shippingRulesSettings.showDebugInfo)
                {
                    // The format arguments are rule Id, the package value, then the bound, and the
                    // resource text must use placeholders in that order.
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchWidthMatch),
                            shippingRule.Id, width, shippingRule.WidthFrom));
                }
                // Returning at the first failed bound means later dimensions are never checked,
                // and at most one log message is written per call.
                return false;
            }

            // The upper bound is also inclusive: only a width strictly above WidthTo fails.
            if (shippingRule.WidthTo != null && width > shippingRule.WidthTo)
            {
                if (_shippingRulesSettings.showDebugInfo)
                {
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchWidthDoesntMatch),
                            shippingRule.Id, width, shippingRule.WidthTo));
                }
                return false;
            }
            // Length is checked only after both width bounds have passed.
            if (shippingRule.LengthFrom != null && length < shippingRule.LengthFrom)
            {
                if (_shippingRulesSettings.showDebugInfo)
                {
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchLengthMatch),
                            shippingRule.Id, length, shippingRule.LengthFrom));
                }
                return false;
            }

            // The upper length bound fails only for a length strictly greater than LengthTo.
            if (shippingRule.LengthTo != null && length > shippingRule.LengthTo)
            {
                if (_shippingRulesSettings.showDebugInfo)
                {
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchLengthDoesntMatch),
                            shippingRule.Id, length, shippingRule.LengthTo));
                }
                return false;
            }

            // Height is checked only after width and length have passed all their bounds.
            if (shippingRule.HeightFrom != null && height < shippingRule.HeightFrom)
            {
                if (_shippingRulesSettings.showDebugInfo)
                {
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchHeightMatch),
                            shippingRule.Id, height, shippingRule.HeightFrom));
                }
                return false;
            }

            // The upper height bound fails only for a height strictly greater than HeightTo.
            if (shippingRule.HeightTo != null && height > shippingRule.HeightTo)
            {
                if (_shippingRulesSettings.showDebugInfo)
                {
                    await LogIfEnabledAsync(
                        string.Format(
                            await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchHeightDoesntMatch),
                            shippingRule.Id, height, shippingRule.HeightTo));
                }
                return false;
            }

            // Girth is computed only when at least one girth bound is set, so rules without girth
            // limits skip the calculation.
            if (shippingRule.GirthFrom != null || shippingRule.GirthTo != null)
            {
                // Girth is the length plus twice the sum of width and height; for length 30, width
                // 10 and height 20 it is 30 + 2 × 30 = 90.
                var girth = length + 2 * (width + height);
                // Girth bounds are inclusive like the others, so a girth of 90 passes a GirthFrom
                // of 90.
                if (shippingRule.GirthFrom != null && girth < shippingRule.GirthFrom)
                {
                    if (_shippingRulesSettings.showDebugInfo)
                    {
                        // Unlike the dimension messages, girth messages pass the rule Name before
                        // the Id, so these resources need four placeholders in the order name, Id,
                        // girth, bound.
                        await LogIfEnabledAsync(
                            string.Format(
                                await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchGirthMatch),
                                shippingRule.Name, shippingRule.Id, girth, shippingRule.GirthFrom));
                    }
                    return false;
                }

                if (shippingRule.GirthTo != null && girth > shippingRule.GirthTo)
                {
                    if (_shippingRulesSettings.showDebugInfo)
                    {
                        await LogIfEnabledAsync(
                            string.Format(
                                await _localizationService.GetResourceAsync(PluginLocalizationDefaults.LogRuleDoNotMatchGirthDoesntMatch),
                                shippingRule.Name, shippingRule.Id, girth, shippingRule.GirthTo));
                    }
                    return false;
                }
            }

            // Reached only when every bound that is set has been satisfied.
            return true;
        }

        #endregion

        #endregion

    }
}
