using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a shipping requirement
/// </summary>
public class ShippingRuleRequirement : BaseEntity
{
    /// <summary>
    /// Gets or sets the shipping rule identifier
    /// </summary>
    public int ShippingRuleId { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether the requirement for the whole cart
    /// </summary>
    public bool ForAllCart { get; set; }

    /// <summary>
    /// Gets or sets the parent requirement identifier
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Gets or sets the interaction type identifier
    /// </summary>
    public int? InteractionTypeId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the requirement is group
    /// </summary>
    public bool IsGroup { get; set; }

    /// <summary>
    /// Gets or sets the group interaction type
    /// </summary>
    public GroupInteractionType? InteractionType
    {
        get => (GroupInteractionType?)InteractionTypeId;
        set => InteractionTypeId = (int?)value;
    }

    /// <summary>
    /// Gets or sets the requirement category
    /// </summary>
    public string RequirementCategory { get; set; }

    /// <summary>
    /// Gets or sets the requirement property
    /// </summary>
    public string RequirementProperty { get; set; }

    /// <summary>
    /// Gets or sets the requirement operator
    /// </summary>
    public string RequirementOperator { get; set; }

    /// <summary>
    /// Gets or sets the requirement value
    /// </summary>
    public string RequirementValue { get; set; }
}
