using Nop.Core;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Newtonsoft.Json;
using System;

namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a shipping rule
/// </summary>
[Serializable]
public class ShippingRule : BaseEntity, IStoreMappingSupported, IAclSupported
{
    /// <summary>
    /// Gets or sets must the shipping rules apply
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the priority
    /// </summary>
    public int Priority { get; set; }
     
    /// <summary>
    /// Gets or sets the action type identifier
    /// </summary>
    public int ActionTypeId { get; set; }

    /// <summary>
    /// Gets or sets the action type
    /// </summary>
    [JsonIgnore]
    public ActionType ActionType
    {
        get => (ActionType)ActionTypeId;
        set => ActionTypeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the next step identifier
    /// </summary>
    public int NextStepId { get; set; }

    /// <summary>
    /// Gets or sets the name
    /// </summary>
    public string Name { get; set; }
       
    /// <summary>
    /// Gets or sets the shipping carriers identifiers
    /// </summary>
    public string ShippingCarriers { get; set; }

    /// <summary>
    /// Gets or sets the included shipping methods identifiers
    /// </summary>
    public string IncludeShippingMethods { get; set; }

    /// <summary>
    /// Gets or sets the excluded shipping methods identifiers
    /// </summary>
    public string ExceptShippingMethods { get; set; }

    /// <summary>
    /// Gets or sets the admin comment
    /// </summary>
    public string AdminComment { get; set; }

    /// <summary>
    /// Gets or sets the start date and time
    /// </summary>
    public DateTime? StartDateTimeUtc { get; set; }

    /// <summary>
    /// Gets or sets the end date and time
    /// </summary>
    public DateTime? EndDateTimeUtc { get; set; }

    /// <summary>
    /// Gets or sets the days of week
    /// </summary>
    public string DaysOfWeek { get; set; }

    /// <summary>
    /// Gets or sets the start time
    /// </summary>
    public DateTime? StartTimeUtc { get; set; }

    /// <summary>
    /// Gets or sets the end time
    /// </summary>
    public DateTime? EndTimeUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the entity is subject to ACL
    /// </summary>
    public bool SubjectToAcl { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the entity is limited to the specified stores
    /// </summary>
    public bool LimitedToStores { get; set; }

    /// <summary>
    /// Gets or sets the weight from
    /// </summary>
    public decimal? WeightFrom { get; set; }

    /// <summary>
    /// Gets or sets the weight to
    /// </summary>
    public decimal? WeightTo { get; set; }

    /// <summary>
    /// Gets or sets the length from
    /// </summary>
    public decimal? LengthFrom { get; set; }

    /// <summary>
    /// Gets or sets the length to
    /// </summary>
    public decimal? LengthTo { get; set; }

    /// <summary>
    /// Gets or sets the width from
    /// </summary>
    public decimal? WidthFrom { get; set; }

    /// <summary>
    /// Gets or sets the width to
    /// </summary>
    public decimal? WidthTo { get; set; }

    /// <summary>
    /// Gets or sets the height from
    /// </summary>
    public decimal? HeightFrom { get; set; }

    /// <summary>
    /// Gets or sets the height to
    /// </summary>
    public decimal? HeightTo { get; set; }

    /// <summary>
    /// Gets or sets the girth from
    /// </summary>
    public decimal? GirthFrom { get; set; }

    /// <summary>
    /// Gets or sets the girth to
    /// </summary>
    public decimal? GirthTo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the each product has checked separately
    /// </summary>
    public bool DimensionForEachProduct { get; set; }

    /// <summary>
    /// Gets or sets the order subtotal from
    /// </summary>
    public decimal? OrderSubTotalFrom { get; set; }

    /// <summary>
    /// Gets or sets the order subtotal to
    /// </summary>
    public decimal? OrderSubTotalTo { get; set; }

    /// <summary>
    /// Gets or sets the calculation type identifier
    /// </summary>
    public int CalculationTypeId { get; set; }

    /// <summary>
    /// Gets or sets the calculation type
    /// </summary>
    [JsonIgnore]
    public CalculationType CalculationType
    {
        get => (CalculationType)CalculationTypeId;
        set => CalculationTypeId = (int)value;
    }

    /// <summary>
    /// Gets or sets the rate
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>
    /// Gets or sets the percent
    /// </summary>
    public decimal Percent { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the rates are cumulative
    /// </summary>
    public bool CumulativeRates { get; set; }

    /// <summary>
    /// Gets or sets the maximum rate
    /// </summary>
    public decimal? MaximumRate { get; set; }

    /// <summary>
    /// Gets or sets the minimum rate
    /// </summary>
    public decimal? MinimumRate { get; set; }

    /// <summary>
    /// Gets or sets discount IDs to apply
    /// </summary>
    public string DiscountIdsApply { get; set; }

    /// <summary>
    /// Gets or sets discount IDs to skip
    /// </summary>
    public string DiscountIdsSkip { get; set; }
}
