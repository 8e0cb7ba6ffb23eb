/*
 * Admin back end for the shipping rules plugin on nopCommerce. It edits the plugin settings and
 * lists, creates, edits and deletes shipping rules. It also maintains each rule's coupon codes,
 * linked products with their attribute selections, and a tree of requirement groups and
 * requirements. Create and Edit share one sequence: UpdateShippingRuleFields turns model values
 * into stored fields, the rule is written, then SaveStoresAsync and SaveACLAsync sync store
 * mappings and ACL records, and a second write stores the flags those helpers set. The requirement
 * actions are called by the edit page's scripts and return JSON or partial HTML. Every action
 * requires the manage-shipping-settings permission.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Shipping.ShippingRules.Factories;
using MelveVo.Plugin.Shipping.ShippingRules.Models;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.ModelBinding;
using MelveVo.Plugin.Shipping.ShippingRules.Services;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using MelveVo.Plugin.Shipping.ShippingRules.Logger;

namespace MelveVo.Plugin.Shipping.ShippingRules.Controllers
{
    /// <summary>
    /// Represents a ShippingRules admin controller
    /// </summary>
    public class ShippingRulesAdminController : BaseAdminController
    {
        #region Fields

        /// <summary>
        /// The category model factory is used only to build the product-picker popup, the same
        /// search and list used when assigning products to a category.
        /// </summary>
        private readonly ICategoryModelFactory _categoryModelFactory;
        private readonly IShippingRulesFactory _shippingRulesFactory;
        /// <summary>
        /// Configure copies posted values onto this settings instance and saves it, so it holds the
        /// values last saved through this controller.
        /// </summary>
        private readonly ShippingRulesSettings _shippingRulesSettings;
        private readonly IAclService _aclService;
        private readonly ICustomerService _customerService;
        private readonly IStoreService _storeService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IShippingRulesService _shippingRulesService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IWorkContext _workContext;
        private readonly ICustomerActivityService _customerActivityService;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IProductService _productService;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the license status and the licence warning text; in Create, the status decides
        /// whether the rule count limit applies.
        /// </summary>
        private readonly TestDataPlugin _versionService;
        /// <summary>
        /// Receives debug messages through LogDebugInformation, which sends them only while
        /// _showDebugInfo is set.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Copied from the settings once, in the constructor. A change saved through Configure
        /// applies to controller instances created after the save, which in ASP.NET Core normally
        /// means the next request.
        /// </summary>
        private bool _showDebugInfo = false;

        #endregion

        #region Ctor

        /// <summary>
        /// Every dependency comes from dependency injection; the constructor only stores the
        /// dependencies and takes the debug flag from the settings.
        /// </summary>
        public ShippingRulesAdminController(ICategoryModelFactory categoryModelFactory,
            IShippingRulesFactory shippingRulesFactory,
            ShippingRulesSettings shippingRulesSettings,
            IShippingRulesService shippingRulesService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IWorkContext workContext,
            ICustomerService customerService,
            ICustomerActivityService customerActivityService,
            IProductService productService,
            IProductAttributeService productAttributeService,
            IAclService aclService,
            IStoreService storeService,
            IStoreMappingService storeMappingService,
            IProductAttributeParser productAttributeParser,
            IDateTimeHelper dateTimeHelper,
            ILogger logger,
            IWebHelper webHelper,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
            
        {
            _categoryModelFactory = categoryModelFactory;
            _shippingRulesFactory = shippingRulesFactory;
            _shippingRulesSettings = shippingRulesSettings;
            _shippingRulesService = shippingRulesService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _workContext = workContext;
            _customerService = customerService;
            _customerActivityService = customerActivityService;
            _productService = productService;
            _productAttributeService = productAttributeService;
            _aclService = aclService;
            _storeService = storeService;
            _storeMappingService = storeMappingService;
            _productAttributeParser = productAttributeParser;
            _dateTimeHelper = dateTimeHelper;
            _webHelper = webHelper;
            _logger = logger;
            _versionService = vsn;
            _showDebugInfo = _shippingRulesSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Log debug information
        /// </summary>
        private async Task LogDebugInformation(string message)
        {
            // Messages are dropped without any output unless debug info was on when this
            // controller instance was built.
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Display error notification with option to hide it
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            // By default the message persists to the next request, so it still shows after the
            // redirect that most actions here return.
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// Display success notification with option to hide it
        /// </summary>
        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            // Success messages also persist by default, so they appear on the page reached by
            // RedirectToAction.
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// Display license warning if no license
        /// </summary>
        private async Task DisplayLicenceWarning()
        {
            // A null or empty warning means nothing is shown; any other text becomes an error
            // notification on the page being rendered.
            var warning = await _versionService.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(warning))
                ErrorNotification(warning);
        }

        /// <summary>
        /// Gets the full path of a plugin view
        /// </summary>
        private string GetViewPath(string viewName)
        {
            // Builds the view location from the plugin folder, for example viewName "Configure"
            // gives the folder followed by "/Configure.cshtml".
            return PluginLog.Folder + "/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Generates the configuration url of a requirement
        /// </summary>
        private string GenerateUrl(string systemName, ShippingRule shippingRule, int? requirementId)
        {
            // The URL needs the rule's Id, so a null rule is rejected before any string is built.
            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            // For systemName "X", rule Id 7 and requirementId 3 the result is
            // "/Admin/ShippingRulesAdmin/ConfigureOneRequirement?systemName=X&externalId=7&requirementId=3";
            // without a requirementId the last parameter is omitted.
            var url = "/Admin/ShippingRulesAdmin/ConfigureOneRequirement?systemName=" + systemName + "&externalId=" + shippingRule.Id.ToString();
            if (requirementId.HasValue)
                url += string.Format("&requirementId={0}", requirementId.Value);

            return url;
        }

        #endregion

        #region Configuration

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            // Fills the form from the current settings; StoreUrl and LicenseStatus are display
            // values and are not written back by the POST action.
            var model = new ShippingRulesSettingsModel
            {
                Enabled = _shippingRulesSettings.Enabled,
                showDebugInfo = _shippingRulesSettings.showDebugInfo,
                SerialNumber = _shippingRulesSettings.SerialNumber,
                StoreUrl = _webHelper.GetStoreLocation(),
                LicenseStatus = await _versionService.GetLicenseStatusAsync()
            };

            // The licence warning is queued before the view renders, so it shows on this same
            // page.
            await DisplayLicenceWarning();

            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Configure(ShippingRulesSettingsModel model)
        {
            // Only Enabled, showDebugInfo and SerialNumber are taken from the posted form;
            // StoreUrl and LicenseStatus in the model are ignored.
            _shippingRulesSettings.Enabled = model.Enabled;
            _shippingRulesSettings.showDebugInfo = model.showDebugInfo;
            _shippingRulesSettings.SerialNumber = model.SerialNumber;
            // The setting service is resolved from the engine container at call time rather than
            // injected, and it saves the whole settings object.
            await EngineContext.Current.Resolve<ISettingService>().SaveSettingAsync(_shippingRulesSettings);

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.ShippingRules.ShippingRulesSettings.Saved"));

            // Redirecting to the GET action reloads the saved values and keeps a browser refresh
            // from posting the form again.
            return RedirectToAction("Configure");
        }

        #endregion

        #region Shipping rule

        /// <summary>
        /// Returns only the page and its search model; the grid fills its rows through the POST
        /// overload below.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> List()
        {
            //prepare model
            var model = await _shippingRulesFactory.PrepareShippingRuleSearchModelAsync(new ShippingRuleSearchModel());

            await DisplayLicenceWarning();

            return View(GetViewPath("ShippingRulesList"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> List(ShippingRuleSearchModel searchModel)
        {
            //prepare model
            var model = await _shippingRulesFactory.PrepareShippingRuleListModelAsync(searchModel);

            // The grid reads this JSON list model, built by the factory from the paging and filter
            // values in the search model.
            return Json(model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Create()
        {
            //prepare model
            var model = new ShippingRuleModel();
            // A new rule has no entity yet, so the factory gets null and fills only the lists and
            // defaults for an empty form.
            model = await _shippingRulesFactory.PrepareShippingRuleModelAsync(model, null, false);

            await DisplayLicenceWarning();

            return View(GetViewPath("ShippingRulesCreate"), model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Create(ShippingRuleModel model, bool continueEditing)
        {
            // An invalid model skips all saving and falls through to redisplay the form with its
            // validation errors.
            if (ModelState.IsValid)
            {
                int existingShippingRules = 0;

                // The rule count is loaded only when the plugin is not registered, because a
                // registered plugin has no limit.
                var license = await _versionService.GetLicenseStatusAsync();
                var isRegisted = license == LicenseStatus.Registered;
                if (!isRegisted)
                {
                    // Page 0 with a page size just under int.MaxValue returns every rule in one
                    // page, so Count gives the total number of existing rules.
                    var shippingRules = await _shippingRulesService.GetAllShippingRulesAsync(0, int.MaxValue - 1, true);
                    existingShippingRules = shippingRules.Count();
                }

                // An unregistered plugin with 4 rules may add one more; with 5 or more rules the
                // insert is refused and the form is shown again.
                if (isRegisted || existingShippingRules < 5)
                {
                    //fill entity from model
                    var shippingRule = model.ToEntity<ShippingRule>();
                    // Joined lists, zero bounds and UTC dates are set on the entity before the
                    // first write, so the inserted row already holds them.
                    await UpdateShippingRuleFields(shippingRule, model);

                    // The rule is inserted first because store mappings and ACL records are keyed
                    // by the rule's Id, which exists only after the insert.
                    await _shippingRulesService.InsertShippingRuleAsync(shippingRule);

                    await SaveStoresAsync(shippingRule, model);
                    await SaveACLAsync(shippingRule, model);

                    // A second write stores the LimitedToStores and SubjectToAcl flags that the
                    // two save helpers set on the entity after the insert.
                    await _shippingRulesService.UpdateShippingRuleAsync(shippingRule);

                    //activity log
                    _ = await _customerActivityService.InsertActivityAsync("AddNewShippingRule", 
                        string.Format(await _localizationService.GetResourceAsync("ActivityLog.AddNewShippingRule"), shippingRule.Id), shippingRule);

                    SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Shipping.ShippingRules.Added"));
                    // continueEditing is true when the "save-continue" button posted the form; it
                    // then opens the new rule's edit page, otherwise the list.
                    return continueEditing ? RedirectToAction("Edit", new { id = shippingRule.Id }) : RedirectToAction("List");
                }

                // The limit message goes into model state and also into an error notification,
                // then control falls through to redisplay the create form.
                ModelState.AddModelError(string.Empty, "Maximum number of shipping rules has been exceeded. You can add only 5 shipping rules. Please contact Fox NetSoft to purchase nopCommerce Advanced Shipping Rules plugin to lift this restriction.");

                var message = await _localizationService.GetResourceAsync("Admin.Configuration.Shipping.ShippingRules.LimitReached");
                ErrorNotification(message);

            }

            //prepare model
            model = await _shippingRulesFactory.PrepareShippingRuleModelAsync(model, null, false);

            //if we got this far, something failed, redisplay form
            return View(GetViewPath("ShippingRulesCreate"), model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Edit(int id)
        {
            //try to get a shipping rule with the specified id
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(id);
            // An unknown id returns to the list instead of showing an error page.
            if (shippingRule == null)
                return RedirectToAction("List");

            //prepare model
            var model = shippingRule.ToModel<ShippingRuleModel>();
            // Passing the loaded entity lets the factory fill values that come from the stored
            // rule rather than from the model mapping.
            model = await _shippingRulesFactory.PrepareShippingRuleModelAsync(model, shippingRule, false);

            await DisplayLicenceWarning();

            return View(GetViewPath("ShippingRulesEdit"), model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> Edit(ShippingRuleModel model, bool continueEditing)
        {
            //try to get a shipping rule with the specified id
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(model.Id);
            // The rule is loaded before validation, so a redisplayed form can still be prepared
            // from the stored entity.
            if (shippingRule == null)
                return RedirectToAction("List");

            if (ModelState.IsValid)
            {
                // Copies the posted values onto the loaded entity, so fields the model does not
                // carry keep their stored values.
                shippingRule = model.ToEntity(shippingRule);
                await UpdateShippingRuleFields(shippingRule, model);

                // This first write stores the edited fields; the second write after the store and
                // ACL sync stores the flags the helpers change.
                await _shippingRulesService.UpdateShippingRuleAsync(shippingRule);

                await SaveStoresAsync(shippingRule, model);
                await SaveACLAsync(shippingRule, model);

                // Stores LimitedToStores and SubjectToAcl as they were recomputed from the posted
                // selections.
                await _shippingRulesService.UpdateShippingRuleAsync(shippingRule);

                //activity log
                _ = await _customerActivityService.InsertActivityAsync("EditShippingRule", 
                    string.Format(await _localizationService.GetResourceAsync("ActivityLog.EditShippingRule"), shippingRule.Id), shippingRule);

                SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Shipping.ShippingRules.Updated"));
                return continueEditing ? RedirectToAction("Edit", new { id = shippingRule.Id }) : RedirectToAction("List");
            }

            //prepare model
            model = await _shippingRulesFactory.PrepareShippingRuleModelAsync(model, shippingRule, false);

            //if we got this far, something failed, redisplay form
            return View(GetViewPath("ShippingRulesEdit"), model);
        }

        /// <summary>
        /// ActionName makes this the POST target for "Delete"; the distinct method name keeps it
        /// apart from other Delete signatures.
        /// </summary>
        [HttpPost]
        [ActionName("Delete")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            //try to get a shipping rule with the specified id
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(id);
            if (shippingRule == null)
                return RedirectToAction("List");

            // The activity log entry below still reads shippingRule.Id from the object loaded
            // before the delete.
            await _shippingRulesService.DeleteShippingRuleAsync(shippingRule);

            //activity log
            _ = await _customerActivityService.InsertActivityAsync("DeleteShippingRule",
                string.Format(await _localizationService.GetResourceAsync("ActivityLog.DeleteShippingRule"), shippingRule.Id), shippingRule);

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Shipping.ShippingRules.Deleted"));

            return RedirectToAction("List");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> CouponCodeList(ShippingRuleCouponCodeSearchModel searchModel)
        {
            //prepare model
            var model = await _shippingRulesFactory.PrepareShippingRuleCouponCodeListModelAsync(searchModel);

            // The coupon code grid reads this JSON, built by the factory from the search model.
            return Json(model);
        }


        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> CouponCodeDelete(int id)
        {
            // An unknown id throws instead of returning a JSON error, so the grid's request fails.
            var shippingRuleCouponCode = await _shippingRulesService.GetShippingRuleCouponCodeByIdAsync(id);
            if (shippingRuleCouponCode == null)
                throw new ArgumentException("No rule coupon code found with the specified id");

            await _shippingRulesService.DeleteShippingRuleCouponCodeAsync(shippingRuleCouponCode);

            // NullJsonResult returns an empty JSON response, which the grid takes as success.
            return new NullJsonResult();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> CouponCodeUpdate(ShippingRuleCouponCodeModel model)
        {
            // A blank or whitespace-only code is rejected before any lookup, with the error
            // returned as JSON for the grid.
            if (string.IsNullOrWhiteSpace(model.CouponCode))
            {
                ModelState.AddModelError("CouponCodeUpdate", "You need to enter a coupon code");
                return ErrorJson(ModelState.SerializeErrors());
            }

            // The code being edited must exist; otherwise the error goes back as JSON as well.
            var shippingCouponCode = await _shippingRulesService.GetShippingRuleCouponCodeByIdAsync(model.Id);
            if (shippingCouponCode == null)
            {
                ModelState.AddModelError("CouponCodeUpdate", "No rule coupon code found with the specified id");
                return ErrorJson(ModelState.SerializeErrors());
            }

            var shippingRuleId = model.ShippingRuleId;
            var couponCode = model.CouponCode;

            var allCodes = await _shippingRulesService.GetCouponCodesByShippingRuleIdAsync(shippingRuleId);
            // Searches this rule's codes for one whose text matches the new text.
            var existingCoupons = allCodes.FindShippingRuleCouponCode(couponCode, model.ShippingRuleId);

            // When no code of the rule has the new text, the edited record simply takes the new
            // text.
            if (existingCoupons == null)
            {
                shippingCouponCode.CouponCode = model.CouponCode;
                await _shippingRulesService.UpdateShippingRuleCouponCodeAsync(shippingCouponCode);
            }
            else if (model.Id != existingCoupons.Id)
            {
                await _shippingRulesService.DeleteShippingRuleCouponCodeAsync(shippingCouponCode);
            }

            return new NullJsonResult();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> CouponCodeInsert(ShippingRuleCouponCodeModel model)
        {
            if (string.IsNullOrWhiteSpace(model.CouponCode))
            {
                // Empty or whitespace-only codes are refused with a JSON error before the rule's
                // codes are read.
                ModelState.AddModelError("CouponCodeDelete", "You  need to enter a coupon code");
                return ErrorJson(ModelState.SerializeErrors());
            }

            var shippingRuleId = model.ShippingRuleId;
            var couponCode = model.CouponCode;

            // A new code is inserted only when the rule has no code with the same text; a
            // duplicate is skipped, and success is still returned.
            if ((await _shippingRulesService.GetCouponCodesByShippingRuleIdAsync(shippingRuleId)).FindShippingRuleCouponCode(couponCode, model.ShippingRuleId) == null)
            {
                var toAdd = new ShippingRuleCouponCode
                {
                    ShippingRuleId = shippingRuleId,
                    CouponCode = couponCode,
                    Apply = model.Apply
                };

                await _shippingRulesService.InsertShippingRuleCouponCodeAsync(toAdd);
            }

            // The response reports success whether or not a row was inserted.
            return Json(new { success = true });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductList(ShippingRuleProductSearchModel searchModel)
        {
            //prepare model
            var model = await _shippingRulesFactory.PrepareShippingRuleProductListModelAsync(searchModel);

            // The grid of linked products reads this JSON, built by the factory from the search
            // model.
            return Json(model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductDelete(int id)
        {
            // An unknown link id throws rather than returning a JSON error.
            var shippingRuleProduct = await _shippingRulesService.GetShippingRuleProductByIdAsync(id);
            if (shippingRuleProduct == null)
                throw new ArgumentException("No rule product found with the specified id");

            await _shippingRulesService.DeleteShippingRuleProductAsync(shippingRuleProduct);

            return new NullJsonResult();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductAddPopup(int shippingRuleId)
        {
            // Reuses the category module's product picker, so the popup offers the same search
            // filters as adding products to a category.
            var model = await _categoryModelFactory.PrepareAddProductToCategorySearchModelAsync(new AddProductToCategorySearchModel());

            return View(GetViewPath("ShippingRulesCatalogAddProductToCategory"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductAddPopupList(AddProductToCategorySearchModel searchModel)
        {
            //prepare model
            var model = await _categoryModelFactory.PrepareAddProductToCategoryListModelAsync(searchModel);

            // The picker's search grid uses the category factory's list model unchanged.
            return Json(model);
        }

        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductAddPopup(AddProductToCategoryModel model, int shippingRuleId)
        {
            // With no products selected nothing is inserted, but the popup still returns with
            // RefreshPage set.
            if (model.SelectedProductIds != null)
            {
                foreach (var id in model.SelectedProductIds)
                {
                    // Ids that match no product are skipped.
                    var product = await _productService.GetProductByIdAsync(id);
                    if (product != null)
                    {
                        // The rule's product links are loaded again for each selected id, with a
                        // page size of int.MaxValue so all links are checked.
                        var allProducts = await _shippingRulesService.GetShippingRuleProductsByShippingRuleIdAsync(shippingRuleId, 0, int.MaxValue);
                        var existingProducts = allProducts.FindShippingRuleProduct(id, shippingRuleId);

                        // A product already linked to this rule is not linked a second time.
                        if (existingProducts == null)
                        {
                            var toAdd = new ShippingRuleProduct
                            {
                                ShippingRuleId = shippingRuleId,
                                ProductId = id
                            };

                            await _shippingRulesService.InsertShippingRuleProductAsync(toAdd);
                        }
                    }
                }
            }

            // The view reads RefreshPage to refresh the edit page; the fresh empty search model
            // clears the picker.
            ViewBag.RefreshPage = true;

            return View(GetViewPath("ShippingRulesCatalogAddProductToCategory"), new AddProductToCategorySearchModel());
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductAttributePopup(int id)
        {
            // An unknown link id returns to the rule list.
            var shippingRuleProduct = await _shippingRulesService.GetShippingRuleProductByIdAsync(id);
            if (shippingRuleProduct == null)
                return RedirectToAction("List");

            var model = await _shippingRulesFactory.PrepareShippingRuleProductModelAsync(shippingRuleProduct);
            // When the factory gives no model, the popup falls back to the edit page of the link's
            // rule.
            if (model == null)
                return RedirectToAction("Edit",
                    new
                    {
                        id = shippingRuleProduct.ShippingRuleId
                    });

            return View(GetViewPath("ShippingRulesProductAttribute"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ProductAttributePopup(int id, IFormCollection form)
        {
            var shippingRuleProduct = await _shippingRulesService.GetShippingRuleProductByIdAsync(id);
            if (shippingRuleProduct == null)
                return RedirectToAction("List");

            // The linked product must still exist, because its attribute mappings drive the form
            // parsing below.
            var product = await _productService.GetProductByIdAsync(shippingRuleProduct.ProductId);
            if (product == null)
                return RedirectToAction("Edit",
                    new
                    {
                        id = shippingRuleProduct.ShippingRuleId
                    });

            //attributes
            var attributesXml = "";
            var warnings = new List<string>();
            var productAttributeMappings = await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id);
            // Non-combinable attributes are left out, so only attributes that can form
            // combinations are read from the form and stored.
            var attributes = productAttributeMappings
                .Where(x => !x.IsNonCombinable())
                .ToList();

            foreach (var attribute in attributes)
            {
                // Form inputs are named from the mapping id; mapping 5 reads the form key
                // "product_attribute_5".
                var controlId = string.Format("product_attribute_{0}", attribute.Id);
                switch (attribute.AttributeControlType)
                {
                    case AttributeControlType.DropdownList:
                    case AttributeControlType.RadioList:
                    case AttributeControlType.ColorSquares:
                    case AttributeControlType.ImageSquares:
                        {
                            var ctrlAttributes = form[controlId];
                            if (!string.IsNullOrEmpty(ctrlAttributes))
                            {
                                // The posted value is the id of the chosen attribute value; 0 or
                                // less means nothing was chosen and adds nothing.
                                var selectedAttributeId = int.Parse(ctrlAttributes);
                                if (selectedAttributeId > 0)
                                    attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                        attribute, selectedAttributeId.ToString());
                            }
                        }
                        break;
                    case AttributeControlType.Checkboxes:
                        {
                            var ctrlAttributes = form[controlId];
                            if (!string.IsNullOrEmpty(ctrlAttributes))
                            {
                                // Checkbox values arrive comma-separated; "3,7" adds values 3 and
                                // 7 to the XML, and empty entries are dropped.
                                foreach (var item in ctrlAttributes.ToString().Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var selectedAttributeId = int.Parse(item);
                                    if (selectedAttributeId > 0)
                                        attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                            attribute, selectedAttributeId.ToString());
                                }
                            }
                        }
                        break;
                    case AttributeControlType.ReadonlyCheckboxes:
                        {
                            //load read-only (already server-side selected) values
                            var attributeValues = await _productAttributeService.GetProductAttributeValuesAsync(attribute.Id);
                            // Read-only checkboxes ignore the form and take every value marked as
                            // pre-selected on the attribute.
                            foreach (var selectedAttributeId in attributeValues.Where(v => v.IsPreSelected).Select(v => v.Id).ToList())
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, selectedAttributeId.ToString());
                        }
                        break;
                    case AttributeControlType.TextBox:
                    case AttributeControlType.MultilineTextbox:
                        {
                            var ctrlAttributes = form[controlId];
                            if (!string.IsNullOrEmpty(ctrlAttributes))
                            {
                                // Text input is trimmed before it is stored; an empty field adds
                                // nothing.
                                var enteredText = ctrlAttributes.ToString().Trim();
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, enteredText);
                            }
                        }
                        break;
                    case AttributeControlType.Datepicker:
                        {
                            // The date comes from three separate form fields with the suffixes
                            // _day, _month and _year.
                            var day = form[controlId + "_day"];
                            var month = form[controlId + "_month"];
                            var year = form[controlId + "_year"];
                            DateTime? selectedDate = null;
                            try
                            {
                                // Missing, non-numeric or impossible parts, such as day 31 of
                                // month 2, make parsing or the DateTime constructor throw. The
                                // empty catch then leaves selectedDate null, and the attribute is
                                // skipped.
                                selectedDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                            }
                            catch
                            {
                            }

                            if (selectedDate.HasValue)
                            {
                                // The date is stored as text in the long date pattern "D" of the
                                // current culture.
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, selectedDate.Value.ToString("D"));
                            }
                        }
                        break;
                }
            }

            //validate conditional attributes (if specified)
            foreach (var attribute in attributes)
            {
                // An attribute whose condition is not met, with false returned, is removed from
                // the XML; a null result means there is no condition, and the attribute stays.
                var conditionMet = await _productAttributeParser.IsConditionMetAsync(attribute, attributesXml);
                if (conditionMet.HasValue && !conditionMet.Value)
                    attributesXml = _productAttributeParser.RemoveProductAttribute(attributesXml, attribute);
            }

            if (warnings.Count == 0)
            {
                // The new XML replaces the link's previous selection entirely rather than merging
                // with it.
                shippingRuleProduct.AttributesXml = attributesXml;
                await _shippingRulesService.UpdateShippingRuleProductAsync(shippingRuleProduct);

                // The model is rebuilt from the saved link, so the popup shows the stored
                // selection while RefreshPage updates the parent page.
                var closeModel = await _shippingRulesFactory.PrepareShippingRuleProductModelAsync(shippingRuleProduct);

                ViewBag.RefreshPage = true;

                return View(GetViewPath("ShippingRulesProductAttribute"), closeModel);
            }

            var model = await _shippingRulesFactory.PrepareShippingRuleProductModelAsync(shippingRuleProduct);
            if (model == null)
                return RedirectToAction("Edit",
                    new
                    {
                        id = shippingRuleProduct.ShippingRuleId
                    });

            // Any warnings are added to a freshly prepared model and the popup is shown again
            // without saving.
            model.Warnings.AddRange(warnings);

            return View(GetViewPath("ShippingRulesProductAttribute"), model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public virtual async Task<IActionResult> GetRequirementConfigurationUrl(string systemName, int externalId,
            int? requirementId)
        {
            // An empty system name is rejected before the enum parse below.
            if (string.IsNullOrEmpty(systemName))
                throw new ArgumentNullException(nameof(systemName));

            // The parse only checks that systemName names a RequirementCategory member; the parsed
            // value is not used afterwards.
            if (!Enum.TryParse(systemName, out RequirementCategory requirementCategory))
                throw new ArgumentException($"{nameof(systemName)} RequirementCategory does not exist");

            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(externalId);
            if (shippingRule == null)
                throw new ArgumentException("No shipping rule found with the specified id");

            // The URL points at ConfigureOneRequirement, with requirementId included only when a
            // value was passed.
            var url = GenerateUrl(systemName, shippingRule, requirementId);

            return Json(new { url });
        }


        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public virtual async Task<IActionResult> GetRequirements(int externalId, int requirementId, int? parentId,
            int? interactionTypeId, bool deleteRequirement)
        {
            // When the rule is missing, the response is this bare empty array rather than the
            // object with requirements and availableGroups.
            var requirements = new List<ShippingRuleModel.RequirementMetaInfo>();

            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(externalId);
            if (shippingRule == null)
                return Json(requirements);

            // The rule's requirements are read twice; the first list is used for the default group
            // lookup and the post-delete check, the second to find the target requirement.
            var shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
            var currentRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
            var shippingRuleRequirement = currentRequirements.FirstOrDefault(
                requirement => requirement.Id == requirementId);

            // A requirementId that matches none of the rule's requirements, such as 0, changes
            // nothing and only returns the current tree.
            if (shippingRuleRequirement != null)
            {
                if (deleteRequirement)
                {
                    // Deletes the chosen requirement together with all of its descendants.
                    await DeleteRequirements(new List<ShippingRuleRequirement> {shippingRuleRequirement});

                    // This check runs on the list read before the delete. When no requirement in
                    // that list had a parent, every requirement in the list is deleted as well.
                    if (!shippingRuleRequirements.Any(requirement => requirement.ParentId.HasValue))
                        await DeleteRequirements(shippingRuleRequirements);
                }
                else
                {
                    // The default group is the first requirement that is a group and has no
                    // parent; 0 means the rule has none yet.
                    var defaultGroupId = shippingRuleRequirements.Where(requirement => !requirement.ParentId.HasValue)
                        .FirstOrDefault(requirement => requirement.IsGroup)?.Id ?? 0;
                    if (defaultGroupId == 0)
                    {
                        // A missing default group is created with the And interaction type, so
                        // every moved requirement has a root to attach to.
                        var defaultGroup = new ShippingRuleRequirement
                        {
                            ShippingRuleId = shippingRule.Id,
                            IsGroup = true,
                            InteractionType = GroupInteractionType.And,
                            RequirementCategory = RequirementCategory
                                .DefaultRequirementGroup.ToString()
                        };

                        await _shippingRulesService.InsertShippingRuleRequirementAsync(defaultGroup);

                        // The insert gives the new group its Id, which is then used as the parent
                        // below.
                        defaultGroupId = defaultGroup.Id;
                    }

                    // An explicit parentId wins. Otherwise the requirement is attached to the
                    // default group, unless it is that group itself, which would make it its own
                    // parent.
                    if (parentId.HasValue)
                        shippingRuleRequirement.ParentId = parentId.Value;
                    else if (defaultGroupId != shippingRuleRequirement.Id)
                        shippingRuleRequirement.ParentId = defaultGroupId;

                    // The interaction type changes only when a value is sent, so a move alone
                    // leaves it unchanged.
                    if (interactionTypeId.HasValue)
                        shippingRuleRequirement.InteractionTypeId = interactionTypeId;

                    // Writes the new parent and interaction type.
                    await _shippingRulesService.UpdateShippingRuleRequirementAsync(shippingRuleRequirement);
                }
            }

            // The requirements are read again so the response reflects any delete, move or new
            // default group.
            shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);

            // Root groups are groups with no parent; the tree is built from these.
            var groupRequirements = shippingRuleRequirements.Where(requirement => !requirement.ParentId.HasValue && requirement.IsGroup).ToList();
            // The first root group's interaction type is used for the top level; with no root
            // group the requirements list stays empty.
            var interactionType = groupRequirements.FirstOrDefault()?.InteractionType;
            if (interactionType != null)
            {
                var requirementMetaInfoList = await GetRequirementMetaInfos(groupRequirements,
                    interactionType.Value, shippingRule);

                requirements = requirementMetaInfoList.ToList();
            }

            // Every group, nested ones included, is offered as a target in a dropdown, with its Id
            // as value and its RequirementCategory text as label.
            var availableGroups = shippingRuleRequirements.Where(requirement => requirement.IsGroup)
                .Select(requirement => new SelectListItem
                {
                    Value = requirement.Id.ToString(),
                    Text = requirement.RequirementCategory
                }).ToList();

            // The response pairs the requirement tree with the group choices.
            return Json(new {requirements, availableGroups});
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public virtual async Task<IActionResult> AddNewGroup(int externalId, string name)
        {
            // Adding a group to an unknown rule throws instead of returning JSON.
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(externalId);
            if (shippingRule == null)
                throw new ArgumentException("No shipping rule found with the specified id");

            var shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
            // Makes sure a default root group with And exists before the new group is added.
            var defaultGroup = shippingRuleRequirements.FirstOrDefault(requirement => !requirement.ParentId.HasValue && requirement.IsGroup);
            if (defaultGroup == null)
            {
                //add default requirement group
                await _shippingRulesService.InsertShippingRuleRequirementAsync(new ShippingRuleRequirement
                {
                    ShippingRuleId = shippingRule.Id,
                    IsGroup = true,
                    InteractionType = GroupInteractionType.And,
                    RequirementCategory = RequirementCategory.DefaultRequirementGroup.ToString()
                });
            }

            //save new requirement group
            var shippingRuleRequirementGroup = new ShippingRuleRequirement
            {
                ShippingRuleId = shippingRule.Id,
                IsGroup = true,
                RequirementCategory = name,
                InteractionType = GroupInteractionType.And
            };

            // The new group has no parent, so it is stored at root level next to the default group
            // until it is moved.
            await _shippingRulesService.InsertShippingRuleRequirementAsync(shippingRuleRequirementGroup);

            // A named group is complete after the insert; only an unnamed one needs the second
            // write.
            if (!string.IsNullOrEmpty(name))
                return Json(new { Result = true, NewRequirementId = shippingRuleRequirementGroup.Id });

            //set identifier as group name (if not specified)
            shippingRuleRequirementGroup.RequirementCategory = string.Format("Group #{0}", shippingRuleRequirementGroup.Id);
            // The generated name uses the Id assigned by the insert, for example Id 42 gives
            // "Group #42", so it can only be saved by a second write.
            await _shippingRulesService.UpdateShippingRuleRequirementAsync(shippingRuleRequirementGroup);

            return Json(new { Result = true, NewRequirementId = shippingRuleRequirementGroup.Id });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ConfigureOneRequirement(string systemName, int externalId, int? requirementId)
        {
            // Unlike GetRequirements, a missing rule throws here.
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(externalId);
            if (shippingRule == null)
                throw new ArgumentException("No shipping rule found with the specified id");

            // Parsing validates systemName only; the string itself is what the model carries.
            if (!Enum.TryParse(systemName, out RequirementCategory requirementCategory))
                throw new ArgumentException($"{nameof(systemName)} RequirementCategory does not exist");

            ShippingRuleRequirement shippingRuleRequirement = null;
            if (requirementId.HasValue)
            {
                var shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
                shippingRuleRequirement = shippingRuleRequirements.FirstOrDefault(requirement => requirement.Id == requirementId.Value);
                // A requirementId not found among this rule's requirements returns a plain text
                // message instead of the view.
                if (shippingRuleRequirement == null)
                    return Content("Failed to load requirement.");
            }

            var model = new RequirementModel();
            // A missing requirementId becomes 0, which the POST action treats as a new
            // requirement.
            model.RequirementId = requirementId.HasValue ? requirementId.Value : 0;
            model.ExternalId = externalId;
            model.RequirementCategory = systemName;
            // After the factory fills the model, the HTML field prefix is set to
            // "ShippingRuleRequirement" plus the id. ShippingRuleRequirement12, or
            // ShippingRuleRequirement0 for a new requirement, keeps the inputs of several
            // requirement forms on one page from sharing names.
            model = await _shippingRulesFactory.PrepareRequirementModelAsync(model, shippingRuleRequirement);

            //add a prefix
            ViewData.TemplateInfo.HtmlFieldPrefix = string.Format("ShippingRuleRequirement{0}",
                requirementId.HasValue ? requirementId.Value.ToString() : "0");

            return View(GetViewPath("ShippingRulesConfigureRequirement"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> ConfigureOneRequirement(RequirementModel model)
        {
            // The owning rule must exist before any requirement is written.
            var shippingRule = await _shippingRulesService.GetShippingRuleByIdAsync(model.ExternalId);
            if (shippingRule == null)
                throw new ArgumentException("No shipping rule found with the specified id");

            ShippingRuleRequirement shippingRuleRequirement = null;
            // RequirementId 0 skips the lookup, so a new requirement is created.
            if (model.RequirementId > 0)
            {
                var shippingRuleRequirements = await _shippingRulesService.GetRequirementsByShippingRuleIdAsync(shippingRule.Id, false);
                shippingRuleRequirement = shippingRuleRequirements.FirstOrDefault(requirement => requirement.Id == model.RequirementId);
            }

            // A positive id that matches none of the rule's requirements also falls to the insert
            // branch rather than failing.
            if (shippingRuleRequirement != null)
            {
                //update existing rule
                shippingRuleRequirement.RequirementProperty = model.RequirementProperty;
                // Only the property, operator, value and ForAllCart change; category and parent of
                // an existing requirement stay as stored.
                shippingRuleRequirement.RequirementOperator = model.RequirementOperator;
                shippingRuleRequirement.RequirementValue = model.RequirementValue;
                shippingRuleRequirement.ForAllCart = model.ForAllCart;
                await _shippingRulesService.UpdateShippingRuleRequirementAsync(shippingRuleRequirement);
            }
            else
            {
                //save new rule
                shippingRuleRequirement = new ShippingRuleRequirement
                {
                    ShippingRuleId = shippingRule.Id,
                    RequirementCategory = model.RequirementCategory,
                    RequirementProperty = model.RequirementProperty,
                    RequirementOperator = model.RequirementOperator,
                    RequirementValue = model.RequirementValue,
                    ForAllCart = model.ForAllCart
                };
                // A new requirement gets no ParentId here; GetRequirements attaches it to a group
                // later.
                await _shippingRulesService.InsertShippingRuleRequirementAsync(shippingRuleRequirement);
            }

            // The Id returned is the updated requirement's, or the one assigned by the insert.
            return Json(new { Result = true, NewRequirementId = shippingRuleRequirement.Id });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
        public async Task<IActionResult> GetRequirementValues(int requirementId = 0, string requirementProperty = "", string requirementCategory = "")
        {
            var model = new RequirementModel();
            model.RequirementId = requirementId;
            model.RequirementCategory = requirementCategory;
            model.RequirementProperty = requirementProperty;
            // No entity is passed, so the factory builds the value editor and operator list from
            // the category and property alone.
            model = await _shippingRulesFactory.PrepareRequirementModelAsync(model, null);

            //add a prefix
            ViewData.TemplateInfo.HtmlFieldPrefix = string.Format("ShippingRuleRequirement{0}", requirementId);

            // The value editor is rendered to an HTML string so the script can place it into the
            // requirement form.
            var html = await RenderPartialViewToStringAsync(GetViewPath("ShippingRulesRequirementValues"), model);

            // The operators are converted to id and name pairs, the shape the page's script
            // expects.
            IList<JQueryAnswer> operators = new List<JQueryAnswer>();
            foreach (var item in model.AvailableOperators)
            {
                operators.Add(new JQueryAnswer
                {
                    id = item.Value,
                    name = item.Text
                });
            }

            return Json(new { operators, html });
        }

        /// <summary>
        /// Gets requirement meta information presentations.
        /// </summary>
        /// <param name="requirements">The requirement on work.</param>
        /// <param name="groupInteractionType">the interaction type on the requirement.</param>
        /// <param name="shippingRule">The shipping rule.</param>
        /// <returns>The list of requirements represented by a ClassRequirementMetaInfo</returns>
        private async Task<IList<ShippingRuleModel.RequirementMetaInfo>> GetRequirementMetaInfos(IEnumerable<ShippingRuleRequirement> requirements,
            GroupInteractionType groupInteractionType, ShippingRule shippingRule)
        {
            // The last requirement of this level is noted once, so each item can report whether it
            // closes its group.
            var lastRequirement = requirements.LastOrDefault();

            //convert to a meta info list.
            async ValueTask<ShippingRuleModel.RequirementMetaInfo> CreateMetaInfo(ShippingRuleRequirement requirement)
            {
                // InteractionTypeId is the interaction type of the enclosing group passed in by
                // the caller, not the requirement's own type.
                var metaInfo = new ShippingRuleModel.RequirementMetaInfo
                {
                    RequirementId = requirement.Id,
                    ParentId = requirement.ParentId,
                    IsGroup = requirement.IsGroup,
                    RequirementName = requirement.RequirementCategory,
                    IsLastInGroup = (lastRequirement == null) || (lastRequirement.Id == requirement.Id),
                    InteractionTypeId = (int) groupInteractionType
                };

                // A requirement without its own interaction type is treated as And.
                var requirementInteractionType = requirement.InteractionType ?? GroupInteractionType.And;

                // The selectable interaction types are built from the requirement's own type.
                metaInfo.AvailableInteractionTypes = await requirementInteractionType.ToSelectListAsync(true, null, true);

                // Groups recurse into their children, and the children are rendered with this
                // group's own interaction type.
                if (requirement.IsGroup)
                {
                    //it's a group
                    var childRequirements = await _shippingRulesService.GetRequirementsByParentAsync(requirement);

                    //recursive...
                    var requirementMetaInfoList =
                        await GetRequirementMetaInfos(childRequirements, requirementInteractionType,
                            shippingRule);
                    metaInfo.ChildRequirements = requirementMetaInfoList;
                }
                else
                {
                    // Only leaf requirements get a configuration URL, built from their category
                    // name and Id.
                    metaInfo.RequirementName = requirement.RequirementCategory;
                    metaInfo.ConfigurationUrl = GenerateUrl(requirement.RequirementCategory, shippingRule, requirement.Id);
                }

                return metaInfo;
            }

            // SelectAwait awaits each requirement in order, so the output keeps the input order.
            return await requirements.SelectAwait(CreateMetaInfo).ToListAsync();
        }

        /// <summary>
        /// Deletes requirements together with their child requirements
        /// </summary>
        private async Task DeleteRequirements(ICollection<ShippingRuleRequirement> requirements)
        {
            // The input is copied to a list so it can be indexed while the recursive deletes run.
            var requirementsToDelete = requirements.ToList();
            for (var i = 0; i < requirementsToDelete.Count; i++)
            {
                // Depth first: children, and their children, are deleted before their parent.
                var childRequirements = await _shippingRulesService.GetRequirementsByParentAsync(requirementsToDelete[i]);
                if (childRequirements.Any())
                    await DeleteRequirements(childRequirements);

                await _shippingRulesService.DeleteShippingRuleRequirementAsync(requirementsToDelete[i]);
            }
        }

        private async Task UpdateShippingRuleFields(ShippingRule shippingRule, ShippingRuleModel model)
        {
            if (model.CheckedShippingCarriers != null)
            {
                // Selected ids are stored comma-separated, for example selections 2 and 5 give
                // "2,5"; no selection gives an empty string.
                shippingRule.ShippingCarriers = string.Join(",", model.CheckedShippingCarriers);
            }
            else
            {
                shippingRule.ShippingCarriers = "";
            }

            if (model.CheckedDaysOfWeek != null)
            {
                // Days of the week use the same comma-joined form.
                shippingRule.DaysOfWeek = string.Join(",", model.CheckedDaysOfWeek);
            }
            else
            {
                shippingRule.DaysOfWeek = "";
            }

            if (model.CheckedDiscountsApply != null)
            {
                // Discounts to apply are stored as a comma-joined id list.
                shippingRule.DiscountIdsApply = string.Join(",", model.CheckedDiscountsApply);
            }
            else
            {
                shippingRule.DiscountIdsApply = "";
            }

            if (model.CheckedDiscountsSkip != null)
            {
                // Discounts to skip are stored as a comma-joined id list as well.
                shippingRule.DiscountIdsSkip = string.Join(",", model.CheckedDiscountsSkip);
            }
            else
            {
                shippingRule.DiscountIdsSkip = "";
            }

            // A bound of zero is stored as null, meaning no bound. A subtotal-from of 0 becomes
            // null, while 10 stays 10; the same rule applies to every range below.
            if (shippingRule.OrderSubTotalFrom != null)
            {
                if (shippingRule.OrderSubTotalFrom == decimal.Zero)
                    shippingRule.OrderSubTotalFrom = null;
            }

            if (shippingRule.OrderSubTotalTo != null)
            {
                if (shippingRule.OrderSubTotalTo == decimal.Zero)
                    shippingRule.OrderSubTotalTo = null;
            }

            // Height limits follow the same zero-to-null rule.
            if (shippingRule.HeightFrom != null)
            {
                if (shippingRule.HeightFrom == decimal.Zero)
                    shippingRule.HeightFrom = null;
            }

            if (shippingRule.HeightTo != null)
            {
                if (shippingRule.HeightTo == decimal.Zero)
                    shippingRule.HeightTo = null;
            }

            // Length limits follow the same zero-to-null rule.
            if (shippingRule.LengthFrom != null)
            {
                if (shippingRule.LengthFrom == decimal.Zero)
                    shippingRule.LengthFrom = null;
            }

            if (shippingRule.LengthTo != null)
            {
                if (shippingRule.LengthTo == decimal.Zero)
                    shippingRule.LengthTo = null;
            }

            // Width limits follow the same zero-to-null rule.
            if (shippingRule.WidthFrom != null)
            {
                if (shippingRule.WidthFrom == decimal.Zero)
                    shippingRule.WidthFrom = null;
            }

            if (shippingRule.WidthTo != null)
            {
                if (shippingRule.WidthTo == decimal.Zero)
                    shippingRule.WidthTo = null;
            }

            // Girth limits follow the same zero-to-null rule.
            if (shippingRule.GirthFrom != null)
            {
                if (shippingRule.GirthFrom == decimal.Zero)
                    shippingRule.GirthFrom = null;
            }

            if (shippingRule.GirthTo != null)
            {
                if (shippingRule.GirthTo == decimal.Zero)
                    shippingRule.GirthTo = null;
            }

            // Entered dates and times are taken as being in the current time zone from the
            // date-time helper and converted to UTC before storage; an empty field stays null.
            shippingRule.StartDateTimeUtc = model.StartDateTime == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(model.StartDateTime.Value,
                    await _dateTimeHelper.GetCurrentTimeZoneAsync());

            shippingRule.EndDateTimeUtc = model.EndDateTime == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(model.EndDateTime.Value,
                    await _dateTimeHelper.GetCurrentTimeZoneAsync());

            // Start and end times of day are converted the same way as the full date-times.
            shippingRule.StartTimeUtc = model.StartTime == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(model.StartTime.Value,
                    await _dateTimeHelper.GetCurrentTimeZoneAsync());

            shippingRule.EndTimeUtc = model.EndTime == null
                ? null
                : _dateTimeHelper.ConvertToUtcTime(model.EndTime.Value,
                    await _dateTimeHelper.GetCurrentTimeZoneAsync());
        }

        private async Task SaveStoresAsync(ShippingRule shippingRule, ShippingRuleModel model)
        {
            // The rule is limited to stores exactly when at least one store is selected.
            shippingRule.LimitedToStores = model.SelectedStoreIds.Any();

            var existingStoreMappings = await _storeMappingService.GetStoreMappingsAsync(shippingRule);
            var allStores = await _storeService.GetAllStoresAsync();
            // Syncs mappings against every store. A selected store without a mapping gets one, and
            // an unselected store loses its mapping. With stores 1, 2 and 3, selection {1, 3} and
            // existing mappings for 2 and 3, the mapping for 1 is added, the mapping for 2 is
            // removed and the mapping for 3 is kept.
            foreach (var store in allStores)
            {
                if (model.SelectedStoreIds.Contains(store.Id))
                {
                    //new store
                    if (existingStoreMappings.Count(sm => sm.StoreId == store.Id) == 0)
                        await _storeMappingService.InsertStoreMappingAsync(shippingRule, store.Id);
                }
                else
                {
                    //remove store
                    var storeMappingToDelete =
                        existingStoreMappings.FirstOrDefault(sm => sm.StoreId == store.Id);
                    if (storeMappingToDelete != null)
                        await _storeMappingService.DeleteStoreMappingAsync(storeMappingToDelete);
                }
            }
        }

        private async Task SaveACLAsync(ShippingRule shippingRule, ShippingRuleModel model)
        {
            // The rule is subject to ACL exactly when at least one customer role is selected.
            shippingRule.SubjectToAcl = model.SelectedCustomerRoleIds.Any();

            var existingAclRecords = await _aclService.GetAclRecordsAsync(shippingRule);
            var allCustomerRoles = await _customerService.GetAllCustomerRolesAsync(true);
            // Syncs ACL records against every role returned, the same way as stores: selected
            // roles without a record gain one, and unselected roles lose theirs.
            foreach (var customerRole in allCustomerRoles)
                if (model.SelectedCustomerRoleIds.Contains(customerRole.Id))
                {
                    //new role
                    if (existingAclRecords.Count(acl => acl.CustomerRoleId == customerRole.Id) == 0)
                        await _aclService.InsertAclRecordAsync(shippingRule, customerRole.Id);
                }
                else
                {
                    //remove role
                    var aclRecordToDelete =
                        existingAclRecords.FirstOrDefault(acl => acl.CustomerRoleId == customerRole.Id);
                    if (aclRecordToDelete != null)
                        await _aclService.DeleteAclRecordAsync(aclRecordToDelete);
                }
        }
        #endregion
    }
}
