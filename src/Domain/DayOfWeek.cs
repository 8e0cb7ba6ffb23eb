namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents a day of the week, numbered as System.DayOfWeek
/// </summary>
public enum DayOfWeek
{
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6
}
