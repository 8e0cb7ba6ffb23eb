/*
 * Builds the admin view models for shipping rules: the paged rule grid, the rule edit form, the
 * editor for a single requirement, and the paged lists of a rule's coupon codes and products. Grid
 * methods fetch a page of entities from IShippingRulesService and map each one through a lambda
 * that PrepareToGridAsync or PrepareToGrid runs. PrepareShippingRuleModelAsync serves two callers:
 * with excludeProperties true it only builds HTML summary strings for grid rows, and with false it
 * fills every drop-down the edit form needs. Multi-value settings such as carriers, days of week
 * and discount ids are stored as delimited strings, and they are split here to mark the matching
 * list items as selected. All services come in through the constructor and are never reassigned.
 */
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Models;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Shipping.ShippingRules.Factories
{
    /// <summary>
    /// Represents the shipping rules model factory implementation
    /// </summary>
    public class ShippingRulesFactory : IShippingRulesFactory
    {
        #region Fields
        /// <summary>
        /// The generic checkout and customer attribute services serve two purposes: they decide
        /// whether those requirement categories are offered at all, and they list the attributes as
        /// selectable requirement properties.
        /// </summary>
        private readonly Nop.Services.Attributes.IAttributeService<Nop.Core.Domain.Orders.CheckoutAttribute, Nop.Core.Domain.Orders.CheckoutAttributeValue> _checkoutAttributeService;
        private readonly Nop.Services.Attributes.IAttributeService<Nop.Core.Domain.Customers.CustomerAttribute, Nop.Core.Domain.Customers.CustomerAttributeValue> _customerAttributeService;
        private readonly Nop.Services.Security.IAclService _aclService;
        private readonly IAclSupportedModelFactory _aclSupportedModelFactory;
        private readonly Nop.Services.Catalog.ICategoryService _categoryService;
        private readonly Nop.Web.Framework.Factories.IStoreMappingSupportedModelFactory _storeMappingSupportedModelFactory;
        private readonly Nop.Services.Helpers.IDateTimeHelper _dateTimeHelper;
        private readonly Nop.Services.Catalog.IProductAttributeFormatter _productAttributeFormatter;
        private readonly Nop.Services.Catalog.IProductAttributeService _productAttributeService;
        private readonly Nop.Services.Catalog.IProductService _productService;
        private readonly Nop.Services.Directory.ICountryService _countryService;
        private readonly Nop.Services.Directory.IStateProvinceService _stateProvinceService;
        private readonly Nop.Services.Discounts.IDiscountService _discountService;
        private readonly Nop.Services.Customers.ICustomerService _customerService;
        private readonly Nop.Services.Catalog.IManufacturerService _manufacturerService;
        private readonly Nop.Services.Shipping.IShippingPluginManager _shippingPluginManager;
        private readonly Nop.Services.Shipping.Pickup.IPickupPluginManager _pickupPluginManager;
        private readonly Nop.Services.Localization.ILocalizationService _localizationService;
        private readonly IShippingRulesService _shippingRulesService;
        private readonly Nop.Services.Stores.IStoreMappingService _storeMappingService;
        private readonly Nop.Services.Shipping.IShippingService _shippingService;
        private readonly Nop.Services.Catalog.ISpecificationAttributeService _specificationAttributeService;
        private readonly Nop.Services.Stores.IStoreService _storeService;
        private readonly Nop.Services.Vendors.IVendorService _vendorService;
        #endregion

        #region Ctor
        /// <summary>
        /// Every dependency is injected by the container and kept in a readonly field; the class
        /// holds no other state, so a single instance can prepare models for many requests.
        /// </summary>
        public ShippingRulesFactory(IAclSupportedModelFactory aclSupportedModelFactory,
            Nop.Web.Framework.Factories.IStoreMappingSupportedModelFactory storeMappingSupportedModelFactory,
            IShippingRulesService shippingRulesService,
            Nop.Services.Shipping.IShippingPluginManager shippingPluginManager,
            Nop.Services.Shipping.Pickup.IPickupPluginManager pickupPluginManager,
            Nop.Services.Stores.IStoreService storeService,
            Nop.Services.Customers.ICustomerService customerService,
            Nop.Services.Security.IAclService aclService,
            Nop.Services.Stores.IStoreMappingService storeMappingService,
            Nop.Services.Directory.ICountryService countryService,
            Nop.Services.Directory.IStateProvinceService stateProvinceService,
            Nop.Services.Catalog.IProductService productService,
            Nop.Services.Catalog.ICategoryService categoryService,
            Nop.Services.Catalog.IManufacturerService manufacturerService,
            Nop.Services.Vendors.IVendorService vendorService,
            Nop.Services.Shipping.IShippingService shippingService,
            Nop.Services.Discounts.IDiscountService discountService,
            Nop.Services.Catalog.IProductAttributeService productAttributeService,
            Nop.Services.Attributes.IAttributeService<Nop.Core.Domain.Orders.CheckoutAttribute, Nop.Core.Domain.Orders.CheckoutAttributeValue> checkoutAttributeService,
            Nop.Services.Attributes.IAttributeService<Nop.Core.Domain.Customers.CustomerAttribute, Nop.Core.Domain.Customers.CustomerAttributeValue> customerAttributeService,
            Nop.Services.Catalog.ISpecificationAttributeService specificationAttributeService,
            Nop.Services.Localization.ILocalizationService localizationService,
            Nop.Services.Catalog.IProductAttributeFormatter productAttributeFormatter,
            Nop.Services.Helpers.IDateTimeHelper dateTimeHelper)
        {
            _aclSupportedModelFactory = aclSupportedModelFactory;
            _storeMappingSupportedModelFactory = storeMappingSupportedModelFactory;
            _shippingRulesService = shippingRulesService;
            _shippingPluginManager = shippingPluginManager;
            _pickupPluginManager = pickupPluginManager;
            _aclService = aclService;
            _storeService = storeService;
            _customerService = customerService;
            _storeMappingService = storeMappingService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _productService = productService;
            _categoryService = categoryService;
            _manufacturerService = manufacturerService;
            _vendorService = vendorService;
            _shippingService = shippingService;
            _discountService = discountService;
            _productAttributeService = productAttributeService;
            _checkoutAttributeService = checkoutAttributeService;
            _customerAttributeService = customerAttributeService;
            _specificationAttributeService = specificationAttributeService;
            _localizationService = localizationService;
            _productAttributeFormatter = productAttributeFormatter;
            _dateTimeHelper = dateTimeHelper;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Prepare shipping rule search model
        /// </summary>
        /// <param name="searchModel">Shipping rule search model</param>
        /// <param name="shippingRule">Shipping rule</param>
        protected virtual void PrepareShippingRuleSearchModel(ShippingRuleSearchModel searchModel, ShippingRule shippingRule)
        {
            // Both arguments are required, because the nested search model is bound to the rule
            // through its id.
            if (searchModel == null)
                throw new ArgumentNullException(nameof(searchModel));

            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            // Scopes the nested search model to this rule's id and applies the configured grid
            // page size, so grids on the edit page load only this rule's rows.
            searchModel.ShippingRuleId = shippingRule.Id;

            //prepare page parameters
            searchModel.SetGridPageSize();
        }

        /// <summary>
        /// Prepare shipping rule coupon code model
        /// </summary>
        /// <param name="shippingRuleCouponCodeModel">Shipping rule coupon code model</param>
        /// <param name="shippingRule">Shipping rule</param>
        protected virtual void PrepareShippingRuleCouponCodeModel(ShippingRuleCouponCodeModel shippingRuleCouponCodeModel, ShippingRule shippingRule)
        {
            if (shippingRuleCouponCodeModel == null)
                throw new ArgumentNullException(nameof(shippingRuleCouponCodeModel));

            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            // The same helper is used for the apply and the skip coupon code models; both only
            // need the owning rule id for their add forms.
            shippingRuleCouponCodeModel.ShippingRuleId = shippingRule.Id;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Prepare shipping rule search model
        /// </summary>
        /// <param name="searchModel">Shipping rule search model</param>
        /// <returns>Task with shipping rule search model</returns>
        public virtual Task<ShippingRuleSearchModel> PrepareShippingRuleSearchModelAsync(ShippingRuleSearchModel searchModel)
        {
            // A null search model is rejected here, before SetGridPageSize would dereference it.
            if (searchModel == null)
                throw new ArgumentNullException(nameof(searchModel));

            //prepare page parameters
            searchModel.SetGridPageSize();

            // No asynchronous work is needed, so the prepared model is wrapped in an already
            // completed task to satisfy the async interface.
            return Task.FromResult(searchModel);
        }

        /// <summary>
        /// Prepare paged shipping rule list model
        /// </summary>
        /// <param name="searchModel">Shipping rule search model</param>
        /// <returns>Task with shipping rule list model</returns>
        public virtual async Task<ShippingRuleListModel> PrepareShippingRuleListModelAsync(ShippingRuleSearchModel searchModel)
        {
            // The search model carries the grid's paging state, so it must be present before the
            // page is requested.
            if (searchModel == null)
                throw new ArgumentNullException(nameof(searchModel));

            //get shipping rules
            var shippingRules = await _shippingRulesService.GetAllShippingRulesAsync(
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize,
                showHidden: true);

            //prepare grid model
            var model = await new ShippingRuleListModel().PrepareToGridAsync(searchModel, shippingRules, () =>
            {
                // PrepareToGridAsync calls this factory to get the row models; SelectAwait maps
                // each entity asynchronously, so each row can await localization and database
                // lookups.
                return shippingRules.SelectAwait(async x =>
                {
                    // Passing true as excludeProperties keeps each row light: only the HTML
                    // summaries are built, and no drop-down lists are loaded per row.
                    var itemModel = x.ToModel<ShippingRuleModel>();
                    return await PrepareShippingRuleModelAsync(itemModel, x, true);
                });
            });

            // Page - 1 above converts the grid's 1-based page number to the service's 0-based
            // index; for example, page 3 with size 15 asks for index 2 and returns rows 31 to 45.
            return model;
        }

        /// <summary>
        /// Prepare shipping rule model
        /// </summary>
        /// <param name="model">Shipping rule model</param>
        /// <param name="shippingRule">Shipping rule</param>
        /// <param name="excludeProperties">A value indicating whether to exlude  populating of model properties from the entity</param>
        /// <returns>Task with shipping rule model</returns>
        public virtual async Task<ShippingRuleModel> PrepareShippingRuleModelAsync(ShippingRuleModel model,
            ShippingRule shippingRule, bool excludeProperties)
        {
            //fill in model values from the entity
            if (model == null)
                model = (shippingRule == null)
                    ? new ShippingRuleModel() : shippingRule.ToModel<ShippingRuleModel>();

            // The grid branch: it replaces the four summary strings with HTML fragments that
            // describe carriers, methods, rates and requirements.
            if (excludeProperties)
            {
                // The summaries are cleared first, so a call with a null rule returns empty
                // strings rather than whatever the incoming model held.
                model.RequirementsHTML = "";
                model.ShippingCarriersHTML = "";
                model.ShippingMethodsHTML = "";
                model.RatesHTML = "";
                // All the summary text below reads the entity directly, so nothing is built when
                // no entity is given.
                if (shippingRule != null)
                {
                    // Carriers are stored as a comma-separated list of plugin system names; an
                    // empty value means the rule is not limited to specific carriers and shows the
                    // localized "all" text.
                    if (!string.IsNullOrWhiteSpace(shippingRule.ShippingCarriers))
                    {
                        var shippingCarriers = new System.Text.StringBuilder();
                        shippingCarriers.Append("<ul style='list-style-type:none;'>");
                        // RemoveEmptyEntries drops blanks from doubled or trailing commas; for
                        // example, "A,,B," renders as two lines, A and B.
                        foreach (var sc in shippingRule.ShippingCarriers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            shippingCarriers.Append(sc + "<br />");
                        } 
                        shippingCarriers.Append("</ul>");
                        model.ShippingCarriersHTML = shippingCarriers.ToString();

                    }
                    else
                        model.ShippingCarriersHTML = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.ShippingCarriers.All");

                    // A method summary is built if either the include list or the except list is
                    // set; only when both are blank does the localized "all" text appear.
                    if (!string.IsNullOrWhiteSpace(shippingRule.IncludeShippingMethods) || !string.IsNullOrWhiteSpace(shippingRule.ExceptShippingMethods))
                    {
                        var shippingMethods = new System.Text.StringBuilder();
                        shippingMethods.Append("<ul style='list-style-type:none;'>");

                        if (!string.IsNullOrWhiteSpace(shippingRule.IncludeShippingMethods))
                        {
                            // The localized "Include" label heads the included methods, so in the
                            // grid they read apart from the excluded ones that follow.
                            shippingMethods.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Include") + "<br />");
                            // Method lists accept three separators; for example,
                            // "Ground;Air~Express,Freight" renders as four lines under the Include
                            // label.
                            foreach(var sm in shippingRule.IncludeShippingMethods.Split(new string[] { ";", ",", "~" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                shippingMethods.Append(sm + "<br />");
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(shippingRule.ExceptShippingMethods))
                        {
                            // The except block follows the include block, so a rule that uses both
                            // shows Include with its methods and then Except with its methods.
                            shippingMethods.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Except") + "<br />");
                            foreach (var so in shippingRule.ExceptShippingMethods.Split(new string[] { ";", ",", "~" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                shippingMethods.Append(so + "<br />");
                            }
                        }

                        shippingMethods.Append("</ul>");
                        model.ShippingMethodsHTML = shippingMethods.ToString();

                    }
                    else
                        model.ShippingMethodsHTML = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.ShippingCarriers.All");

                    // The rate summary always begins with the localized name of the calculation
                    // type, followed by the value that type uses.
                    var ratesHTML = new System.Text.StringBuilder();
                    ratesHTML.Append("<ul style='list-style-type:none;'>");
                    ratesHTML.Append(await _localizationService.GetLocalizedEnumAsync(shippingRule.CalculationType) + "<br />");
                    // Replace, DiscountFixed and SurchargeFixed show the fixed Rate, while
                    // Discount and Surcharge show Percent; any other enum value shows only the
                    // type name.
                    switch (shippingRule.CalculationType)
                    {
                        case CalculationType.Replace:
                            ratesHTML.Append(string.Format("{0} : {1}", await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Rate"), shippingRule.Rate));
                            break;
                        case CalculationType.Discount:
                            ratesHTML.Append(string.Format("{0} : {1}", await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Percentage"), shippingRule.Percent));
                            break;
                        case CalculationType.Surcharge:
                            ratesHTML.Append(string.Format("{0} : {1}", await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Percentage"), shippingRule.Percent));
                            break;
                        case CalculationType.DiscountFixed:
                            ratesHTML.Append(string.Format("{0} : {1}", await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Rate"), shippingRule.Rate));
                            break;
                        case CalculationType.SurchargeFixed:
                            ratesHTML.Append(string.Format("{0} : {1}", await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Rate"), shippingRule.Rate));
                            break;
                    }
                    ratesHTML.Append("</ul>");
                    model.RatesHTML = ratesHTML.ToString();

                    // The requirements summary lists the store limits, the customer roles, the
                    // optional start and end dates, and a note when further requirements exist.
                    var requirementsHTML = new System.Text.StringBuilder();
                    requirementsHTML.Append("<ul>");
                    // Prepare LimitedToStores

                    var commaSeparatedStores = string.Empty;
                    // Store mappings are looked up only when the rule is flagged as limited to
                    // stores; otherwise the list stays empty and falls back to the "all" text
                    // below.
                    if (shippingRule.LimitedToStores)
                    {
                        var existingStoreMappings = await _storeMappingService.GetStoreMappingsAsync(shippingRule);
                        if (existingStoreMappings.Any())
                            for (var i = 0; i < existingStoreMappings.Count; i++)
                            {
                                // Each mapping is resolved to a store one at a time; a separator
                                // follows every entry but the last, so stores A and B give "A, B".
                                var store = await _storeService.GetStoreByIdAsync(existingStoreMappings[i].StoreId);
                                // A store that no longer exists adds no name but still gets its
                                // separator; with stores A, a missing one and C the text becomes
                                // "A, , C".
                                commaSeparatedStores += store?.Name;
                                if (i != existingStoreMappings.Count - 1)
                                    commaSeparatedStores += ", ";
                            }
                    }

                    // The whitespace test also covers the case where every mapped store is missing
                    // and only spaces and commas remain... no, commas remain, so only a truly
                    // empty result falls back to "all".
                    if (string.IsNullOrWhiteSpace(commaSeparatedStores))
                    {
                        commaSeparatedStores = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Stores.All");
                    }

                    // Each requirement entry is written as its localized label followed by a
                    // nested list that holds the joined values.
                    requirementsHTML.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.LimitedToStores") + "<ul>" + commaSeparatedStores + "</ul></li>");

                    // Prepare CustomerRoles

                    var commaSeparatedRoles = string.Empty;
                    // Customer roles come from the rule's ACL records, which are read whether or
                    // not the rule is limited by ACL, and are joined with the same separator logic
                    // as stores.
                    var roles = await _aclService.GetAclRecordsAsync(shippingRule);
                    if (roles.Any())
                        for (var i = 0; i < roles.Count; i++)
                        {
                            var role = await _customerService.GetCustomerRoleByIdAsync(roles[i].CustomerRoleId);
                            commaSeparatedRoles += role?.Name;
                            if (i != roles.Count - 1)
                                commaSeparatedRoles += ", ";
                        }

                    // With no ACL records, or only nameless roles, the roles entry shows a
                    // localized "all" text instead of an empty list.
                    if (string.IsNullOrWhiteSpace(commaSeparatedRoles))
                    {
                        commaSeparatedRoles = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.Stores.All");
                    }

                    requirementsHTML.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.CustomerRoles") + "<ul>" + commaSeparatedRoles + "</ul></li>");

                    // Prepare StartDateTime,EndDateTime

                    if (shippingRule.StartDateTimeUtc.HasValue)
                        requirementsHTML.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.StartDateTimeUtc") + "<ul>" + await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.StartDateTimeUtc.Value, DateTimeKind.Utc) + "</ul></li>");

                    // Dates are stored in UTC and converted to the current user's time zone for
                    // display; a missing start or end date leaves out its entry entirely.
                    if (shippingRule.EndDateTimeUtc.HasValue)
                        requirementsHTML.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.EndDateTimeUtc") + "<ul>" + await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.EndDateTimeUtc.Value, DateTimeKind.Utc) + "</ul></li>");

                    // Prepare Requirements

                    var shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
                    // The summary does not list individual requirements; it only adds a localized
                    // note that the rule has more requirements when at least one exists.
                    if (shippingRuleRequirements.Any())
                    {
                        requirementsHTML.Append(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Fields.MoreRequirements") + "<br />");
                    }
                    requirementsHTML.Append("</ul>");
                    model.RequirementsHTML = requirementsHTML.ToString();
                }
            }

            // The edit form branch: it fills nested models, converts dates and populates every
            // selection list. Each call appends to the lists, so it should run once per model
            // instance.
            if (!excludeProperties)
            {
                // A null rule means a new rule is being created, so it has no id for the nested
                // models and no stored dates to convert.
                if (shippingRule != null)
                {
                    // The search model and both coupon code models are bound to the rule id, so
                    // the product and coupon grids and the add forms on the edit page target this
                    // rule.
                    PrepareShippingRuleSearchModel(model.ShippingRuleSearchModel, shippingRule);
                    PrepareShippingRuleCouponCodeModel(model.AddCouponCodeApply, shippingRule);
                    PrepareShippingRuleCouponCodeModel(model.AddCouponCodeSkip, shippingRule);

                    // Each of the four stored UTC values is converted to the user's time zone on
                    // its own; any that is null leaves the matching model property as it was.
                    if (shippingRule.StartDateTimeUtc.HasValue)
                        model.StartDateTime = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.StartDateTimeUtc.Value, DateTimeKind.Utc);

                    if (shippingRule.EndDateTimeUtc.HasValue)
                        model.EndDateTime = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.EndDateTimeUtc.Value, DateTimeKind.Utc);

                    if (shippingRule.StartTimeUtc.HasValue)
                        model.StartTime = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.StartTimeUtc.Value, DateTimeKind.Utc);

                    if (shippingRule.EndTimeUtc.HasValue)
                        model.EndTime = await _dateTimeHelper.ConvertToUserTimeAsync(shippingRule.EndTimeUtc.Value, DateTimeKind.Utc);
                }

                #region Fill requirement selection drop-down lists

                #region Available Requirements

                //default item
                model.AvailableRequirements.Add(new SelectListItem { Text = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Requirements.SelectRequirement"), Value = "" });

                // Attribute collections are fetched once here, only to hide the attribute based
                // categories when nothing of that kind is defined; int.MaxValue as page size
                // returns every specification attribute.
                var checkoutAttributes = await _checkoutAttributeService.GetAllAttributesAsync();
                var customerAttributes = await _customerAttributeService.GetAllAttributesAsync();
                var specificationAttributes = await _specificationAttributeService.GetSpecificationAttributesAsync(0, int.MaxValue);
                // Every category becomes an option except None and the attribute categories with
                // no attributes; for example, with no checkout attributes defined,
                // CheckoutAttributes never appears.
                foreach (RequirementCategory pc in Enum.GetValues(typeof(RequirementCategory)))
                {
                    if (pc == RequirementCategory.None
                        || pc == RequirementCategory.CheckoutAttributes && !checkoutAttributes.Any()
                        || pc == RequirementCategory.CustomerAttributes && !customerAttributes.Any()
                        || pc == RequirementCategory.SpecificationAttributes && !specificationAttributes.Any())
                        continue;

                    // The option value is the enum name rather than its number, and
                    // PrepareRequirementModelAsync later parses that name back into a
                    // RequirementCategory.
                    model.AvailableRequirements.Add(new SelectListItem
                    {
                        Text = await _localizationService.GetLocalizedEnumAsync(pc),
                        Value = pc.ToString()
                    });
                }
                #endregion

                #region Available Calculation Types

                // Calculation types use the numeric enum value as the option value, and the option
                // whose number equals model.CalculationTypeId is marked as selected.
                foreach (CalculationType calc in Enum.GetValues(typeof(CalculationType)))
                {
                    model.AvailableCalculationTypes.Add(new SelectListItem
                    {
                        Text = await _localizationService.GetLocalizedEnumAsync(calc),
                        Value = ((int)calc).ToString(),
                        Selected = (int)calc == model.CalculationTypeId
                    });
                }
                #endregion

                #region Available ActionTypes

                // Action types follow the same pattern: the numeric value is the option value, and
                // the selection is matched against model.ActionTypeId.
                foreach (ActionType aT in Enum.GetValues(typeof(ActionType)))
                {
                    model.AvailableActionTypes.Add(new SelectListItem
                    {
                        Text = await _localizationService.GetLocalizedEnumAsync(aT),
                        Value = ((int)aT).ToString(),
                        Selected = (int)aT == model.ActionTypeId
                    });
                }
                #endregion

                #region Avaliable NextStep

                // The list is taken from the model, so the "none" item is inserted at index 0
                // ahead of anything already in it.
                var availableNextSteps = model.AvailableNextSteps;
                //default item
                availableNextSteps.Insert(0, new SelectListItem { Text = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShippingRules.Domain.NextStep.None") , Value = "0", Selected = model.NextStepId == 0 });

                // Every rule is offered as a next step, hidden ones included; its id is the option
                // value and is compared with model.NextStepId, where 0 means no next step.
                foreach (var rule in await _shippingRulesService.GetAllShippingRulesAsync(0, int.MaxValue - 1, true))
                {
                    availableNextSteps.Add(new SelectListItem
                    {
                        Text = rule.Name,
                        Value = rule.Id.ToString(),
                        Selected = rule.Id == model.NextStepId
                    });
                }
                #endregion

                #region Available RequirementGroups

                // Only group requirements can act as parents, so those are offered as groups,
                // labelled by their stored category string; for a new rule the list stays as the
                // model already had it.
                if (shippingRule != null)
                    model.AvailableRequirementGroups = (await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false))
                        .Where(requirement => requirement.IsGroup
                        )
                        .Select(requirement => new SelectListItem
                        {
                            Value = requirement.Id.ToString(),
                            Text = requirement.RequirementCategory
                        })
                        .ToList();

                #endregion

                #endregion
                #region Common
                //ACL (customer roles)
                await _aclSupportedModelFactory.PrepareModelCustomerRolesAsync(model, shippingRule);

                //stores
                await _storeMappingSupportedModelFactory.PrepareModelStoresAsync(model, shippingRule, excludeProperties);

                //shipping
                var shippingCarriers = new List<string>();
                // Stored carrier system names are split once, so each active plugin can be marked
                // as selected through a case-insensitive match.
                if (shippingRule != null && !string.IsNullOrWhiteSpace(shippingRule.ShippingCarriers))
                {
                    shippingCarriers = shippingRule.ShippingCarriers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                // Shipping rate plugins and pickup point providers both count as carriers, so both
                // kinds of active plugins are added to one list, keyed by their system name.
                var shippingRateComputationMethods = await _shippingPluginManager.LoadActivePluginsAsync();
                foreach (var srcm in shippingRateComputationMethods)
                {
                    var smSystemName = srcm.PluginDescriptor.SystemName;
                    model.AvailableShippingCarriers.Add(new SelectListItem
                    {
                        Value = smSystemName,
                        Text = smSystemName,
                        Selected = shippingCarriers.Any(p => p.Equals(smSystemName, StringComparison.InvariantCultureIgnoreCase))
                    });
                }
                var pickupPointProviders = await _pickupPluginManager.LoadActivePluginsAsync();
                foreach (var srcm in pickupPointProviders)
                {
                    var smSystemName = srcm.PluginDescriptor.SystemName;
                    model.AvailableShippingCarriers.Add(new SelectListItem
                    {
                        Value = smSystemName,
                        Text = smSystemName,
                        Selected = shippingCarriers.Any(p => p.Equals(smSystemName, StringComparison.InvariantCultureIgnoreCase))
                    });
                }

                // Days of week are stored as comma-separated numeric enum values; for example,
                // "1,5" marks the days whose numeric values are 1 and 5.
                var checkedDaysOfWeek = new List<string>();
                if (shippingRule != null && !string.IsNullOrWhiteSpace(shippingRule.DaysOfWeek))
                {
                    checkedDaysOfWeek = shippingRule.DaysOfWeek.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                // Each day is compared by its number rendered as a string, so the stored text must
                // use numbers and not day names.
                foreach (Domain.DayOfWeek dayOfWeek in Enum.GetValues(typeof(Domain.DayOfWeek)))
                {
                    model.AvailableDaysOfWeek.Add(new SelectListItem
                    {
                        Text = await _localizationService.GetLocalizedEnumAsync(dayOfWeek),
                        Value = ((int)dayOfWeek).ToString(),
                        Selected = checkedDaysOfWeek.Any(p => p.Equals(((int)dayOfWeek).ToString(), StringComparison.InvariantCultureIgnoreCase))
                    });
                }

                // Only visible discounts assigned to order total are offered, and the same fetched
                // list feeds both the apply and the skip selection lists.
                var discounts = await _discountService.GetAllDiscountsAsync(discountType: DiscountType.AssignedToOrderTotal,
                    showHidden: false);

                // Discount ids to apply and to skip are stored in separate comma-separated fields
                // and are matched against the string form of each discount id.
                var discountsAlreadyAssignedApply = new List<string>();
                if (shippingRule != null && !string.IsNullOrWhiteSpace(shippingRule.DiscountIdsApply))
                {
                    discountsAlreadyAssignedApply = shippingRule.DiscountIdsApply.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                foreach (var discount in discounts)
                {
                    model.AvailableDiscountsApply.Add(new SelectListItem
                    {
                        Value = discount.Id.ToString(),
                        Text = discount.Name,
                        Selected = discountsAlreadyAssignedApply.Any(p => p.Equals(discount.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    });
                }

                // The skip list is built from the same discounts but marks its selection from
                // DiscountIdsSkip, so a discount may appear selected in both lists.
                var discountsAlreadyAssignedSkip = new List<string>();
                if (shippingRule != null && !string.IsNullOrWhiteSpace(shippingRule.DiscountIdsSkip))
                {
                    discountsAlreadyAssignedSkip = shippingRule.DiscountIdsSkip.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                foreach (var discount in discounts)
                {
                    model.AvailableDiscountsSkip.Add(new SelectListItem
                    {
                        Value = discount.Id.ToString(),
                        Text = discount.Name,
                        Selected = discountsAlreadyAssignedSkip.Any(p => p.Equals(discount.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    });
                }
                #endregion
            }

            // The model is returned whichever branch ran; a null model argument has been replaced
            // by a new or mapped instance.
            return model;
        }

        /// <summary>
        /// Prepare requirement model
        /// </summary>
        /// <param name="model">Requirement model</param>
        /// <param name="shippingRuleRequirement">Shipping rule requirement</param>
        /// <returns>Task with requirement model</returns>
        public virtual async Task<RequirementModel> PrepareRequirementModelAsync(RequirementModel model, ShippingRuleRequirement? shippingRuleRequirement)
        {
            #region Fill drop-down lists and check the overall category

            // The model's RequirementCategory text must name a RequirementCategory member, because
            // it decides which properties, values and operators apply; anything else throws
            // ArgumentException.
            if (!Enum.TryParse<RequirementCategory>(model.RequirementCategory, out var pc))
                throw new ArgumentException(nameof(pc));

            // When an existing requirement is given, its stored property, operator, value and cart
            // scope override whatever the posted model carried.
            if (shippingRuleRequirement != null)
            {
                model.RequirementProperty = shippingRuleRequirement.RequirementProperty;
                model.RequirementOperator = shippingRuleRequirement.RequirementOperator;
                model.RequirementValue = shippingRuleRequirement.RequirementValue;
                model.ForAllCart = shippingRuleRequirement.ForAllCart;
            }

            // Operators are collected into a list that is filled after the category switch,
            // because the set depends on the category.
            var availableOperators = new List<string>();

            switch (pc)
            {
                #region Available ShippingAddress Properties (Country , and StateProvince filed)

                // Billing and shipping address requirements share the same property set and value
                // lookups.
                case RequirementCategory.BillingAddress:
                case RequirementCategory.ShippingAddress:
                    // A property of "None" in any casing is replaced by TwoLetterIsoCode, so the
                    // address editor always starts with a concrete property selected.
                    if (String.Equals(model.RequirementProperty, "None", StringComparison.OrdinalIgnoreCase))
                        model.RequirementProperty = ShippingAddressOperators.TwoLetterIsoCode.ToString();

                    foreach (ShippingAddressOperators shipping in Enum.GetValues(typeof(ShippingAddressOperators)))
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedEnumAsync(shipping),
                            Value = shipping.ToString(),
                            Selected = shipping.ToString() == model.RequirementProperty
                        });
                    }

                    var shippingAddressOperator = ShippingAddressOperators.TwoLetterIsoCode;

                    // The parsed property decides which value list is needed; only Country and
                    // Province supply fixed values, so other properties keep a free-text value
                    // input.
                    Enum.TryParse(model.RequirementProperty, out shippingAddressOperator);

                    switch (shippingAddressOperator)
                    {
                        //Countries
                        case ShippingAddressOperators.Country:
                            model.IsValueComboBox = true;
                            // Countries, without hidden ones, are offered as a combo box keyed by
                            // country id, with localized names for display.
                            var availableCountries = await _countryService.GetAllCountriesAsync(0, false);
                            foreach (var c in availableCountries)
                            {
                                model.AvailableValues.Add(new SelectListItem
                                {
                                    Text = await _localizationService.GetLocalizedAsync(c, x => x.Name),
                                    Value = c.Id.ToString()
                                });
                            }
                            break;
                        //States
                        case ShippingAddressOperators.Province:
                            model.IsValueComboBox = true;
                            // Provinces are listed from all countries at once, without hidden
                            // ones, keyed by province id, so the value is not filtered by a chosen
                            // country.
                            var availableProvinces = await _stateProvinceService.GetStateProvincesAsync(false);
                            foreach (var s in availableProvinces)
                            {
                                model.AvailableValues.Add(new SelectListItem
                                {
                                    Text = await _localizationService.GetLocalizedAsync(s, x => x.Name),
                                    Value = s.Id.ToString()
                                });
                            }
                            break;
                    }

                    break;
                #endregion

                #region Available OrderTotals Properties

                // Order total requirements only choose which total to compare; no value list is
                // built, so the value stays free text.
                case RequirementCategory.OrderTotals:
                    foreach (OrderTotalOperators orderTotalOperator in Enum.GetValues(typeof(OrderTotalOperators)))
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedEnumAsync(orderTotalOperator),
                            Value = orderTotalOperator.ToString(),
                            Selected = orderTotalOperator.ToString() == model.RequirementProperty
                        });
                    }
                    break;
                #endregion

                #region Available Checkout Attributes

                case RequirementCategory.CheckoutAttributes:
                    // Checkout attributes are sorted by display order, then name, then id, so the
                    // order is stable; the attribute id is the property value.
                    var availableCheckoutAttributes = (await _checkoutAttributeService.GetAllAttributesAsync()).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                    foreach (var a in availableCheckoutAttributes)
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedAsync(a, x => x.Name),
                            Value = a.Id.ToString(),
                            Selected = a.Id.ToString() == model.RequirementProperty
                        });
                    }
                    break;
                #endregion

                #region Available Specification Attributes

                case RequirementCategory.SpecificationAttributes:
                    // Specification attributes are listed the same way, and the selected one also
                    // decides which options fill the value list below.
                    var availableSpecificationAttributes = (await _specificationAttributeService.GetSpecificationAttributesAsync(0, int.MaxValue)).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                    foreach (var a in availableSpecificationAttributes)
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedAsync(a, x => x.Name),
                            Value = a.Id.ToString(),
                            Selected = a.Id.ToString() == model.RequirementProperty
                        });
                    }

                    var specificationAttributeId = 0;
                    // A property that is not a number leaves the id at 0; for example, "None"
                    // yields 0 and falls back to the first listed attribute.
                    int.TryParse(model.RequirementProperty, out specificationAttributeId);

                    // For a new requirement the value list is taken from the first attribute in
                    // the sorted list, which matches the item the form shows first.
                    if (specificationAttributeId == 0)
                    {
                        var attribute = model.AvailableProperties.FirstOrDefault();
                        if (attribute != null)
                            int.TryParse(attribute.Value, out specificationAttributeId);
                    }

                    // With no specification attributes at all, the id stays 0 and no options are
                    // loaded, so the value stays free text.
                    if (specificationAttributeId > 0)
                    {
                        model.IsValueComboBox = true;
                        // Options of the chosen attribute are sorted by display order, name and
                        // id, and their ids become the selectable values.
                        var specificationAttributeOptions = (await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(specificationAttributeId)).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                        foreach (var sao in specificationAttributeOptions)
                        {
                            model.AvailableValues.Add(new SelectListItem
                            {
                                Text = await _localizationService.GetLocalizedAsync(sao, x => x.Name),
                                Value = sao.Id.ToString()
                            });
                        }
                    }

                    break;
                #endregion

                #region Available Shipment Methods

                case RequirementCategory.ShippingMethods:
                    // Shipping method requirements list each ShipmentMethodOperators member as a
                    // property, matched by name against the stored property.
                    foreach (ShipmentMethodOperators shipmentMethodOperator in Enum.GetValues(typeof(ShipmentMethodOperators)))
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedEnumAsync(shipmentMethodOperator),
                            Value = shipmentMethodOperator.ToString(),
                            Selected = shipmentMethodOperator.ToString() == model.RequirementProperty
                        });
                    }

                    var operatorShipmentMethod = ShipmentMethodOperators.ShippingProvider;
                    // The parsed property selects the value source; only ShippingProvider builds a
                    // fixed value list.
                    Enum.TryParse(model.RequirementProperty, out operatorShipmentMethod);

                    switch (operatorShipmentMethod)
                    {
                        // Provider values are the system names of active shipping rate plugins
                        // followed by active pickup providers, matching how carriers are stored on
                        // the rule.
                        case ShipmentMethodOperators.ShippingProvider:
                            model.IsValueComboBox = true;
                            var shippingRateComputationMethods = await _shippingPluginManager.LoadActivePluginsAsync();
                            foreach (var srcm in shippingRateComputationMethods)
                            {
                                model.AvailableValues.Add(new SelectListItem
                                {
                                    Text = srcm.PluginDescriptor.SystemName,
                                    Value = srcm.PluginDescriptor.SystemName
                                });
                            }
                            var pickupPointProviders = await _pickupPluginManager.LoadActivePluginsAsync();
                            foreach (var srcm in pickupPointProviders)
                            {
                                model.AvailableValues.Add(new SelectListItem
                                {
                                    Text = srcm.PluginDescriptor.SystemName,
                                    Value = srcm.PluginDescriptor.SystemName
                                });
                            }
                            break;
                    }

                    break;
                #endregion

                #region Available Customer Attributes

                // Customer attributes use the same ordering and id-as-value convention as checkout
                // attributes; no value list is built.
                case RequirementCategory.CustomerAttributes:
                    var availableCustomerAttributes = (await _customerAttributeService.GetAllAttributesAsync()).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                    foreach (var a in availableCustomerAttributes)
                    {
                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedAsync(a, x => x.Name),
                            Value = a.Id.ToString(),
                            Selected = a.Id.ToString() == model.RequirementProperty
                        });
                    }
                    break;
                #endregion

                #region Available Products

                case RequirementCategory.Product:
                    // Vendors and warehouses are loaded first because they decide whether the
                    // Vendor and Warehouse properties are offered, and they are reused as value
                    // lists.
                    var vendors = (await _vendorService.GetAllVendorsAsync(pageSize: int.MaxValue)).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                    var warehouses = (await _shippingService.GetAllWarehousesAsync()).OrderBy(s => s.Name).ThenBy(s => s.Id);

                    foreach (ProductOperators productOperator in Enum.GetValues(typeof(ProductOperators)))
                    {
                        // A property with nothing to choose from is skipped; for example, a store
                        // without warehouses never offers the Warehouse property.
                        if ((productOperator == ProductOperators.Vendor && !vendors.Any())
                            || (productOperator == ProductOperators.Warehouse && !warehouses.Any()))
                            continue;

                        model.AvailableProperties.Add(new SelectListItem
                        {
                            Text = await _localizationService.GetLocalizedEnumAsync(productOperator),
                            Value = productOperator.ToString(),
                            Selected = productOperator.ToString() == model.RequirementProperty
                        });
                    }
                    // Product requirements always use a combo box, and the parsed property picks
                    // whether categories, manufacturers, vendors or warehouses fill it.
                    model.IsValueComboBox = true;
                    var operatorProduct = ProductOperators.Category;
                    Enum.TryParse(model.RequirementProperty, out operatorProduct);
                    switch (operatorProduct)
                    {
                        case ProductOperators.Category:
                            {
                                // Categories show their full breadcrumb path as text, so child
                                // categories that share a name can be told apart; the category id
                                // is the value.
                                var availableCategories = await _categoryService.GetAllCategoriesAsync();
                                foreach (var c in availableCategories)
                                {
                                    model.AvailableValues.Add(new SelectListItem
                                    {
                                        Text = await _categoryService.GetFormattedBreadCrumbAsync(c),
                                        Value = c.Id.ToString()
                                    });
                                }
                                break;
                            }

                        case ProductOperators.Manufacturer:
                            {
                                // Manufacturers are fetched in a single page of int.MaxValue size
                                // and sorted by display order, name and id before being listed
                                // with localized names.
                                var availableManufacturers = (await _manufacturerService.GetAllManufacturersAsync(pageSize: int.MaxValue)).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ThenBy(s => s.Id);
                                foreach (var c in availableManufacturers)
                                {
                                    model.AvailableValues.Add(new SelectListItem
                                    {
                                        Text = await _localizationService.GetLocalizedAsync(c, x => x.Name),
                                        Value = c.Id.ToString()
                                    });
                                }
                                break;
                            }

                        case ProductOperators.Vendor:
                            {
                                // The vendors loaded earlier are reused here, so no second query
                                // is made.
                                foreach (var v in vendors)
                                {
                                    model.AvailableValues.Add(new SelectListItem
                                    {
                                        Text = await _localizationService.GetLocalizedAsync(v, x => x.Name),
                                        Value = v.Id.ToString()
                                    });
                                }
                                break;
                            }

                        case ProductOperators.Warehouse:
                            {
                                // Warehouses show their raw name, as no localization is applied to
                                // them, and they are keyed by id.
                                foreach (var w in warehouses)
                                {
                                    model.AvailableValues.Add(new SelectListItem
                                    {
                                        Text = w.Name,
                                        Value = w.Id.ToString()
                                    });
                                }
                                break;
                            }
                    }
                    break;
                    #endregion
            }
            // Equal and NotEqual apply to every category; the eight comparison and text operators
            // are added only where values are not picked from ids.
            availableOperators.Add("Equal");
            availableOperators.Add("NotEqual");
            // Specification attribute and product requirements compare against selected ids, so
            // only the two equality operators are offered; for example, ShippingAddress gets ten
            // operators.
            if (pc != RequirementCategory.SpecificationAttributes && pc != RequirementCategory.Product)
            {
                availableOperators.Add("LessThanOrEqualOrUndefined");
                availableOperators.Add("LessThanOrEqual");
                availableOperators.Add("LessThan");
                availableOperators.Add("GreaterThanOrEqualOrUndefined");
                availableOperators.Add("GreaterThanOrEqual");
                availableOperators.Add("GreaterThan");
                availableOperators.Add("StartsWith");
                availableOperators.Add("Contains");
            }

            // A stored operator outside the computed set is appended, so an existing requirement
            // keeps its operator selectable; for example, a Product requirement saved with
            // Contains shows Equal, NotEqual and Contains.
            if (!string.IsNullOrEmpty(model.RequirementOperator) && !availableOperators.Contains(model.RequirementOperator))
                availableOperators.Add(model.RequirementOperator);

            // Operator names serve as both text and value, and the one equal to the model's
            // operator is marked as selected.
            foreach (var operatorValue in availableOperators)
            {
                model.AvailableOperators.Add(new SelectListItem
                {
                    Text = operatorValue,
                    Value = operatorValue,
                    Selected = operatorValue == model.RequirementOperator
                });
            }
            #endregion

            return model;
        }

        /// <summary>
        /// Prepare paged shipping rule coupon code list model
        /// </summary>
        /// <param name="searchModel">Shipping rule coupon code search model</param>
        /// <returns>Task with shipping rule coupon code list model</returns>
        public virtual async Task<ShippingRuleCouponCodeListModel> PrepareShippingRuleCouponCodeListModelAsync(ShippingRuleCouponCodeSearchModel searchModel)
        {
            // The search model supplies the rule id, the apply flag and the paging values, so it
            // is required.
            if (searchModel == null)
                throw new ArgumentNullException(nameof(searchModel));

            //get shipping rule coupon codes
            var shippingRuleCouponCodes = await _shippingRulesService.GetCouponCodesByShippingRuleIdAsync(searchModel.ShippingRuleId);
            // All of the rule's coupon codes are loaded and filtered by the apply flag in memory
            // before paging, so the apply and skip grids each page only their own codes.
            var couponCodes = shippingRuleCouponCodes.Where(c => c.Apply == searchModel.Apply).ToList().ToPagedList(searchModel);

            //prepare grid model
            var model = new ShippingRuleCouponCodeListModel().PrepareToGrid(searchModel, couponCodes, () =>
            {
                // Grid rows carry only the id, code and apply flag; no other lookup is needed per
                // row.
                return couponCodes.Select(x => new ShippingRuleCouponCodeModel
                {
                    Id = x.Id,
                    CouponCode = x.CouponCode,
                    Apply = x.Apply
                });
            });

            return model;
        }        

        /// <summary>
        /// Prepare paged shipping rule product list model
        /// </summary>
        /// <param name="searchModel">Shipping rules product search model</param>
        /// <returns>Task with shipping rule product list model</returns>
        public virtual async Task<ShippingRuleProductListModel> PrepareShippingRuleProductListModelAsync(ShippingRuleProductSearchModel searchModel)
        {
            // The service pages the rule's product links directly, again converting the 1-based
            // grid page to a 0-based index.
            var shippingRuleProducts = await _shippingRulesService.GetShippingRuleProductsByShippingRuleIdAsync(shippingRuleId: searchModel.ShippingRuleId,
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize);

            var model = await new ShippingRuleProductListModel().PrepareToGridAsync(searchModel, shippingRuleProducts, () =>
            {
                return shippingRuleProducts.SelectAwait(async shippingRuleProduct =>
                {
                    //fill in model values from the entity
                    var attributeDescription = string.Empty;

                    // Each row loads its product separately so it can show the product's name,
                    // published state and attributes.
                    var product = await _productService.GetProductByIdAsync(shippingRuleProduct.ProductId);

                    var hasAttributes = false;
                    string name;
                    bool published;
                    if (product != null)
                    {
                        name = product.Name;
                        published = product.Published;

                        // The stored attribute XML is formatted against the product into readable
                        // text, and the row reports whether the product has any attribute
                        // mappings.
                        attributeDescription = await _productAttributeFormatter.FormatAttributesAsync(product, shippingRuleProduct.AttributesXml);
                        var productAttributeMapping = await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id);
                        hasAttributes = productAttributeMapping.Any();
                    }
                    else
                    {
                        // A link whose product no longer exists still gets a row, shown as an
                        // undefined product that is unpublished and has no attributes, so it can
                        // still be seen and removed.
                        name = "Undefined Product";
                        published = false;
                    }
                    return new ShippingRuleProductModel
                    {
                        Id = shippingRuleProduct.Id,
                        ShippingRuleId = shippingRuleProduct.ShippingRuleId,
                        ProductId = shippingRuleProduct.ProductId,
                        ProductName = name,
                        Published = published,
                        HasProductAttributes = hasAttributes,
                        AttributeInfo = attributeDescription,
                    };
                });
            });

            return model;
        }

        /// <summary>
        /// Prepare shipping rule product model
        /// </summary>
        /// <param name="shippingRuleProduct">The shipping rule product</param>
        /// <returns>Task with shipping rule product model</returns>
        public virtual async Task<ShippingRuleProductModel> PrepareShippingRuleProductModelAsync(ShippingRuleProduct? shippingRuleProduct)
        {
            // A null link yields a null model rather than an exception, leaving the caller to
            // handle the missing entity.
            if (shippingRuleProduct == null)
                return null;

            var product = await _productService.GetProductByIdAsync(shippingRuleProduct.ProductId);
            // Unlike the grid, this method needs the product's details, so a link to a missing
            // product throws.
            if (product == null)
                throw new ArgumentException("No product found with the specified id");
            var model = new ShippingRuleProductModel
            {
                Id = shippingRuleProduct.Id,
                ProductId = shippingRuleProduct.ProductId,
                ShippingRuleId = shippingRuleProduct.ShippingRuleId,
                ProductName = product.Name,
                ProductSku = product.Sku,
                ProductType = product.ProductType,
                Published = product.Published
            };

            // Each attribute mapping of the product becomes an attribute model, and each
            // attribute's name is looked up by id and left null if it no longer exists.
            var attributes = await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id);
            foreach (var attribute in attributes)
            {
                var productAttribute = await _productAttributeService.GetProductAttributeByIdAsync(attribute.ProductAttributeId);
                var pvaModel = new ShippingRuleProductModel.ProductAttributeModel
                {
                    Id = attribute.Id,
                    ProductAttributeId = attribute.ProductAttributeId,
                    Name = productAttribute?.Name,
                    TextPrompt = attribute.TextPrompt,
                    IsRequired = attribute.IsRequired,
                    AttributeControlType = attribute.AttributeControlType,
                };

                // Values are loaded only for control types that carry predefined values;
                // text-style inputs get an attribute model with an empty value list.
                if (attribute.ShouldHaveValues())
                {
                    //values
                    var pavalues = await _productAttributeService.GetProductAttributeValuesAsync(attribute.Id);
                    foreach (var pvalue in pavalues)
                    {
                        var pvaValueModel = new ShippingRuleProductModel.ProductAttributeValueModel
                        {
                            Id = pvalue.Id,
                            Name = pvalue.Name,
                            ColorSquaresRgb = pvalue.ColorSquaresRgb,
                            IsPreSelected = pvalue.IsPreSelected
                        };
                        pvaModel.Values.Add(pvaValueModel);
                    }
                }

                // The attribute is added after its values are collected, so the product model
                // lists attributes in the order the mappings were returned.
                model.ProductAttributes.Add(pvaModel);
            }
            return model;
        }
        #endregion
    }
}
