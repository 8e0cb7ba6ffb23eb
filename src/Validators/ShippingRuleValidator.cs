/*
 * Rejects a shipping rule model whose Name is empty and uses a localized resource as the error
 * text.
 */
using FluentValidation;
using MelveVo.Plugin.Shipping.ShippingRules.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Shipping.ShippingRules.Validators
{
    public class ShippingRuleValidator : BaseNopValidator<ShippingRuleModel>
    {
        public ShippingRuleValidator(ILocalizationService localizationService)
        {
            // NotEmpty fails on a null, empty or whitespace-only Name.
            RuleFor(x => x.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Shipping.ShippingRules.Admin.List.New"));
        }
    }
}
