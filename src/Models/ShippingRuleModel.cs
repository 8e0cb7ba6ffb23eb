using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models
{
    /// <summary>
    /// Represents a shipping rule model
    /// </summary>
    public record ShippingRuleModel : BaseNopEntityModel, IAclSupportedModel, IStoreMappingSupportedModel
    {
        #region Ctor

        public ShippingRuleModel()
        {
            SelectedCustomerRoleIds = new List<int>();
            AvailableCustomerRoles = new List<SelectListItem>();
            SelectedStoreIds = new List<int>();
            AvailableStores = new List<SelectListItem>();
            AvailableRequirements = new List<SelectListItem>();
            AvailableShippingCarriers = new List<SelectListItem>();
            AvailableRequirementGroups = new List<SelectListItem>();
            AvailableActionTypes = new List<SelectListItem>();
            AvailableCalculationTypes = new List<SelectListItem>();
            AvailableNextSteps = new List<SelectListItem>();
            AvailableDaysOfWeek = new List<SelectListItem>();
            AvailableDiscountsApply = new List<SelectListItem>();
            AvailableDiscountsSkip = new List<SelectListItem>();

            this.ShippingRuleSearchModel = new ShippingRuleSearchModel();
            AddCouponCodeApply = new ShippingRuleCouponCodeModel();
            AddCouponCodeSkip = new ShippingRuleCouponCodeModel();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the indicating whether the rule is enabled
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.IsActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the priority
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.Priority")]
        public int Priority { get; set; }

        /// <summary>
        /// Gets or sets the action type id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.ActionType")]
        public int ActionTypeId { get; set; }

        /// <summary>
        /// Gets or sets the available action type item list
        /// </summary>
        public IList<SelectListItem> AvailableActionTypes { get; set; }

        /// <summary>
        /// Gets or sets the next step id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.NextStep")]
        public int NextStepId { get; set; }

        /// <summary>
        /// Gets or sets the available next step item list
        /// </summary>
        public IList<SelectListItem> AvailableNextSteps { get; set; }

        /// <summary>
        /// Gets or sets the shipping rule name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the admin comment
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AdminComment")]
        public string AdminComment { get; set; }

        /// <summary>
        /// Gets or sets the start date and time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.StartDateTime")]
        [UIHint("DateTimeNullable")]
        public DateTime? StartDateTime { get; set; }

        /// <summary>
        /// Gets or sets the end date and time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.EndDateTime")]
        [UIHint("DateTimeNullable")]
        public DateTime? EndDateTime { get; set; }

        /// <summary>
        /// Gets or sets the available shipping carriers item list
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableShippingCarriers")]
        public IList<SelectListItem> AvailableShippingCarriers { get; set; }

        /// <summary>
        /// Gets or sets the array of checked shipping carriers item
        /// </summary>
        public string[] CheckedShippingCarriers { get; set; }

        /// <summary>
        /// Gets or sets the include shipping methods
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.IncludeShippingMethods")]
        public string IncludeShippingMethods { get; set; }

        /// <summary>
        /// Gets or sets the exclude shipping methods
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.ExceptShippingMethods")]
        public string ExceptShippingMethods { get; set; }

        /// <summary>
        /// Gets or sets the available available days of week item list
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDaysOfWeek")]
        public IList<SelectListItem> AvailableDaysOfWeek { get; set; }

        /// <summary>
        /// Gets or sets the array of checked days of week item
        /// </summary>
        public string[] CheckedDaysOfWeek { get; set; }

        /// <summary>
        /// Gets or sets the start time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.StartTime")]
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.EndTime")]
        public DateTime? EndTime { get; set; }

        //ACL (customer roles)
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AclCustomerRoles")]
        [UIHint("MultiSelect")]
        public IList<int> SelectedCustomerRoleIds { get; set; }
        public IList<SelectListItem> AvailableCustomerRoles { get; set; }

        //store mapping
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.LimitedToStores")]
        [UIHint("MultiSelect")]
        public IList<int> SelectedStoreIds { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// Gets or sets the weight from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.WeightFrom")]
        [UIHint("DecimalNullable")]
        public decimal? WeightFrom { get; set; }

        /// <summary>
        /// Gets or sets the weight to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.WeightTo")]
        [UIHint("DecimalNullable")]
        public decimal? WeightTo { get; set; }

        /// <summary>
        /// Gets or sets the length from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.LengthFrom")]
        [UIHint("DecimalNullable")]
        public decimal? LengthFrom { get; set; }

        /// <summary>
        /// Gets or sets the length to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.LengthTo")]
        [UIHint("DecimalNullable")]
        public decimal? LengthTo { get; set; }

        /// <summary>
        /// Gets or sets the width from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.WidthFrom")]
        [UIHint("DecimalNullable")]
        public decimal? WidthFrom { get; set; }

        /// <summary>
        /// Gets or sets the width to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.WidthTo")]
        [UIHint("DecimalNullable")]
        public decimal? WidthTo { get; set; }

        /// <summary>
        /// Gets or sets the height from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.HeightFrom")]
        [UIHint("DecimalNullable")]
        public decimal? HeightFrom { get; set; }

        /// <summary>
        /// Gets or sets the height to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.HeightTo")]
        [UIHint("DecimalNullable")]
        public decimal? HeightTo { get; set; }

        /// <summary>
        /// Gets or sets the girth from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.GirthFrom")]
        [UIHint("DecimalNullable")]
        public decimal? GirthFrom { get; set; }

        /// <summary>
        /// Gets or sets the girth to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.GirthTo")]
        [UIHint("DecimalNullable")]
        public decimal? GirthTo { get; set; }

        /// <summary>
        /// Gets or sets the indicating whether the product dimensions are considered for each product
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.DimensionForEachProduct")]
        public bool DimensionForEachProduct { get; set; }

        /// <summary>
        /// Gets or sets the order subtotal from
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.OrderSubTotalFrom")]
        [UIHint("DecimalNullable")]
        public decimal? OrderSubTotalFrom { get; set; }

        /// <summary>
        /// Gets or sets the order subtotal to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.OrderSubTotalTo")]
        [UIHint("DecimalNullable")]
        public decimal? OrderSubTotalTo { get; set; }

        /// <summary>
        /// Gets or sets the calculation type id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.CalculationType")]
        public int CalculationTypeId { get; set; }

        /// <summary>
        /// Gets or sets the available calculation type item list
        /// </summary>
        public IList<SelectListItem> AvailableCalculationTypes { get; set; }

        /// <summary>
        /// Gets or sets the rate
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.Rate")]
        public decimal Rate { get; set; }

        /// <summary>
        /// Gets or sets the percent
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.Percent")]
        public decimal Percent { get; set; }

        /// <summary>
        /// Gets or sets the indicating whether the rate should be cumulative
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.CumulativeRates")]
        public bool CumulativeRates { get; set; }

        /// <summary>
        /// Gets or sets the maximum rate
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.MaximumRate")]
        [UIHint("DecimalNullable")]
        public decimal? MaximumRate { get; set; }

        /// <summary>
        /// Gets or sets the minimum rate
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.MinimumRate")]
        [UIHint("DecimalNullable")]
        public decimal? MinimumRate { get; set; }

        /// <summary>
        /// Gets or sets the available available discounts apply item list
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDiscountsApply")]
        public IList<SelectListItem> AvailableDiscountsApply { get; set; }

        /// <summary>
        /// Gets or sets the array of checked available discounts apply item
        /// </summary>
        public string[] CheckedDiscountsApply { get; set; }

        /// <summary>
        /// Gets or sets the available available discounts skip item list
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.ShippingRule.Fields.AvailableDiscountsSkip")]
        public IList<SelectListItem> AvailableDiscountsSkip { get; set; }

        /// <summary>
        /// Gets or sets the array of checked available discounts skip item
        /// </summary>
        public string[] CheckedDiscountsSkip { get; set; }

        /// <summary>
        /// Gets or sets the custom HTML of shipping rule requirements
        /// </summary>
        public string RequirementsHTML { get; set; }

        /// <summary>
        /// Gets or sets the custom HTML of shipping carriers
        /// </summary>
        public string ShippingCarriersHTML { get; set; }

        /// <summary>
        /// Gets or sets the custom HTML of shipping methods
        /// </summary>
        public string ShippingMethodsHTML { get; set; }

        /// <summary>
        /// Gets or sets the custom HTML of rates
        /// </summary>
        public string RatesHTML { get; set; }

        public ShippingRuleSearchModel ShippingRuleSearchModel { get; set; }

        public ShippingRuleCouponCodeModel AddCouponCodeApply { get; set; }

        public ShippingRuleCouponCodeModel AddCouponCodeSkip { get; set; }

        #region Requirement-specific nested classes

        /// <summary>
        /// Represents a requirement meta info
        /// </summary>
        public record RequirementMetaInfo : BaseNopModel
        {
            #region Properties

            public int RequirementId { get; set; }

            public string RequirementName { get; set; }

            public string ConfigurationUrl { get; set; }

            public int InteractionTypeId { get; set; }

            public int? ParentId { get; set; }

            public SelectList AvailableInteractionTypes { get; set; }

            public bool IsGroup { get; set; }

            public bool IsLastInGroup { get; set; }

            public IList<RequirementMetaInfo> ChildRequirements { get; set; }

            #endregion

            #region Ctor

            public RequirementMetaInfo()
            {
                ChildRequirements = new List<RequirementMetaInfo>();
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Gets or sets the add requirement type
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.ShippingRequirementType")]
        public string AddRequirement { get; set; }

        /// <summary>
        /// Gets or sets the available requirement item list
        /// </summary>
        public IList<SelectListItem> AvailableRequirements { get; set; }

        /// <summary>
        /// Gets or sets the group name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.GroupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the requirement group id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.RequirementGroup")]
        public int RequirementGroupId { get; set; }

        /// <summary>
        /// Gets or sets the available requirement group item list
        /// </summary>
        public IList<SelectListItem> AvailableRequirementGroups { get; set; }

        #endregion
    }
}
