using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Logger;
using Microsoft.AspNetCore.Localization;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Advanced shipping service
    /// </summary>
    public partial class AdvancedShippingService : ShippingService
    {
        /// <summary>
        /// Represents a cached shipping rule requirement for object caching
        /// </summary>
        [Serializable]
        public class RequirementForCaching
        {
            public RequirementForCaching()
            {
                ChildRequirements = new List<RequirementForCaching>();
            }

            /// <summary>
            /// Shipping rule requirement identifier
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// Shipping rule identifier
            /// </summary>
            public int ExternalId { get; set; }

            /// <summary>
            /// A value indicating whether the requirement is a group
            /// </summary>
            public bool IsGroup { get; set; }

            /// <summary>
            /// Interaction type
            /// </summary>
            public GroupInteractionType? InteractionType { get; set; }

            /// <summary>
            /// Child requirements
            /// </summary>
            public IList<RequirementForCaching> ChildRequirements { get; set; }

            /// <summary>
            /// Category
            /// </summary>
            public string RequirementCategory { get; set; }

            /// <summary>
            /// Property
            /// </summary>
            public string RequirementProperty { get; set; }

            /// <summary>
            /// Operator
            /// </summary>
            public string RequirementOperator { get; set; }

            /// <summary>
            /// Value
            /// </summary>
            public string RequirementValue { get; set; }

            /// <summary>
            /// For each product or for all cart
            /// </summary>
            public bool ForAllCart { get; set; }
        }

        #region Private methods
        /// <summary>
        /// Regex cache
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> _regexCache = new();
        private static readonly TimeSpan _regexTimeout = TimeSpan.FromSeconds(1);


        /// <summary>
        /// Gets a regex instance
        /// </summary>
        private static Regex GetRegex(string pattern)
        {
            return _regexCache.GetOrAdd(pattern, (p) =>
            {
                return new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Compiled, _regexTimeout);
            });
        }

        /// <summary>
        /// Tests whether a string meets a condition
        /// </summary>
        /// <param name="leftString">String to be compared/evaluated</param>
        /// <param name="rightString">String to be compared to</param>
        /// <param name="filterOperator">Filter type/operator: Equals, Not equals, One of, Not one of, Contains, Starts with, Not starts with, Regular Expression</param>
        /// <returns>True if rightString meets the condition, false otherwise</returns>
        /// <remarks>
        /// Filter types/operators
        /// Equals: leftString matches rightString exactly
        /// Not Equals: leftString does not match rightString
        /// One of: leftString matches one of the comma-separated items or patterns in rightString
        /// Not one of: leftString matches none of the comma-separated items in rightString
        /// Contains: leftString contains rightString
        /// Regex: rightString is a case-insensitive regular expression
        /// </remarks>
        private bool TestString(string leftString = "", string rightString = "", string filterOperator = "")
        {
            leftString = leftString?.ToLower() ?? "";
            rightString = rightString?.ToLower() ?? "";

            if (filterOperator?.EndsWith("OrUndefined") == true && string.IsNullOrEmpty(leftString))
                return true;

            filterOperator = GetFilterOperator(filterOperator);

            if (string.IsNullOrWhiteSpace(filterOperator))
                return false;

            if (filterOperator == "Equals")
                return leftString.Equals(rightString, StringComparison.InvariantCultureIgnoreCase);

            if (filterOperator == "NotEquals")
                return !leftString.Equals(rightString, StringComparison.InvariantCultureIgnoreCase);

            if (filterOperator == "OneOf")
            {
                foreach (var item in rightString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (leftString.Equals(item.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        return true;

                    try
                    {
                        if (GetRegex($"^(?:{item.Trim()})$").Matches(leftString).Count > 0)
                            return true;
                    }
                    catch { }
                }
                return false;
            }

            if (filterOperator == "NotOneOf")
            {
                foreach (var item in rightString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (leftString.Equals(item.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        return false;
                }
                return true;
            }

            if (filterOperator == "Contains")
                return leftString.Contains(rightString);

            if (filterOperator == "StartsWith")
                return leftString.StartsWith(rightString);

            if (filterOperator == "NotStartsWith")
                return !leftString.StartsWith(rightString);

            if (filterOperator == "Regex")
            {
                try
                {
                    if (GetRegex(rightString).Matches(leftString).Count > 0)
                        return true;
                }
                catch { }
            }

            if (int.TryParse(leftString, out var leftValue))
                return TestIntegers(leftValue, rightString, filterOperator);

            return false;
        }

        /// <summary>
        /// Tests whether a decimal meets a condition
        /// </summary>
        /// <param name="leftDecimal">Decimal to be compared/evaluated</param>
        /// <param name="rightString">String to be compared to</param>
        /// <param name="filterOperator">Filter type/operator: Equals, Not equals, Greater than, Greater than or equals, Less than, Less than or equals</param>
        /// <returns>True if rightString meets the condition, false otherwise</returns>
        /// <remarks>
        /// Filter types/operators
        /// Equals: leftDecimal matches rightString
        /// Not Equals: leftDecimal does not match rightString
        /// Greater than: leftDecimal is greater than rightString
        /// Greater than or equals: leftDecimal is greater than or equals to rightString
        /// Less than: leftDecimal is less than rightString
        /// Less than or equals: leftDecimal is less than or equals to rightString
        /// </remarks>
        private bool TestDecimals(decimal leftDecimal, string rightString = "", string filterOperator = "")
        {
            rightString = rightString ?? "";

            if (string.IsNullOrWhiteSpace(filterOperator))
                return false;

            if (!decimal.TryParse(rightString, NumberStyles.Number, CultureInfo.InvariantCulture, out var rightDecimal))
                return false;

            filterOperator = GetFilterOperator(filterOperator);

            if (filterOperator == "Equals")
                return leftDecimal == rightDecimal;

            if (filterOperator == "NotEquals")
                return leftDecimal != rightDecimal;

            if (filterOperator == "GreaterThan")
                return leftDecimal > rightDecimal;

            if (filterOperator == "GreaterThanOrEqual")
                return leftDecimal >= rightDecimal;

            if (filterOperator == "LessThan")
                return leftDecimal < rightDecimal;

            if (filterOperator == "LessThanOrEqual")
                return leftDecimal <= rightDecimal;

            return false;
        }

        /// <summary>
        /// Tests whether an integer meets a condition
        /// </summary>
        /// <param name="leftInt">Integer to be compared/evaluated</param>
        /// <param name="rightInt">Integer to be compared to</param>
        /// <param name="filterOperator">Filter type/operator: Equals, Not equals, Greater than, Greater than or equals, Less than, Less than or equals</param>
        /// <returns>True if the condition is met, false otherwise</returns>
        /// <remarks>
        /// Filter types/operators
        /// Equals: leftInt matches rightInt
        /// Not Equals: leftInt does not match rightInt
        /// Greater than: leftInt is greater than rightInt
        /// Greater than or equals: leftInt is greater than or equals to rightInt
        /// Less than: leftInt is less than rightInt
        /// Less than or equals: leftInt is less than or equals to rightInt
        /// </remarks>
        private bool TestIntegers(int leftInt, int rightInt, string filterOperator = "")
        {
            if (string.IsNullOrWhiteSpace(filterOperator))
                return false;

            filterOperator = GetFilterOperator(filterOperator);

            if (filterOperator == "Equals")
                return leftInt == rightInt;

            if (filterOperator == "NotEquals")
                return leftInt != rightInt;

            if (filterOperator == "GreaterThan")
                return leftInt > rightInt;

            if (filterOperator == "GreaterThanOrEqual")
                return leftInt >= rightInt;

            if (filterOperator == "LessThan")
                return leftInt < rightInt;

            if (filterOperator == "LessThanOrEqual")
                return leftInt <= rightInt;

            return false;
        }

        /// <summary>
        /// Tests whether an integer meets the conditions in a comma-separated string
        /// </summary>
        /// <param name="leftInt">Integer to be compared/evaluated</param>
        /// <param name="rightString">String to be compared to</param>
        /// <param name="filterOperator">Filter type/operator: OneOf, NotOneOf</param>
        /// <returns>True if rightString meets the condition, false otherwise</returns>
        /// <remarks>
        /// Filter types/operators
        /// OneOf: leftInt matches one of the integers in rightString, where rightString is a comma-separated string of integers
        /// NotOneOf: leftInt does not match any of the integers in rightString, where rightString is a comma-separated string of integers
        /// </remarks>
        private bool TestIntegers(int leftInt, string rightString = "", string filterOperator = "")
        {
            rightString = rightString ?? "";

            if (string.IsNullOrWhiteSpace(filterOperator))
                return false;

            if (filterOperator == "OneOf" || filterOperator == "NotOneOf")
            {
                var result = rightString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(item => int.TryParse(item.Trim(), out var value) && (value == leftInt));

                return filterOperator == "OneOf" ? result : !result;
            }

            var rightInt = 0;
            if (!int.TryParse(rightString, out rightInt))
                return false;

            return TestIntegers(leftInt, rightInt, filterOperator);
        }

        /// <summary>
        /// Gets the name under which the Test methods know an operator that the admin stores
        /// </summary>
        private static string GetFilterOperator(string requirementOperator) => requirementOperator?.Replace("OrUndefined", "") switch
        {
            "Equal" => "Equals",
            "NotEqual" => "NotEquals",
            var filterOperator => filterOperator
        };

        /// <summary>
        /// Checks whether the operator asks that no value matches
        /// </summary>
        private static bool IsNotEqualOperator(string requirementOperator) => requirementOperator == "NotEqual";

        /// <summary>
        /// Checks whether every category must meet the operator
        /// </summary>
        private static bool IsRequireAll(string requirementOperator) => IsNotEqualOperator(requirementOperator);

        /// <summary>
        /// Checks whether is a date property
        /// </summary>
        private static bool IsDateProperty(string propertyRequirement)
        {
            return
                propertyRequirement == "CreatedOn" ||
                propertyRequirement == "BookKeepingDocDate" ||
                propertyRequirement == "DispatchedOn";
        }
        #endregion

        #region Fields

        private readonly ICategoryService _categoryService;
        private readonly IManufacturerService _manufacturerService;
        private readonly ISpecificationAttributeService _specificationAttributeService;
        private readonly IShippingRulesService _shippingRulesService;
        private readonly IStaticCacheManager _cacheManager;
        private readonly IWorkContext _workContext;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IOrderService _orderService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IAclService _aclService;
        private readonly IAttributeService<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeService;
        private readonly IAttributeParser<CustomerAttribute, CustomerAttributeValue> _customerAttributeParser;
        private readonly IAttributeService<CustomerAttribute, CustomerAttributeValue> _customerAttributeService;

        private readonly TaxSettings _taxSettings;
        private readonly ShippingRulesSettings _shippingRulesSettings;
        private readonly TestDataPlugin _vsn;

        private bool showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor
        public AdvancedShippingService(IAddressService addressService,
            IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
            ICountryService countryService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            ILogger logger,
            IPickupPluginManager pickupPluginManager,
            IPriceCalculationService priceCalculationService,
            IProductAttributeParser productAttributeParser,
            IProductService productService,
            IRepository<ShippingMethod> shippingMethodRepository,
            IRepository<ShippingMethodCountryMapping> shippingMethodCountryMappingRepository,
            IRepository<Warehouse> warehouseRepository,
            IShippingPluginManager shippingPluginManager,
            IStateProvinceService stateProvinceService,
            IStoreContext storeContext,
            ShippingSettings shippingSettings,
            ICategoryService categoryService,
            IManufacturerService manufacturerService,
            ISpecificationAttributeService specificationAttributeService,
            IShippingRulesService shippingRulesService,
            IStaticCacheManager cacheManager,
            IWorkContext workContext,
            IDateTimeHelper dateTimeHelper,
            IOrderService orderService,
            IStoreMappingService storeMappingService,
            IAclService aclService,
            IAttributeService<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeService,
            IAttributeParser<CustomerAttribute, CustomerAttributeValue> customerAttributeParser,
            IAttributeService<CustomerAttribute, CustomerAttributeValue> customerAttributeService,
            TaxSettings taxSettings,
            ShoppingCartSettings shoppingCartSettings,
            ShippingRulesSettings shippingRulesSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger) : base(
                addressService,
                checkoutAttributeParser,
                countryService,
                customerService,
                genericAttributeService,
                localizationService,
                logger,
                pickupPluginManager,
                priceCalculationService,
                productAttributeParser,
                productService,
                shippingMethodRepository,
                shippingMethodCountryMappingRepository,
                warehouseRepository,
                shippingPluginManager,
                stateProvinceService,
                storeContext,
                shippingSettings,
                shoppingCartSettings)
        {
            _categoryService = categoryService;
            _manufacturerService = manufacturerService;
            _specificationAttributeService = specificationAttributeService;
            _shippingRulesService = shippingRulesService;
            _cacheManager = cacheManager;
            _workContext = workContext;
            _dateTimeHelper = dateTimeHelper;
            _orderService = orderService;
            _storeMappingService = storeMappingService;
            _aclService = aclService;
            _checkoutAttributeService = checkoutAttributeService;
            _customerAttributeParser = customerAttributeParser;
            _customerAttributeService = customerAttributeService;

            _taxSettings = taxSettings;
            _shippingRulesSettings = shippingRulesSettings;
            _vsn = vsn;

            showDebugInfo = _shippingRulesSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Calculates a shipping rate by a shipping rule
        /// </summary>
        /// <param name="shippingRule">Shipping rule</param>
        /// <param name="rate">Original rate</param>
        /// <returns>Calculated rate</returns>
        private decimal CalculateRate(ShippingRule shippingRule, decimal rate)
        {
            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            switch (shippingRule.CalculationType)
            {
                case CalculationType.Replace:
                    rate = shippingRule.Rate;
                    break;

                case CalculationType.Discount:
                    rate = _priceCalculationService.Round(rate * (100 - shippingRule.Percent) / 100, RoundingType.Rounding01Up);
                    break;

                case CalculationType.Surcharge:
                    rate = _priceCalculationService.Round(rate * (100 + shippingRule.Percent) / 100, RoundingType.Rounding01Up);
                    break;

                case CalculationType.DontReplace:
                    return rate;

                case CalculationType.DiscountFixed:
                    rate -= shippingRule.Rate;
                    break;

                case CalculationType.SurchargeFixed:
                    rate += shippingRule.Rate;
                    break;
            }

            if (shippingRule.MinimumRate.HasValue && shippingRule.MinimumRate.Value > rate)
                rate = shippingRule.MinimumRate.Value;

            if (shippingRule.MaximumRate.HasValue && shippingRule.MaximumRate.Value < rate)
                rate = shippingRule.MaximumRate.Value;

            return rate;
        }

        /// <summary>
        /// Gets an cached requirements
        /// </summary>
        /// <param name="requirement">Requirement</param>
        /// <returns>Cached requirement</returns>
        private async ValueTask<RequirementForCaching> GetRequirementForCachingAsync(ShippingRuleRequirement requirement)
        {
            var result = new RequirementForCaching
            {
                Id = requirement.Id,
                ExternalId = requirement.ShippingRuleId,
                IsGroup = requirement.IsGroup,
                InteractionType = requirement.InteractionType,
                ChildRequirements = await GetRequirementsForCachingAsync(await _shippingRulesService.GetRequirementsByParentAsync(requirement)),
                RequirementCategory = requirement.RequirementCategory,
                RequirementProperty = requirement.RequirementProperty,
                RequirementOperator = requirement.RequirementOperator,
                RequirementValue = requirement.RequirementValue,
                ForAllCart = requirement.ForAllCart
            };

            return result;
        }

        /// <summary>
        /// Gets cached requirements
        /// </summary>
        /// <param name="requirements">Requirements</param>
        /// <returns>Cached requirements</returns>
        private async Task<IList<RequirementForCaching>> GetRequirementsForCachingAsync(IEnumerable<ShippingRuleRequirement> requirements)
        {
            var result = new List<RequirementForCaching>();
            foreach (var requirement in requirements)
                result.Add(await GetRequirementForCachingAsync(requirement));

            return result;
        }
        #endregion
    }
}
