using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule product list model
/// </summary>
public record ShippingRuleProductListModel : BasePagedListModel<ShippingRuleProductModel>
{
}
