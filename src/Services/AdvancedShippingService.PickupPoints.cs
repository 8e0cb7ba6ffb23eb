/*
 * Filters and reprices the pickup points that the base shipping service returns, using the stored
 * shipping rules. The base result is returned unchanged when it has no points, when the rules
 * feature is disabled, or when no rules exist. Rules come from the default cache and are loaded
 * through the rules service on a miss. Each rule is tested against the cart, customer, address and
 * store by IsShippingRuleValidAsync. A matching rule can hide points, recalculate their fee
 * through CalculateRate, or stop further processing, and a Continue rule can jump ahead to a
 * chosen rule. The final list keeps the base response's order, and with debug info on each stage
 * is written to the log as a warning.
 */
using System.Text;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services;

/// <summary>
/// Advanced Shipping Service
/// Extends the standard ShippingService with rule-based filtering of pickup points
/// </summary>
public partial class AdvancedShippingService : ShippingService
{
    public override async Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, 
        Address address, Customer customer = null, string providerSystemName = null, int storeId = 0)
    {
        // The base service supplies the candidate points, and every later step only removes points
        // from this set or changes their fees.
        var response = await base.GetPickupPointsAsync(cart, address, customer, providerSystemName, storeId);

        if (!response.PickupPoints.Any())
            return response;

        if (!_shippingRulesSettings.Enabled)
            return response;

        // The whole rule list is cached under one key, and rules are then processed in the order
        // this list holds them.
        var shippingRules = await _cacheManager
            .GetAsync(_cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShippingRule_All_CacheKey),
                async () => (await _shippingRulesService.GetAllShippingRulesAsync()).ToList());
        if (!shippingRules.Any())
            return response;

        // Zero means no jump is pending. Otherwise rules are skipped until the one with this Id is
        // reached: rule 3 with Continue and NextStepId 7 makes rules 4 to 6 be skipped. If no
        // later rule has that Id, all remaining rules are skipped.
        var nextStepId = 0;
        // This working pool holds the points no rule has consumed yet. It is a separate list, so
        // removals leave response.PickupPoints intact, but it holds the same PickupPoint objects,
        // so fee changes made here are also seen through the response.
        var itemPickupPoints = new List<PickupPoint>();
        itemPickupPoints.AddRange(response.PickupPoints);

        if (_shippingRulesSettings.showDebugInfo)
        {
            var str = new StringBuilder();
            str.AppendLine("PickupPoints");
            foreach (var pickupPoint in itemPickupPoints)
                str.AppendLine(
                    $"ProviderSystemName: {pickupPoint.ProviderSystemName}, Name: {pickupPoint.Name}, PickupFee: {pickupPoint.PickupFee}");

            await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning, str.ToString());
        }

        // Collects the points whose fee a rule changed, plus the leftovers kept by an Exit rule,
        // and the final list is built from these.
        var subjectedPickupPoints = new List<PickupPoint>();

        foreach (var shippingRule in shippingRules)
        {
            if (_shippingRulesSettings.showDebugInfo)
            {
                var str = new StringBuilder();
                var dt = DateTime.UtcNow;
                str.AppendLine($"========ShippingRule Id: {shippingRule.Id}");
                str.AppendLine($"UtcNow: {dt}");
                if (shippingRule.StartDateTimeUtc != null)
                    str.AppendLine($"StartDateTimeUtc: {shippingRule.StartDateTimeUtc}");
                if (shippingRule.EndDateTimeUtc != null)
                    str.AppendLine($"EndDateTimeUtc: {shippingRule.EndDateTimeUtc}");
                if (shippingRule.StartTimeUtc != null)
                {
                    // The "h:mm tt" format shows only the time of day, and the tick values are
                    // logged so the time-window comparison can be checked by hand.
                    str.AppendLine($"StartTimeUtc: {shippingRule.StartTimeUtc.Value.ToString("h:mm tt")}");
                    str.AppendLine(
                        $"UtcNow.TimeOfDay.Ticks: {dt.TimeOfDay.Ticks}, StartTimeUtc.TimeOfDay : {shippingRule.StartTimeUtc.Value.TimeOfDay.Ticks}");
                }

                if (shippingRule.EndTimeUtc != null)
                {
                    str.AppendLine($"EndTimeUtc: {shippingRule.EndTimeUtc.Value.ToString("h:mm tt")}");
                    str.AppendLine(
                        $"UtcNow.TimeOfDay.Ticks: {dt.TimeOfDay.Ticks}, EndTimeUtc.TimeOfDay : {shippingRule.EndTimeUtc.Value.TimeOfDay.Ticks}");
                }

                await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning, str.ToString());
            }

            // Skipped rules jump past the nextStepId update at the end of the loop, so a pending
            // jump survives until its target rule is reached.
            if (nextStepId != 0 && nextStepId != shippingRule.Id)
                continue;

            //get shipping methods
            var shippingCarriers =
                (shippingRule.ShippingCarriers ?? string.Empty).Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);
            // Include and except lists use "@@", "@" or "|" as separators with empty entries
            // dropped, so "A@@B|C" yields A, B and C.
            var shippingMethods =
                (shippingRule.IncludeShippingMethods ?? string.Empty).Split(new[] { "@@", "@", "|" },
                    StringSplitOptions.RemoveEmptyEntries);

            if (await IsShippingRuleValidAsync(shippingRule, cart, customer, address, storeId))
            {
                if (_shippingRulesSettings.showDebugInfo)
                    await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning,
                        $"Rule found {shippingRule.Id}");

                var exceptShippingMethods =
                    (shippingRule.ExceptShippingMethods ?? string.Empty).Split(new[] { "@@", "@", "|" },
                        StringSplitOptions.RemoveEmptyEntries);
                // Remembers how many points were repriced before this rule, so the Exit checks
                // below fire only when this rule itself repriced something.
                var subjectedBefore = subjectedPickupPoints.Count;

                // Iterates a snapshot because matching points are removed from the pool inside the
                // loop.
                foreach (var pickupPoint in itemPickupPoints.ToList())
                {
                    var str = new StringBuilder();

                    if (_shippingRulesSettings.showDebugInfo)
                        str.AppendLine(
                            $"{shippingRule.Id} - {pickupPoint.ProviderSystemName}/{pickupPoint.Name}/{pickupPoint.PickupFee}");

                    // An empty carrier list matches every provider, and the include and except
                    // lists then narrow the match by point name, ignoring case.
                    var validRule = false;
                    //check carrier
                    if (!shippingCarriers.Any() || shippingCarriers.Any(s =>
                            s.Equals(pickupPoint.ProviderSystemName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (_shippingRulesSettings.showDebugInfo)
                            str.AppendLine("Carrier ok");
                        validRule = true;
                    }

                    //check include shippingmethod
                    if (validRule && shippingMethods.Any())
                        if (shippingMethods.Any(s =>
                                s.Equals(pickupPoint.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            if (_shippingRulesSettings.showDebugInfo)
                                str.AppendLine("ShippingMethod ok");
                        }
                        else
                        {
                            if (_shippingRulesSettings.showDebugInfo)
                                str.AppendLine("ShippingMethod notok");
                            validRule = false;
                        }

                    //check except shippingmethod
                    if (validRule && exceptShippingMethods.Any() && exceptShippingMethods.Any(s =>
                            s.Equals(pickupPoint.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (_shippingRulesSettings.showDebugInfo)
                            str.AppendLine("ShippingMethod notok - exception");
                        validRule = false;
                    }

                    if (validRule)
                    {
                        if (_shippingRulesSettings.showDebugInfo)
                            str.AppendLine("Rule ok");
                        //remove pickup point
                        if (!shippingRule.CumulativeRates ||
                            shippingRule.ActionType == Domain.ActionType.HideIfValid)
                            itemPickupPoints.Remove(pickupPoint);

                        //change fee
                        if (shippingRule.ActionType != Domain.ActionType.HideIfValid)
                        {
                            // The new fee is derived from the current fee, so fees from successive
                            // cumulative rules stack, and a HideIfValid rule removes the point
                            // without repricing it.
                            pickupPoint.PickupFee = CalculateRate(shippingRule, pickupPoint.PickupFee);
                            subjectedPickupPoints.Add(pickupPoint);
                        }
                    }
                    else
                    {
                        if (_shippingRulesSettings.showDebugInfo)
                            str.AppendLine("Rule notok");
                    }

                    if (_shippingRulesSettings.showDebugInfo)
                        await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning, str.ToString());
                }

                // Exit keeps the points this rule did not touch, with their current fees, and
                // stops processing the remaining rules.
                if (subjectedPickupPoints.Count > subjectedBefore && shippingRule.ActionType == Domain.ActionType.Exit)
                {
                    foreach (var pickupPoint in itemPickupPoints)
                        subjectedPickupPoints.Add(pickupPoint);
                    itemPickupPoints.Clear();
                    break;
                }

                // ExitAndRemove drops every point this rule did not reprice before stopping.
                if (subjectedPickupPoints.Count > subjectedBefore && shippingRule.ActionType == Domain.ActionType.ExitAndRemove)
                {
                    itemPickupPoints.Clear();
                    break;
                }

                // Once every point has been consumed, later rules have nothing to act on.
                if (!itemPickupPoints.Any())
                    break;
            }
            else
            {
                // The text is always built but is logged only when debug info is enabled.
                var str = new StringBuilder();
                str.AppendLine($"---------noValidRule: {shippingRule.Id}");

                // When a HideIfNotValid rule does not apply, points matching its carriers are
                // hidden, narrowed by its include list if it has one. Unlike the valid branch, an
                // empty carrier list matches nothing here, so such a rule hides no point.
                if (shippingRule.ActionType == Domain.ActionType.HideIfNotValid)
                {
                    if (_shippingRulesSettings.showDebugInfo)
                        str.AppendLine("HideIfNotValid");

                    foreach (var pickupPoint in itemPickupPoints.ToList())
                        if (shippingCarriers.Any(s => s.Equals(pickupPoint.ProviderSystemName, StringComparison.InvariantCultureIgnoreCase)) &&
                            (!shippingMethods.Any() || shippingMethods.Any(s =>
                                s.Equals(pickupPoint.Name, StringComparison.InvariantCultureIgnoreCase))))
                        {
                            if (_shippingRulesSettings.showDebugInfo)
                                str.AppendLine(
                                    $"remove pickup point, Provider: {pickupPoint.ProviderSystemName},Name: {pickupPoint.Name}");
                            itemPickupPoints.Remove(pickupPoint);
                        }
                }

                if (_shippingRulesSettings.showDebugInfo)
                    await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning, str.ToString());
            }

            // Only a Continue rule sets a jump, and every other action clears any pending one.
            nextStepId = shippingRule.ActionType == Domain.ActionType.Continue ? shippingRule.NextStepId : 0;
        }

        // Points no rule consumed are kept with their fees as they now stand.
        if (itemPickupPoints.Any())
            subjectedPickupPoints.AddRange(itemPickupPoints);

        // Rebuilds the list in the base response's order, matching provider and name without
        // regard to case. Points that were removed and never repriced find no match and are
        // dropped, and when several entries match, the first one wins.
        var pickupPoints = new List<PickupPoint>();
        foreach (var pickupPoint in response.PickupPoints)
        {
            var item = subjectedPickupPoints.FirstOrDefault(s =>
                s.ProviderSystemName.Equals(pickupPoint.ProviderSystemName, StringComparison.InvariantCultureIgnoreCase) &&
                s.Name.Equals(pickupPoint.Name, StringComparison.InvariantCultureIgnoreCase));
            if (item != null)
                pickupPoints.Add(item);
        }

        response.PickupPoints = pickupPoints;

        if (_shippingRulesSettings.showDebugInfo)
        {
            var str = new StringBuilder();
            str.AppendLine("AfterPickupPoints");
            foreach (var pickupPoint in response.PickupPoints)
                str.AppendLine(
                    $"ProviderSystemName: {pickupPoint.ProviderSystemName}, Name: {pickupPoint.Name}, PickupFee: {pickupPoint.PickupFee}");

            await _logger.InsertLogAsync(Nop.Core.Domain.Logging.LogLevel.Warning, str.ToString());
        }

        return response;
    }
}
