namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents what a shipping rule does with the options it applies to
/// </summary>
public enum ActionType
{
    Continue,
    Exit,
    ExitAndRemove,
    HideIfValid,
    HideIfNotValid
}
