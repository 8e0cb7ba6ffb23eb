// Stand-in for the host platform's core types (Nop.Core): entities, paging, caching, events, the engine and
// the web helpers. Written from what the plug-in and the example call; it is not the platform itself.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// The platform's paged list also has TotalPages, HasPreviousPage and HasNextPage, which this
    /// stub lacks.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            PageIndex = pageIndex;
            PageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            AddRange(totalCount.HasValue ? source : source.Skip(pageIndex * PageSize).Take(PageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Language> GetWorkingLanguageAsync();
    }

    /// <summary>The request's customer: the one named by the "customerId" query value, else the administrator.</summary>
    public class WorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customers,
        IRepository<CustomerRole> roles, IRepository<CustomerCustomerRoleMapping> mappings, IRepository<Language> languages) : IWorkContext
    {
        /// <summary>
        /// This stub never creates a guest and falls back to the lowest-Id administrator. The
        /// platform instead identifies the customer from the signed-in user or a guest cookie.
        /// </summary>
        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (int.TryParse(httpContextAccessor.HttpContext?.Request.Query["customerId"], out var id)
                && await customers.GetByIdAsync(id) is { } customer)
                return customer;

            var admins = from m in mappings.Table
                         join r in roles.Table on m.CustomerRoleId equals r.Id
                         where r.SystemName == NopCustomerDefaults.AdministratorsRoleName
                         select m.CustomerId;
            var adminId = admins.OrderBy(x => x).FirstOrDefault();
            return await customers.GetByIdAsync(adminId);
        }

        /// <summary>
        /// The lowest-Id language is taken, or an unsaved one with Id 1 when the table is empty,
        /// rather than the customer's or store's choice.
        /// </summary>
        public async Task<Language> GetWorkingLanguageAsync() => languages.Table.OrderBy(l => l.Id).FirstOrDefault() ?? new Language { Id = 1 };
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    public class StoreContext(IRepository<Store> stores) : IStoreContext
    {
        /// <summary>
        /// The lowest-Id store, or a new empty Store, is used here, where the platform matches the
        /// request's host.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(stores.Table.OrderBy(s => s.Id).FirstOrDefault() ?? new Store());
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey(string key, params string[] prefixes)
    {
        public string Key { get; } = key;
        public IReadOnlyList<string> Prefixes { get; } = prefixes;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>An in-memory cache; a key is the key's text formatted with the values it was prepared with.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.ToArray());

        /// <summary>
        /// Entries here never expire, unlike the platform's cache, which keeps an item only for its
        /// key's cache time.
        /// </summary>
        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var value))
                return (T)value;

            var result = await acquire();
            _items[key.Key] = result;
            return result;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = string.Format(prefix, prefixParameters);
            foreach (var key in _items.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public static class EventPublisherExtensions
    {
        public static Task EntityInsertedAsync<T>(this IEventPublisher eventPublisher, T entity) where T : BaseEntity =>
            eventPublisher.PublishAsync(new EntityInsertedEvent<T>(entity));

        public static Task EntityUpdatedAsync<T>(this IEventPublisher eventPublisher, T entity) where T : BaseEntity =>
            eventPublisher.PublishAsync(new EntityUpdatedEvent<T>(entity));

        public static Task EntityDeletedAsync<T>(this IEventPublisher eventPublisher, T entity) where T : BaseEntity =>
            eventPublisher.PublishAsync(new EntityDeletedEvent<T>(entity));
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
    }

    /// <summary>Resolves from the current request's scope, or from the scope that a start-up task opened.</summary>
    public class NopEngine : IEngine
    {
        private static readonly AsyncLocal<IServiceProvider> _taskScope = new();
        private static readonly HttpContextAccessor _httpContextAccessor = new();

        public static IServiceProvider TaskScope { get => _taskScope.Value; set => _taskScope.Value = value; }

        /// <summary>
        /// With neither a request nor a task scope this throws, where the platform's engine falls
        /// back to its root service provider.
        /// </summary>
        private static IServiceProvider Provider => _httpContextAccessor.HttpContext?.RequestServices ?? _taskScope.Value
            ?? throw new InvalidOperationException("No request or task scope to resolve from");

        public T Resolve<T>() where T : class => Provider.GetRequiredService<T>();

        public object Resolve(Type type) => Provider.GetRequiredService(type);
    }

    public static class EngineContext
    {
        public static IEngine Current { get; } = new NopEngine();
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static AutoMapper.IMapper Mapper { get; private set; }

        public static void Init(AutoMapper.MapperConfiguration config) => Mapper = config.CreateMapper();
    }
}
