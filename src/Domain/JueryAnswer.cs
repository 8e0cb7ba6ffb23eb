namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

public class JueryAnswer
{
    public string id { get; set; }
    public string name { get; set; }
}
