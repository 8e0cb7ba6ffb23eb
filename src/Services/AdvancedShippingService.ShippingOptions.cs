/*
 * Adjusts the shipping options returned by the base shipping service by running them through the
 * stored shipping rules in list order. It returns the base response unchanged when it has no
 * options, when the rules setting is disabled, when the license status can't be read, or when that
 * status is Expired or TrialExpired. Each rule either hides matching options or recalculates their
 * rates. Step IDs let a rule skip ahead to a later rule, and a rule's action can stop processing.
 * The response is then rebuilt in the base options' order from the options that survived, with
 * their adjusted rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Shipping service 
    /// </summary>
    public partial class AdvancedShippingService : ShippingService
    {
        #region Methods

        /// <summary>
        /// Gets the computed shipping options
        /// </summary>
        /// <param name="cart">A list of shopping cart items for which need to create an options; pass null</param>
        /// <param name="shippingAddress">Shipping address</param>
        /// <param name="customer">Customer (for which need to create shipping options); pass null</param>
        /// <param name="allowedShippingRateComputationMethodSystemName">Filter by name of allowed system shipping rate provider; pass null to load all records</param>
        /// <param name="storeId">Load records allowed only in a specified store; pass 0 to load all records</param>
        /// <returns>
        /// Represents a response of getting shipping options
        /// </returns>
        public override async Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress,
            Customer customer, string allowedShippingRateComputationMethodSystemName = null, int storeId = 0)
        {          
            // The base service gathers options from every allowed rate provider, and the rules
            // below only filter or reprice those options.
            var response = await base.GetShippingOptionsAsync(cart, shippingAddress, customer, allowedShippingRateComputationMethodSystemName, storeId);

            if (!response.ShippingOptions.Any())
                return response;

            if (!_shippingRulesSettings.Enabled)
                return response;

            LicenseStatus status;

            try
            {
                // If reading the license status throws, the error is logged and the base options
                // are returned unmodified; a failure while logging is swallowed so the caller
                // still gets those options.
                status = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch { }
                return response;
            }

            if (status is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                await LogIfEnabledAsync($"The license key status is {status}");
                return response;
            }

            CacheKey cacheKey = _cacheManager
                .PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShippingRule_All_CacheKey);
            // All rules are loaded as a single page and cached under one key, so this method reads
            // the cache rather than the database on later calls.
            var rules = await _cacheManager.GetAsync(cacheKey,
                async () => (await _shippingRulesService.GetAllShippingRulesAsync(pageSize: int.MaxValue - 1)).ToList()
            );

            // With no rules, the only change is sorting by rate; when rules exist, the final order
            // follows the base response instead.
            if (!rules.Any()) {
                response.ShippingOptions = response.ShippingOptions.OrderBy(s => s.Rate).ToList();
                return response;
            }
            
            // Options still waiting for rules; an option leaves this list when it is hidden, when
            // a non-cumulative rule reprices it, or when an Exit or ExitAndRemove action clears
            // the list.
            var nextStepId = 0; //Next Step to run id. If 0 then start
            var toTest = new List<ShippingOption>();
            toTest.AddRange(response.ShippingOptions);

            if (showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Found shipping option/s:");
                foreach (var so in toTest)
                {
                    sb.AppendLine($"{so.ShippingRateComputationMethodSystemName} : {so.Name} : {so.Rate}");
                }
                await LogIfEnabledAsync(sb.ToString());
            }
            
            // Options that reach the result, in the order rules touched them; the same object can
            // appear more than once when cumulative rules reprice it repeatedly.
            var subjectedOptions = new List<ShippingOption>();
            
            foreach (var rule in rules)
            {
                if(showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"{rule.Id}");
                    sb.AppendLine($"Utc: {DateTime.UtcNow}");
                    sb.AppendLine($"Now: {DateTime.Now}");
                    if (rule.StartDateTimeUtc.HasValue)
                        sb.AppendLine($"StartDateTimeUtc {rule.StartDateTimeUtc}");
                    if (rule.EndDateTimeUtc.HasValue)
                        sb.AppendLine($"EndDateTimeUtc {rule.EndDateTimeUtc}"); 
                    if (rule.StartTimeUtc.HasValue)
                    {
                        var userTime = await _dateTimeHelper.ConvertToUserTimeAsync(rule.StartTimeUtc.Value,
                            DateTimeKind.Utc);
                        sb.AppendLine($"StartTimeUtc {userTime.ToString("h:mm:ss tt")}");
                    }
                    if (rule.EndTimeUtc.HasValue)          
                    {
                        var userTime = await _dateTimeHelper.ConvertToUserTimeAsync(rule.EndTimeUtc.Value,
                            DateTimeKind.Utc);
                        sb.AppendLine($"EndTimeUtc {userTime.ToString("h:mm:ss tt")}");
                    }

                    await LogIfEnabledAsync(sb.ToString());
                }

                // When the previous rule set a next step, rules are skipped until the one with
                // that Id. For example, a Continue rule with NextStepId 7 makes rules 3 and 5 be
                // skipped and rule 7 run. If no later rule has that Id, every remaining rule is
                // skipped.
                if (nextStepId != 0 && nextStepId != rule.Id)
                    continue;

                // Carriers are comma-separated and methods are one per line; an empty list means
                // "match all" for carriers and include-methods.
                var splitShippingCarriers = (rule.ShippingCarriers ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var splitIncludeShippingMethods = (rule.IncludeShippingMethods ?? "").Split(new string[] { "\r", "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var splitExceptShippingMethods = (rule.ExceptShippingMethods ?? "").Split(new string[] { "\r", "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // When a rule's conditions fail, it can hide options only with the HideIfNotValid
                // action. Hiding uses the carrier and include lists, but the except list is not
                // applied here.
                if (!await IsShippingRuleValidAsync(rule, cart, customer, shippingAddress, storeId))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"Rule.validation == false, rule id = {rule.Id}");

                    if (rule.ActionType == ActionType.HideIfNotValid)
                    {
                        if (showDebugInfo)
                            sb.AppendLine($"rule.ActionType == HideIfNotValid");

                        // Iterating over a copy lets options be removed from toTest inside the
                        // loop.
                        foreach (var so in toTest.ToList())
                        {
                            if (!splitShippingCarriers.Any()
                                || splitShippingCarriers.Any(s => s.Equals(so.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                if (!splitIncludeShippingMethods.Any()
                                    || splitIncludeShippingMethods.Any(s => s.Equals(so.Name, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    if (showDebugInfo)
                                        sb.AppendLine($"Remove -> {so.ShippingRateComputationMethodSystemName} :: {so.Name}");
                                    toTest.Remove(so);
                                }
                            }
                        }
                    }

                    if (showDebugInfo)
                        await LogIfEnabledAsync(sb.ToString());

                    // A failed rule still honours a Continue jump; any other action resets the
                    // jump so the next rule in the list runs.
                    nextStepId = rule.ActionType == ActionType.Continue ? rule.NextStepId : 0;
                    continue;
                }

                if (showDebugInfo)
                    await LogIfEnabledAsync($"Validate Rule.True -> {rule.Id}");

                var subjectedBefore = subjectedOptions.Count;

                foreach (var so in toTest.ToList())
                {
                    var sb = new StringBuilder();
                    if (showDebugInfo)
                        sb.AppendLine(
                            $"so = {rule.Id} - {so.ShippingRateComputationMethodSystemName}: {so.Name} - rate = {so.Rate}");

                    // An option is subjected when its provider matches (or no carriers are
                    // listed), its name is in the include list (if any), and its name is not in
                    // the except list.
                    var validate = !splitShippingCarriers.Any();

                    if (splitShippingCarriers.Any(s => s.Equals(so.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (showDebugInfo) 
                            sb.AppendLine($"ShippingRateComputationMethodSystemName = true");
                        validate = true;
                    }

                    if (validate && splitIncludeShippingMethods.Any())
                    {
                        if (splitIncludeShippingMethods.Any(s => s.Equals(so.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            if (showDebugInfo) 
                                sb.AppendLine($"IncludeShippingMethods = true");
                        }
                        else
                        {
                            if (showDebugInfo) 
                                sb.AppendLine($"IncludeShippingMethods = false");
                            validate = false;
                        }
                    }

                    if (validate && splitExceptShippingMethods.Any(s => s.Equals(so.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (showDebugInfo) 
                            sb.AppendLine($"ExceptShippingMethods = false");
                        validate = false;
                    }

                    if (validate)
                    {
                        if (showDebugInfo) 
                            sb.AppendLine($"Subjected = true");
                        // HideIfValid removes the option without adding it to subjectedOptions, so
                        // it is missing from the final response.
                        if (rule.ActionType == ActionType.HideIfValid)
                        {
                            toTest.Remove(so);
                        }
                        else
                        {
                            // With cumulative rates the option stays in toTest, so later rules can
                            // reprice it again. For example, a rate of 10 changed by this rule
                            // becomes the input rate for the next matching rule.
                            if (!rule.CumulativeRates)
                                toTest.Remove(so);

                            // The rate is changed on the shared option object, so every entry in
                            // subjectedOptions for this option shows the latest rate.
                            so.Rate = CalculateRate(rule, so.Rate);

                            //Add within loop to preserve shipping rule order
                            subjectedOptions.Add(so);
                        }
                    }
                    else if (showDebugInfo)
                    {
                        sb.AppendLine($"Subjected != true");
                    }

                    if (showDebugInfo)
                        await LogIfEnabledAsync(sb.ToString());
                }

                // Exit actions apply only if this rule repriced at least one option. Exit keeps
                // the untouched remaining options at their current rates, while ExitAndRemove
                // drops them from the result.
                if (subjectedOptions.Count > subjectedBefore)
                {
                    if (rule.ActionType == ActionType.Exit)
                    {
                        //Add remaining so
                        foreach (var so in toTest)
                            subjectedOptions.Add(so);

                        toTest.Clear();
                    }
                    else if (rule.ActionType == ActionType.ExitAndRemove)
                    {
                        toTest.Clear();
                    }
                }

                // Once no options remain to test, the remaining rules cannot change anything.
                if (!toTest.Any())
                    break;

                if (rule.ActionType == ActionType.Continue)
                {
                    nextStepId = rule.NextStepId;
                }
                else nextStepId = 0;
            }

            // Options that no rule hid or repriced away from toTest are kept as they are; for
            // cumulative options this can add a second reference to an already subjected object.
            if (toTest.Any())
            {
                //Add remaining so w/o modifications
                subjectedOptions.AddRange(toTest);
            }

            var allowedShippingOptions = new List<ShippingOption>();

            // The result is rebuilt in the base response's order by matching provider system name
            // and option name case-insensitively. Options with no match, such as hidden ones, are
            // dropped, and only the first match is used.
            foreach (var option in response.ShippingOptions)
            {
                var subjectedOption = subjectedOptions.FirstOrDefault(s =>
                    s.ShippingRateComputationMethodSystemName.Equals(
                        option.ShippingRateComputationMethodSystemName,
                        StringComparison.InvariantCultureIgnoreCase
                        ) &&
                    s.Name.Equals(option.Name,
                        StringComparison.InvariantCultureIgnoreCase
                    )
                );

                if (subjectedOption != null)
                {
                    allowedShippingOptions.Add(subjectedOption);
                }
            }

            response.ShippingOptions = allowedShippingOptions;

            // When debug info is enabled, the final options and rates are logged so they can be
            // compared with the list logged before the rules ran.
            if (showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Found shipping option/s:");
                foreach (var so in response.ShippingOptions)
                {
                    sb.AppendLine($"{so.ShippingRateComputationMethodSystemName} : {so.Name} : {so.Rate}");
                }
                await LogIfEnabledAsync(sb.ToString());
            }
            return response;
        }

        #endregion

    }
}
