/*
 * Defines AutoMapper maps in both directions between the shipping rule entity and its admin form
 * model, matching the remaining members by name. The entity-to-model map skips the form-only
 * members (HTML fragments, available and selected lists, and local date, time and day-of-week
 * fields), and the model-to-entity map skips the four UTC date and time members.
 */
using AutoMapper;
using Nop.Core.Infrastructure.Mapper;
using MelveVo.Plugin.Shipping.ShippingRules.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Mapper
{
    /// <summary>
    /// Works as an AutoMapper profile and, through IOrderedMapperProfile, reports a fixed Order of
    /// 0.
    /// </summary>
    public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
    {
        #region Ctor

        /// <summary>
        /// Both maps are declared here, so they exist as soon as the profile is constructed; any
        /// ignored member is left at its default on a new object, or unchanged when mapping onto an
        /// existing one.
        /// </summary>
        public AdminMapperConfiguration()
        {
            #region ShippingRule

            //we should ignore such properties used just to store some form values
            CreateMap<Domain.ShippingRule, ShippingRuleModel>()
                .ForMember(model => model.RequirementsHTML, option => option.Ignore())
                .ForMember(model => model.ShippingCarriersHTML, option => option.Ignore())
                .ForMember(model => model.ShippingMethodsHTML, option => option.Ignore())
                .ForMember(model => model.ShippingMethodsHTML, option => option.Ignore())
                .ForMember(model => model.CheckedShippingCarriers, option => option.Ignore())
                .ForMember(model => model.AvailableShippingCarriers, option => option.Ignore())
                .ForMember(model => model.CheckedDiscountsApply, option => option.Ignore())
                .ForMember(model => model.CheckedDiscountsSkip, option => option.Ignore())
                .ForMember(model => model.AvailableDiscountsApply, option => option.Ignore())
                .ForMember(model => model.AvailableDiscountsSkip, option => option.Ignore())
                .ForMember(model => model.SelectedCustomerRoleIds, option => option.Ignore())
                .ForMember(model => model.AvailableCustomerRoles, option => option.Ignore())
                .ForMember(model => model.SelectedStoreIds, option => option.Ignore())
                .ForMember(model => model.AvailableStores, option => option.Ignore())
                .ForMember(model => model.CheckedDaysOfWeek, option => option.Ignore())
                .ForMember(model => model.StartDateTime, option => option.Ignore())
                .ForMember(model => model.EndDateTime, option => option.Ignore())
                .ForMember(model => model.StartTime, option => option.Ignore())
                .ForMember(model => model.EndTime, option => option.Ignore())
                .ForMember(model => model.AvailableDaysOfWeek, option => option.Ignore())
                .ForMember(model => model.AvailableCalculationTypes, option => option.Ignore())
                .ForMember(model => model.AvailableActionTypes, option => option.Ignore())
                .ForMember(model => model.AvailableNextSteps, option => option.Ignore());

            // The model's local StartDateTime, EndDateTime, StartTime and EndTime differ in name
            // from the entity's UTC members, so they never fill them; ignoring those four keeps
            // them out of the map, and their values must be set separately.
            CreateMap<ShippingRuleModel, Domain.ShippingRule>()
                .ForMember(entity => entity.StartDateTimeUtc, option => option.Ignore())
                .ForMember(entity => entity.EndDateTimeUtc, option => option.Ignore())
                .ForMember(entity => entity.StartTimeUtc, option => option.Ignore())
                .ForMember(entity => entity.EndTimeUtc, option => option.Ignore());
            #endregion
        }
        #endregion

        #region Properties

        /// <summary>
        /// Order of this mapper implementation
        /// </summary>
        public int Order => 0;

        #endregion
    }
}
