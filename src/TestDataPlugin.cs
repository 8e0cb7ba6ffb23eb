/*
 * Turns the configured serial number into a licence status and a matching message. A blank key
 * gives Unlicensed without any server call. Any other key is sent with the store location to a
 * LicenseServerClient.
 */
using LicenseServer;
using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShippingRules;

/// <summary>
/// Checks the plug-in's licence: no key set, or the licence server's answer for the key
/// </summary>
public class TestDataPlugin
{
    private readonly ShippingRulesSettings _shippingRulesSettings;
    private readonly IWebHelper _webHelper;

    public TestDataPlugin(ShippingRulesSettings shippingRulesSettings, IWebHelper webHelper)
    {
        _shippingRulesSettings = shippingRulesSettings;
        _webHelper = webHelper;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (string.IsNullOrWhiteSpace(_shippingRulesSettings.SerialNumber))
            return LicenseStatus.Unlicensed;

        // Any key the server refuses maps to Expired, so only an accepted key gives Registered.
        return await new LicenseServerClient().IsKeyValidAsync(_shippingRulesSettings.SerialNumber, _webHelper.GetStoreLocation())
            ? LicenseStatus.Registered
            : LicenseStatus.Expired;
    }

    /// <summary>
    /// Each call repeats the status check, so a non-blank key costs one server request per message.
    /// Expired and any unlisted status fall to the default arm.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync() => await GetLicenseStatusAsync() switch
    {
        LicenseStatus.Registered => string.Empty,
        LicenseStatus.Unlicensed => "No licence key is set: at most 5 shipping rules can be added.",
        LicenseStatus.TrialExpired => "The trial period has ended: the shipping rules are not applied.",
        _ => "The licence key was refused: the shipping rules are not applied."
    };
}
