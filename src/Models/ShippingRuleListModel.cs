using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule list model
/// </summary>
public record ShippingRuleListModel : BasePagedListModel<ShippingRuleModel>
{
}
