/*
 * Fixed identifiers for the shipping rules plugin: a release number, several system name
 * spellings, a folder name and a release date.
 */
using System;

namespace MelveVo.Plugin.Shipping.ShippingRules
{
    public static class PluginLog
    {
        /// <summary>
        /// As a const, callers compile this value in and must be rebuilt to see changes.
        /// </summary>
        public const int ReleaseVersion = 124;

        public static string SystemName { get => "MelveVo.ShippingRules"; }

        public static string SystemName2 { get => "Plugin.Shipping.ShippingRules"; }

        public static string SystemName2All { get => "Plugin.MelveVo.Shipping.ShippingRules"; }

        public static string SystemName3 { get => "MelveVo.Plugin.Shipping.ShippingRules"; }   

        public static string Folder { get => "20Shipping.ShippingRules"; }
        public static DateTime NopCommerceReleaseDate { get => new DateTime(2024, 12, 12); }
    }
}
