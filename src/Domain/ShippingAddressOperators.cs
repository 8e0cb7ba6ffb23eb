namespace MelveVo.Plugin.Shipping.ShippingRules.Domain;

/// <summary>
/// Represents the address properties a requirement can test
/// </summary>
public enum ShippingAddressOperators
{
    Country,
    Province,
    CountryName,
    TwoLetterIsoCode,
    ThreeLetterIsoCode,
    NumericIsoCode,
    ProvinceName,
    ProvinceAbbreviation,
    City,
    ZipCode,
    Address1
}
