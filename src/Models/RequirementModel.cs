using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.ShippingRules.Models;

/// <summary>
/// Represents a shipping rule requirement model
/// </summary>
public record RequirementModel : BaseNopModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RequirementModel"/> class.
    /// </summary>
    public RequirementModel()
    {
        AvailableProperties = new List<SelectListItem>();
        AvailableOperators = new List<SelectListItem>();
        AvailableValues = new List<SelectListItem>();
    }

    /// <summary>
    /// Gets or sets the property for which the requirement applies.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.Property")]
    public string RequirementProperty { get; set; }

    /// <summary>
    /// Gets or sets the available properties.
    /// </summary>
    public IList<SelectListItem> AvailableProperties { get; set; }

    /// <summary>
    /// Gets or sets the comparison operator for the requirement.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.Operator")]
    public string RequirementOperator { get; set; }

    /// <summary>
    /// Gets or sets the available operators.
    /// </summary>
    public IList<SelectListItem> AvailableOperators { get; set; }

    /// <summary>
    /// Gets or sets the value in which the requirement must be compared.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.Value")]
    public string RequirementValue { get; set; }

    /// <summary>
    /// Gets or sets the available values.
    /// </summary>
    public IList<SelectListItem> AvailableValues { get; set; }

    /// <summary>
    /// Gets or sets whether the requirement value property is a combo box or a free text box.
    /// </summary>
    public bool IsValueComboBox { get; set; }

    /// <summary>
    /// Gets or sets the ExternalId of the requirement to be bound to the view.
    /// </summary>
    public int ExternalId { get; set; }

    /// <summary>
    /// Gets or sets the id of the requirement.
    /// </summary>
    public int RequirementId { get; set; }

    /// <summary>
    /// Gets or sets whether the requirement should be fulfilled for all cart items.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.ShippingRules.Requirements.ForAllCart")]
    public bool ForAllCart { get; set; }

    /// <summary>
    /// Gets or sets the category name of the requirement
    /// </summary>
    public string RequirementCategory { get; set; }
}
