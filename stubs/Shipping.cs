// Stand-in for the host platform's shipping and plug-in services (Nop.Services.Shipping, .Pickup, .Plugins):
// shipping options come from the registered rate providers and pickup points from the registered pickup
// providers, for one package that holds the whole cart.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.Shipping.Pickup;

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public Type PluginType { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Shipping
{
    public class GetShippingOptionRequest
    {
        public class PackageItem(ShoppingCartItem shoppingCartItem, Product product)
        {
            public ShoppingCartItem ShoppingCartItem { get; } = shoppingCartItem;
            public Product Product { get; } = product;
            public int GetQuantity() => ShoppingCartItem.Quantity;
        }

        public IList<PackageItem> Items { get; set; } = new List<PackageItem>();
        public Address ShippingAddress { get; set; }
        public Customer Customer { get; set; }
        public int StoreId { get; set; }
    }

    public class GetShippingOptionResponse
    {
        public IList<ShippingOption> ShippingOptions { get; set; } = new List<ShippingOption>();
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public interface IShippingRateComputationMethod
    {
        PluginDescriptor PluginDescriptor { get; }
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest);
    }

    public interface IShippingPluginManager
    {
        Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync();
    }

    public class ShippingPluginManager(IServiceProvider serviceProvider) : IShippingPluginManager
    {
        /// <summary>
        /// Returns every IShippingRateComputationMethod registered in the service container. The
        /// nopCommerce manager loads only the methods listed as active in the shipping settings.
        /// </summary>
        public Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync() =>
            Task.FromResult<IList<IShippingRateComputationMethod>>(serviceProvider.GetServices<IShippingRateComputationMethod>().ToList());
    }

    public interface IShippingService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync();
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress,
            Customer customer = null, string allowedShippingRateComputationMethodSystemName = null, int storeId = 0);
        Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address,
            Customer customer = null, string providerSystemName = null, int storeId = 0);
    }

    public partial class ShippingService : IShippingService
    {
        protected readonly IAddressService _addressService;
        protected readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
        protected readonly ICountryService _countryService;
        protected readonly ICustomerService _customerService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILocalizationService _localizationService;
        protected readonly ILogger _logger;
        protected readonly IPickupPluginManager _pickupPluginManager;
        protected readonly IPriceCalculationService _priceCalculationService;
        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly IProductService _productService;
        protected readonly IRepository<ShippingMethod> _shippingMethodRepository;
        protected readonly IRepository<ShippingMethodCountryMapping> _shippingMethodCountryMappingRepository;
        protected readonly IRepository<Warehouse> _warehouseRepository;
        protected readonly IShippingPluginManager _shippingPluginManager;
        protected readonly IStateProvinceService _stateProvinceService;
        protected readonly IStoreContext _storeContext;
        protected readonly ShippingSettings _shippingSettings;
        protected readonly ShoppingCartSettings _shoppingCartSettings;

        public ShippingService(IAddressService addressService,
            IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
            ICountryService countryService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            ILogger logger,
            IPickupPluginManager pickupPluginManager,
            IPriceCalculationService priceCalculationService,
            IProductAttributeParser productAttributeParser,
            IProductService productService,
            IRepository<ShippingMethod> shippingMethodRepository,
            IRepository<ShippingMethodCountryMapping> shippingMethodCountryMappingRepository,
            IRepository<Warehouse> warehouseRepository,
            IShippingPluginManager shippingPluginManager,
            IStateProvinceService stateProvinceService,
            IStoreContext storeContext,
            ShippingSettings shippingSettings,
            ShoppingCartSettings shoppingCartSettings)
        {
            _addressService = addressService;
            _checkoutAttributeParser = checkoutAttributeParser;
            _countryService = countryService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _logger = logger;
            _pickupPluginManager = pickupPluginManager;
            _priceCalculationService = priceCalculationService;
            _productAttributeParser = productAttributeParser;
            _productService = productService;
            _shippingMethodRepository = shippingMethodRepository;
            _shippingMethodCountryMappingRepository = shippingMethodCountryMappingRepository;
            _warehouseRepository = warehouseRepository;
            _shippingPluginManager = shippingPluginManager;
            _stateProvinceService = stateProvinceService;
            _storeContext = storeContext;
            _shippingSettings = shippingSettings;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync() => await _warehouseRepository.Table.OrderBy(w => w.Name).ToListAsync();

        /// <summary>One package for the whole cart; the flag tells whether every item ships free.</summary>
        public virtual async Task<(IList<GetShippingOptionRequest> shipmentPackages, bool isFreeShipping)> CreateShippingOptionRequestsAsync(
            IList<ShoppingCartItem> cart, Address shippingAddress, int storeId)
        {
            // Builds a single package from every cart item whose product is found, with no check
            // that the item is ship-enabled. The nopCommerce service skips items that are not
            // ship-enabled and splits packages by warehouse and by products shipped separately.
            var request = new GetShippingOptionRequest { ShippingAddress = shippingAddress, StoreId = storeId };
            foreach (var item in cart)
                if (await _productService.GetProductByIdAsync(item.ProductId) is { } product)
                    request.Items.Add(new GetShippingOptionRequest.PackageItem(item, product));
            return (new List<GetShippingOptionRequest> { request }, request.Items.All(i => i.Product.IsFreeShipping));
        }

        public virtual Task<decimal> GetTotalWeightAsync(GetShippingOptionRequest request, bool includeCheckoutAttributes = true, bool ignoreFreeShippedItems = false) =>
            Task.FromResult(request.Items.Where(i => !ignoreFreeShippedItems || !i.Product.IsFreeShipping).Sum(i => i.Product.Weight * i.GetQuantity()));

        /// <summary>The items stacked: the widest width, the longest length and the heights added up.</summary>
        public virtual Task<(decimal width, decimal length, decimal height)> GetDimensionsAsync(IList<GetShippingOptionRequest.PackageItem> packageItems, bool ignoreFreeShippedItems = false)
        {
            // This stub always stacks the items and never reads the cube-root option in
            // ShippingSettings that nopCommerce checks when computing dimensions.
            var items = packageItems.Where(i => !ignoreFreeShippedItems || !i.Product.IsFreeShipping).ToList();
            return Task.FromResult((items.Select(i => i.Product.Width).DefaultIfEmpty().Max(), items.Select(i => i.Product.Length).DefaultIfEmpty().Max(),
                items.Sum(i => i.Product.Height * i.GetQuantity())));
        }

        public virtual async Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress,
            Customer customer = null, string allowedShippingRateComputationMethodSystemName = null, int storeId = 0)
        {
            var result = new GetShippingOptionResponse();
            var (requests, _) = await CreateShippingOptionRequestsAsync(cart, shippingAddress, storeId);
            foreach (var provider in await _shippingPluginManager.LoadActivePluginsAsync())
            {
                var systemName = provider.PluginDescriptor.SystemName;
                if (!string.IsNullOrEmpty(allowedShippingRateComputationMethodSystemName) && !systemName.Equals(allowedShippingRateComputationMethodSystemName, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var request in requests)
                {
                    request.Customer = customer;
                    var response = await provider.GetShippingOptionsAsync(request);
                    // Options from each package are appended as they come. The nopCommerce service
                    // combines rates across packages and keeps only options offered for all of
                    // them.
                    foreach (var option in response.ShippingOptions)
                    {
                        option.ShippingRateComputationMethodSystemName = systemName;
                        result.ShippingOptions.Add(option);
                    }
                    foreach (var error in response.Errors)
                        result.Errors.Add(error);
                }
            }
            return result;
        }

        public virtual async Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address,
            Customer customer = null, string providerSystemName = null, int storeId = 0)
        {
            var result = new GetPickupPointsResponse();
            foreach (var provider in await _pickupPluginManager.LoadActivePluginsAsync())
            {
                var systemName = provider.PluginDescriptor.SystemName;
                if (!string.IsNullOrEmpty(providerSystemName) && !systemName.Equals(providerSystemName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var response = await provider.GetPickupPointsAsync(cart, address);
                foreach (var point in response.PickupPoints)
                {
                    point.ProviderSystemName = systemName;
                    result.PickupPoints.Add(point);
                }
                foreach (var error in response.Errors)
                    result.Errors.Add(error);
            }
            return result;
        }
    }
}

namespace Nop.Services.Shipping.Pickup
{
    public class GetPickupPointsResponse
    {
        public IList<PickupPoint> PickupPoints { get; set; } = new List<PickupPoint>();
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public interface IPickupPointProvider
    {
        PluginDescriptor PluginDescriptor { get; }
        Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address);
    }

    public interface IPickupPluginManager
    {
        Task<IList<IPickupPointProvider>> LoadActivePluginsAsync();
    }

    public class PickupPluginManager(IServiceProvider serviceProvider) : IPickupPluginManager
    {
        /// <summary>
        /// Returns every IPickupPointProvider registered in the service container. The nopCommerce
        /// manager keeps only providers marked active in the shipping settings.
        /// </summary>
        public Task<IList<IPickupPointProvider>> LoadActivePluginsAsync() =>
            Task.FromResult<IList<IPickupPointProvider>>(serviceProvider.GetServices<IPickupPointProvider>().ToList());
    }
}
