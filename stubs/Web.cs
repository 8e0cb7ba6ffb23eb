// Stand-in for the host platform's web framework (Nop.Web.Framework, Nop.Web.Areas.Admin): base controllers,
// filters, base models, grid helpers, model factories, the admin menu and system warning events, mapping.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;

namespace System.Linq
{
    public static class AsyncEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected JsonResult ErrorJson(object errors) => Json(new { error = errors });

        protected async Task<string> RenderPartialViewToStringAsync(string viewName, object model)
        {
            var viewEngine = HttpContext.RequestServices.GetRequiredService<ICompositeViewEngine>();
            var result = viewEngine.GetView(null, viewName, false);
            if (!result.Success)
                result = viewEngine.FindView(ControllerContext, viewName, false);
            ViewData.Model = model;
            await using var writer = new StringWriter();
            await result.View.RenderAsync(new ViewContext(ControllerContext, result.View, ViewData, TempData, writer, new HtmlHelperOptions()));
            return writer.ToString();
        }
    }

    public abstract class BaseAdminController : BaseController
    {
    }

    public static class ModelStateExtensions
    {
        public static object SerializeErrors(this ModelStateDictionary modelState) => modelState.Where(e => e.Value.Errors.Any())
            .ToDictionary(e => e.Key, e => e.Value.Errors.Select(error => error.ErrorMessage).ToArray());
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult() : JsonResult(null)
    {
    }

    public static class SelectListExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Where(v => valuesToExclude?.Contains(Convert.ToInt32(v)) != true))
                values.Add(new SelectListItem(useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString(), Convert.ToInt32(value).ToString()));
            return new SelectList(values, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Answers 403 unless the permission service grants the permission.</summary>
    public class CheckPermissionAttribute(string permissionSystemName) : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await context.HttpContext.RequestServices.GetRequiredService<IPermissionService>().AuthorizeAsync(permissionSystemName))
                context.Result = new StatusCodeResult(403);
        }
    }

    /// <summary>Sets a bool action parameter to whether the posted form holds the named button.</summary>
    public class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context) =>
            context.ActionArguments[actionParameterName] = context.HttpContext.Request.HasFormContentType && context.HttpContext.Request.Form.ContainsKey(formKeyName);
    }

    /// <summary>Selects the action only for a posted form that holds one of the named buttons.</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action) =>
            routeContext.HttpContext.Request.HasFormContentType && submitButtonNames.Any(routeContext.HttpContext.Request.Form.ContainsKey);
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public interface IPagingRequestModel
    {
        int Page { get; }
        int PageSize { get; }
    }

    /// <summary>A grid's request: rows from Start, Length of them; no Length asks for every row.</summary>
    public record BaseSearchModel : BaseNopModel, IPagingRequestModel
    {
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        /// <summary>
        /// A Length of zero or less gives page 1 of int.MaxValue - 1 rows in this stub, unlike
        /// nopCommerce, whose Page divides Start by Length and whose PageSize returns Length as it
        /// is.
        /// </summary>
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length > 0 ? Length : int.MaxValue - 1;

        /// <summary>
        /// The default of 15 is fixed here and Start keeps its value, unlike nopCommerce, where the
        /// parameterless overload reads the grid page size from the admin area settings and setting
        /// a page size also resets Start to 0.
        /// </summary>
        public void SetGridPageSize(int pageSize = 15) => Length = pageSize;
    }

    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }

    public interface IAclSupportedModel
    {
        IList<int> SelectedCustomerRoleIds { get; set; }
        IList<SelectListItem> AvailableCustomerRoles { get; set; }
    }

    public interface IStoreMappingSupportedModel
    {
        IList<int> SelectedStoreIds { get; set; }
        IList<SelectListItem> AvailableStores { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, IPagingRequestModel pagingRequestModel) =>
            new PagedList<T>(list, pagingRequestModel.Page - 1, pagingRequestModel.PageSize);

        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction) where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction().ToList();
            listModel.Draw = searchModel.Draw;
            listModel.RecordsTotal = listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction) where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = await dataFillFunction().ToListAsync();
            return listModel.PrepareToGrid(searchModel, objectList, () => data);
        }
    }
}

namespace Nop.Web.Framework.Factories
{
    public interface IStoreMappingSupportedModelFactory
    {
        Task PrepareModelStoresAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreStoreMappings)
            where TModel : IStoreMappingSupportedModel where TEntity : BaseEntity, IStoreMappingSupported;
    }

    public class StoreMappingSupportedModelFactory(IStoreService storeService, IStoreMappingService storeMappingService) : IStoreMappingSupportedModelFactory
    {
        public async Task PrepareModelStoresAsync<TModel, TEntity>(TModel model, TEntity entity, bool ignoreStoreMappings)
            where TModel : IStoreMappingSupportedModel where TEntity : BaseEntity, IStoreMappingSupported
        {
            if (!ignoreStoreMappings && entity != null)
                model.SelectedStoreIds = (await storeMappingService.GetStoresIdsWithAccessAsync(entity)).ToList();
            foreach (var store in await storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString(), model.SelectedStoreIds.Contains(store.Id)));
        }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; }
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem)
    {
        public Menu.AdminMenuItem RootMenuItem { get; } = rootMenuItem;
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> errorMessage) =>
            rule.WithMessage(errorMessage.GetAwaiter().GetResult());
    }
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    public record ProductModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public bool Published { get; set; }
    }

    public record AddProductToCategorySearchModel : BaseSearchModel
    {
        public string SearchProductName { get; set; }
    }

    public record AddProductToCategoryListModel : BasePagedListModel<ProductModel>
    {
    }

    public record AddProductToCategoryModel : BaseNopModel
    {
        public IList<int> SelectedProductIds { get; set; } = new List<int>();
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Warning, Fail, CopyrightRemovalKey }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IAclSupportedModelFactory
    {
        Task PrepareModelCustomerRolesAsync<TModel, TEntity>(TModel model, TEntity entity)
            where TModel : IAclSupportedModel where TEntity : BaseEntity, IAclSupported;
    }

    public class AclSupportedModelFactory(ICustomerService customerService, IAclService aclService) : IAclSupportedModelFactory
    {
        public async Task PrepareModelCustomerRolesAsync<TModel, TEntity>(TModel model, TEntity entity)
            where TModel : IAclSupportedModel where TEntity : BaseEntity, IAclSupported
        {
            if (entity != null)
                model.SelectedCustomerRoleIds = (await aclService.GetCustomerRoleIdsWithAccessAsync(entity.Id, typeof(TEntity).Name)).ToList();
            foreach (var role in await customerService.GetAllCustomerRolesAsync(true))
                model.AvailableCustomerRoles.Add(new SelectListItem(role.Name, role.Id.ToString(), model.SelectedCustomerRoleIds.Contains(role.Id)));
        }
    }

    public interface ICategoryModelFactory
    {
        Task<AddProductToCategorySearchModel> PrepareAddProductToCategorySearchModelAsync(AddProductToCategorySearchModel searchModel);
        Task<AddProductToCategoryListModel> PrepareAddProductToCategoryListModelAsync(AddProductToCategorySearchModel searchModel);
    }

    public class CategoryModelFactory(IRepository<Product> products) : ICategoryModelFactory
    {
        public Task<AddProductToCategorySearchModel> PrepareAddProductToCategorySearchModelAsync(AddProductToCategorySearchModel searchModel)
        {
            searchModel.SetGridPageSize();
            return Task.FromResult(searchModel);
        }

        public async Task<AddProductToCategoryListModel> PrepareAddProductToCategoryListModelAsync(AddProductToCategorySearchModel searchModel)
        {
            var name = searchModel.SearchProductName ?? "";
            // Only a substring of the product name is matched here, with results sorted by name,
            // unlike nopCommerce, which searches through its product service with further filters
            // such as category, manufacturer, store, vendor and product type.
            var found = await products.GetAllPagedAsync(q => q.Where(p => p.Name.Contains(name)).OrderBy(p => p.Name), searchModel.Page - 1, searchModel.PageSize);
            return new AddProductToCategoryListModel().PrepareToGrid(searchModel, found,
                () => found.Select(p => new ProductModel { Id = p.Id, Name = p.Name, Sku = p.Sku, Published = p.Published }));
        }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : BaseNopEntityModel => AutoMapperConfiguration.Mapper.Map<TModel>(entity);

        public static TEntity ToEntity<TEntity>(this BaseNopEntityModel model) where TEntity : BaseEntity => AutoMapperConfiguration.Mapper.Map<TEntity>(model);

        public static TEntity ToEntity<TEntity, TModel>(this TModel model, TEntity entity) where TEntity : BaseEntity where TModel : BaseNopEntityModel =>
            AutoMapperConfiguration.Mapper.Map(model, entity);
    }
}
