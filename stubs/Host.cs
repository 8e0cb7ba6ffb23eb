// Stand-in for the host platform's engine: registers the host's services and settings, runs the plug-ins'
// INopStartup, consumers and mapper profiles, creates the host's tables, and installs, uninstalls and updates
// plug-ins with their FluentMigrator migrations.
using System.Reflection;
using AutoMapper;
using FluentMigrator.Runner;
using FluentValidation.AspNetCore;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Factories;

namespace Nop.Services.Plugins
{
    public interface IPluginService
    {
        IList<PluginDescriptor> GetPluginDescriptors();
        IPlugin GetPluginInstance(PluginDescriptor descriptor);
        Task<string> GetInstalledVersionAsync(PluginDescriptor descriptor);
        Task InstallPluginAsync(PluginDescriptor descriptor);
        Task UninstallPluginAsync(PluginDescriptor descriptor);
        Task UpdatePluginsAsync();
    }

    /// <summary>The installed version of a plug-in is kept in the setting "pluginservice.installed.{system name}".</summary>
    public class PluginService(IList<PluginDescriptor> descriptors, IServiceProvider serviceProvider, ISettingService settingService, DataSettings dataSettings) : IPluginService
    {
        /// <summary>
        /// Installed versions are kept in a setting here, while the platform records installed
        /// plug-ins in a plugins file under App_Data. A missing or empty value means not installed.
        /// </summary>
        private static string Key(PluginDescriptor descriptor) => "PluginService.Installed." + descriptor.SystemName;

        private void Migrate(PluginDescriptor descriptor, bool up)
        {
            using var provider = new ServiceCollection().AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(dataSettings.ConnectionString)
                    .ScanIn(descriptor.PluginType.Assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            var migrationRunner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
            // MigrateUp applies every migration in the plug-in's assembly whatever its
            // TargetMigrationProcess, where the platform runs installation and update migrations
            // separately. MigrateDown(0) rolls all of them back.
            if (up)
                migrationRunner.MigrateUp();
            else
                migrationRunner.MigrateDown(0);
        }

        public IList<PluginDescriptor> GetPluginDescriptors() => descriptors;

        public IPlugin GetPluginInstance(PluginDescriptor descriptor)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        public async Task<string> GetInstalledVersionAsync(PluginDescriptor descriptor) => await settingService.GetSettingByKeyAsync<string>(Key(descriptor));

        /// <summary>
        /// The plug-in is installed at once, whereas the platform marks a plug-in for installation
        /// and installs it on the next application start.
        /// </summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            Migrate(descriptor, true);
            await GetPluginInstance(descriptor).InstallAsync();
            await settingService.SetSettingAsync(Key(descriptor), descriptor.Version);
        }

        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            await GetPluginInstance(descriptor).UninstallAsync();
            Migrate(descriptor, false);
            await settingService.SetSettingAsync(Key(descriptor), "");
        }

        public async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in descriptors)
            {
                var installed = await GetInstalledVersionAsync(descriptor);
                if (string.IsNullOrEmpty(installed))
                    continue;
                Migrate(descriptor, true);
                if (installed == descriptor.Version)
                    continue;
                await GetPluginInstance(descriptor).UpdateAsync(installed, descriptor.Version);
                await settingService.SetSettingAsync(Key(descriptor), descriptor.Version);
            }
        }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    using Nop.Services.Plugins;

    public static class NopHostExtensions
    {
        private static IEnumerable<Type> Classes(IEnumerable<Assembly> assemblies) =>
            assemblies.SelectMany(NameCompatibilityManager.TypesOf).Where(t => t.IsClass && !t.IsAbstract);

        /// <summary>Registers the host's services, then the plug-ins' services, consumers, mapper profiles and controllers.</summary>
        public static void AddNopHost(this WebApplicationBuilder builder, params Assembly[] pluginAssemblies)
        {
            var services = builder.Services;
            var hostAssemblies = pluginAssemblies.Prepend(typeof(BaseEntity).Assembly).ToList();
            NopMappingSchema.Initialize(Classes(hostAssemblies).Where(typeof(BaseEntity).IsAssignableFrom));

            services.AddHttpContextAccessor();
            services.AddSingleton(sp => new DataSettings(sp.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
            services.AddScoped<NopDataConnection>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<ICustomerActivityService, CustomerActivityService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IAclService, AclService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<IManufacturerService, ManufacturerService>();
            services.AddScoped<ISpecificationAttributeService, SpecificationAttributeService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped(typeof(IAttributeService<,>), typeof(AttributeService<,>));
            services.AddScoped(typeof(IAttributeParser<,>), typeof(AttributeParser<,>));
            services.AddScoped<IDiscountService, DiscountService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IVendorService, VendorService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<IShippingPluginManager, ShippingPluginManager>();
            services.AddScoped<IPickupPluginManager, PickupPluginManager>();
            services.AddScoped<IShippingService, ShippingService>();
            services.AddScoped<IAclSupportedModelFactory, AclSupportedModelFactory>();
            services.AddScoped<IStoreMappingSupportedModelFactory, StoreMappingSupportedModelFactory>();
            services.AddScoped<ICategoryModelFactory, CategoryModelFactory>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddSingleton<IList<PluginDescriptor>>(pluginAssemblies.Select(assembly => new PluginDescriptor
            {
                SystemName = assembly.GetName().Name,
                FriendlyName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product,
                Version = assembly.GetName().Version?.ToString(2),
                PluginType = Classes([assembly]).First(typeof(IPlugin).IsAssignableFrom)
            }).ToList());

            foreach (var settingsType in Classes(hostAssemblies).Where(typeof(ISettings).IsAssignableFrom))
                services.AddScoped(settingsType, sp => sp.GetRequiredService<ISettingService>().LoadSetting(settingsType));

            foreach (var startup in Startups(pluginAssemblies))
                startup.ConfigureServices(services, builder.Configuration);

            foreach (var consumer in Classes(pluginAssemblies))
                foreach (var consumerInterface in consumer.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumerInterface, consumer);

            var profiles = Classes(pluginAssemblies).Where(typeof(IOrderedMapperProfile).IsAssignableFrom)
                .Select(t => (Profile)Activator.CreateInstance(t)).OrderBy(p => ((IOrderedMapperProfile)p).Order).ToList();
            AutoMapperConfiguration.Init(new MapperConfiguration(config => profiles.ForEach(config.AddProfile)));

            var mvc = services.AddControllersWithViews().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
            foreach (var assembly in pluginAssemblies)
                mvc.AddApplicationPart(assembly);
            services.AddFluentValidationAutoValidation();
        }

        private static IEnumerable<INopStartup> Startups(IEnumerable<Assembly> assemblies) => Classes(assemblies)
            .Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order);

        /// <summary>Runs a start-up task in its own scope, with EngineContext resolving from that scope.</summary>
        public static async Task RunInScopeAsync(this IServiceProvider services, Func<IServiceProvider, Task> task)
        {
            await using var scope = services.CreateAsyncScope();
            var previous = NopEngine.TaskScope;
            NopEngine.TaskScope = scope.ServiceProvider;
            try { await task(scope.ServiceProvider); }
            finally { NopEngine.TaskScope = previous; }
        }

        /// <summary>Creates the host's missing tables, runs firstStart on an empty store, updates installed plug-ins and maps the routes.</summary>
        public static async Task StartNopHostAsync(this WebApplication app, Func<IServiceProvider, Task> firstStart)
        {
            await app.Services.RunInScopeAsync(async services =>
            {
                var dataConnection = services.GetRequiredService<NopDataConnection>();
                var createTable = typeof(DataExtensions).GetMethods().First(m => m.Name == nameof(DataExtensions.CreateTable)
                    && m.GetParameters().Last().ParameterType == typeof(CreateTableOptions));
                var options = new CreateTableOptions(TableOptions: TableOptions.CreateIfNotExists);
                foreach (var entityType in Classes([typeof(BaseEntity).Assembly]).Where(typeof(BaseEntity).IsAssignableFrom))
                    createTable.MakeGenericMethod(entityType).Invoke(null, [dataConnection, options]);

                if (!dataConnection.GetTable<Core.Domain.Stores.Store>().Any())
                    await firstStart(services);
                await services.GetRequiredService<IPluginService>().UpdatePluginsAsync();
            });

            app.UseRouting();
            app.MapControllerRoute("admin", "Admin/{controller=Home}/{action=Index}/{id?}");
            var pluginAssemblies = app.Services.GetRequiredService<IList<PluginDescriptor>>().Select(d => d.PluginType.Assembly);
            foreach (var startup in Startups(pluginAssemblies))
                startup.Configure(app);
        }
    }
}
