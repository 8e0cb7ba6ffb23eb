/*
 * Holds an id string and a name string, with no logic.
 */
namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

public class JQueryAnswer
{
    public string id { get; set; }
    public string name { get; set; }
}
