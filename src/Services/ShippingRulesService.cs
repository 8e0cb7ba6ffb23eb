using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;

namespace MelveVo.Plugin.Shipping.ShippingRules.Services
{
    /// <summary>
    /// Service
    /// </summary>
    public class ShippingRulesService : IShippingRulesService
    {
        #region Fields
        private readonly IRepository<ShippingRule> _shippingRuleRepository;
        private readonly IRepository<ShippingRuleRequirement> _shippingRuleRequirementRepository;
        private readonly IRepository<ShippingRuleCouponCode> _shippingRuleCouponCodeMapRepository;
        private readonly IRepository<ShippingRuleProduct> _shippingRuleProductMapRepository;
        private readonly IEventPublisher _eventPublisher;


        #endregion

        #region Ctor

        public ShippingRulesService(IRepository<ShippingRule> shippingRuleRepository,
               IRepository<ShippingRuleRequirement> shippingRuleRequirementRepository,
               IRepository<ShippingRuleCouponCode> shippingRuleCouponCodeMapRepository,
               IRepository<ShippingRuleProduct> shippingRuleProductMapRepository,
               IEventPublisher eventPublisher)
        {
            _shippingRuleRepository = shippingRuleRepository;
            _shippingRuleRequirementRepository = shippingRuleRequirementRepository;
            _shippingRuleCouponCodeMapRepository = shippingRuleCouponCodeMapRepository;
            _shippingRuleProductMapRepository = shippingRuleProductMapRepository;
            _eventPublisher = eventPublisher;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets all shipping rules
        /// </summary>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <param name="showHidden">A value indicating whether hidden records should be included</param>
        /// <returns>Paged list of shipping rules</returns>
        public virtual async Task<IPagedList<ShippingRule>> GetAllShippingRulesAsync(int pageIndex = 0, int pageSize = int.MaxValue - 1, bool showHidden = false)
        {
            return await _shippingRuleRepository.GetAllPagedAsync(query =>
            {
                if (!showHidden)
                    query = query.Where(rule => rule.IsActive);

                query = query.OrderBy(rule => rule.Priority).ThenBy(r => r.Id);

                return query;
            }, pageIndex, pageSize);
        }

        /// <summary>
        /// Gets a shipping rule
        /// </summary>
        /// <param name="shippingRuleId">Shipping rule identifier</param>
        /// <returns>Shipping rule</returns>
        public virtual async Task<ShippingRule> GetShippingRuleByIdAsync(int shippingRuleId)
        {
            if (shippingRuleId == 0)
                return null;

            return await _shippingRuleRepository.GetByIdAsync(shippingRuleId);
        }

        /// <summary>
        /// Inserts a shipping rule
        /// </summary>
        /// <param name="shippingRule">Shipping rule</param>
        public virtual async Task InsertShippingRuleAsync(ShippingRule shippingRule)
        {
            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            await _shippingRuleRepository.InsertAsync(shippingRule);

            //event notification
            await _eventPublisher.EntityInsertedAsync(shippingRule);
        }

        /// <summary>
        /// Updates a shipping rule
        /// </summary>
        /// <param name="shippingRule">Shipping rule</param>
        public virtual async Task UpdateShippingRuleAsync(ShippingRule shippingRule)
        {
            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            await _shippingRuleRepository.UpdateAsync(shippingRule);

            //event notification
            await _eventPublisher.EntityUpdatedAsync(shippingRule);
        }

        /// <summary>
        /// Deletes a shipping rule
        /// </summary>
        /// <param name="shippingRule">Shipping rule</param>
        public virtual async Task DeleteShippingRuleAsync(ShippingRule shippingRule)
        {
            if (shippingRule == null)
                throw new ArgumentNullException(nameof(shippingRule));

            await _shippingRuleRepository.DeleteAsync(shippingRule);

            //event notification
            await _eventPublisher.EntityDeletedAsync(shippingRule);
        }

        /// <summary>
        /// Gets shipping rule requirements
        /// </summary>
        /// <param name="shippingRuleId">Shipping rule identifier</param>
        /// <param name="topLevelOnly">A value indicating whether to get requirements for top-level rules (without parent)</param>
        /// <returns>Shipping rule requirements</returns>
        public virtual async Task<IList<ShippingRuleRequirement>> GetRequirementsByShippingRuleIdAsync(int shippingRuleId, bool topLevelOnly = false)
        {
            if (shippingRuleId == 0)
                return new List<ShippingRuleRequirement>();

            var query = _shippingRuleRequirementRepository.Table;

            if (shippingRuleId > 0)
                query = query.Where(requirement => requirement.ShippingRuleId == shippingRuleId);

            if (topLevelOnly)
                query = query.Where(requirement => !requirement.ParentId.HasValue);

            query = query.OrderBy(requirement => requirement.Id);

            return await query.ToListAsync();
        }

        /// <summary>
        /// Gets a shipping rule requirement
        /// </summary>
        /// <param name="shippingRuleRequirementId">Shipping rule requirement identifier</param>
        /// <returns>Shipping rule requirement</returns>
        public virtual async Task<ShippingRuleRequirement> GetShippingRuleRequirementByIdAsync(int shippingRuleRequirementId)
        {
            if (shippingRuleRequirementId == 0)
                return null;

            return await _shippingRuleRequirementRepository.GetByIdAsync(shippingRuleRequirementId);
        }

        /// <summary>
        /// Deletes a shipping rule requirement
        /// </summary>
        /// <param name="shippingRuleRequirement">Shipping rule requirement</param>
        public virtual async Task DeleteShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement)
        {
            if (shippingRuleRequirement == null)
                throw new ArgumentNullException(nameof(shippingRuleRequirement));

            await _shippingRuleRequirementRepository.DeleteAsync(shippingRuleRequirement);

            //event notification
            await _eventPublisher.EntityDeletedAsync(shippingRuleRequirement);
        }

        /// <summary>
        /// Inserts a shipping rule requirement
        /// </summary>
        /// <param name="shippingRuleRequirement">Shipping rule requirement</param>
        public virtual async Task InsertShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement)
        {
            if (shippingRuleRequirement == null)
                throw new ArgumentNullException(nameof(shippingRuleRequirement));

            await _shippingRuleRequirementRepository.InsertAsync(shippingRuleRequirement);

            //event notification
            await _eventPublisher.EntityInsertedAsync(shippingRuleRequirement);
        }

        /// <summary>
        /// Updates a shipping rule requirement
        /// </summary>
        /// <param name="shippingRuleRequirement">Shipping rule requirement</param>
        public virtual async Task UpdateShippingRuleRequirementAsync(ShippingRuleRequirement shippingRuleRequirement)
        {
            if (shippingRuleRequirement == null)
                throw new ArgumentNullException(nameof(shippingRuleRequirement));

            await _shippingRuleRequirementRepository.UpdateAsync(shippingRuleRequirement);

            //event notification
            await _eventPublisher.EntityUpdatedAsync(shippingRuleRequirement);
        }

        /// <summary>
        /// Gets the child shipping rule requirements 
        /// </summary>
        /// <param name="shippingRuleRequirement">Shipping rule requirement</param>
        /// <returns>Shipping rule requirements</returns>
        public virtual async Task<IList<ShippingRuleRequirement>> GetRequirementsByParentAsync(ShippingRuleRequirement shippingRuleRequirement)
        {
            if (shippingRuleRequirement is null)
                throw new ArgumentNullException(nameof(shippingRuleRequirement));

            var query = _shippingRuleRequirementRepository.Table;

            query = query.Where(requirement => requirement.ParentId == shippingRuleRequirement.Id);

            return await query.ToListAsync();
        }


        /// <summary>
        /// Gets shipping rule coupon codes
        /// </summary>
        /// <param name="shippingRuleId">Shipping rule identifier</param>
        /// <returns>Shipping rule coupon codes</returns>
        public virtual async Task<IList<ShippingRuleCouponCode>> GetCouponCodesByShippingRuleIdAsync(int shippingRuleId)
        {
            if (shippingRuleId == 0)
                return new List<ShippingRuleCouponCode>();

            var query = _shippingRuleCouponCodeMapRepository.Table;

            if (shippingRuleId > 0)
                query = query.Where(couponCode => couponCode.ShippingRuleId == shippingRuleId);

            query = query.OrderBy(couponCode => couponCode.Id);

            return await query.ToListAsync();
        }

        /// <summary>
        /// Gets a shipping rule coupon code
        /// </summary>
        /// <param name="shippingRuleCouponCodeId">Shipping rule coupon code identifier</param>
        /// <returns>Shipping rule coupon code</returns>
        public virtual async Task<ShippingRuleCouponCode> GetShippingRuleCouponCodeByIdAsync(int shippingRuleCouponCodeId)
        {
            if (shippingRuleCouponCodeId == 0)
                return null;

            return await _shippingRuleCouponCodeMapRepository.GetByIdAsync(shippingRuleCouponCodeId);
        }

        /// <summary>
        /// Deletes a shipping rule coupon code
        /// </summary>
        /// <param name="shippingRuleCouponCode">Shipping rule coupon code</param>
        public virtual async Task DeleteShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode)
        {
            if (shippingRuleCouponCode == null)
                throw new ArgumentNullException(nameof(shippingRuleCouponCode));

            await _shippingRuleCouponCodeMapRepository.DeleteAsync(shippingRuleCouponCode);

            //event notification
            await _eventPublisher.EntityDeletedAsync(shippingRuleCouponCode);
        }

        /// <summary>
        /// Inserts a shipping rule coupon code
        /// </summary>
        /// <param name="shippingRuleCouponCode">Shipping rule coupon code</param>
        public virtual async Task InsertShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode)
        {
            if (shippingRuleCouponCode == null)
                throw new ArgumentNullException(nameof(shippingRuleCouponCode));

            await _shippingRuleCouponCodeMapRepository.InsertAsync(shippingRuleCouponCode);

            //event notification
            await _eventPublisher.EntityInsertedAsync(shippingRuleCouponCode);
        }

        /// <summary>
        /// Updates a shipping rule coupon code
        /// </summary>
        /// <param name="shippingRuleCouponCode">Shipping rule coupon code</param>
        public virtual async Task UpdateShippingRuleCouponCodeAsync(ShippingRuleCouponCode shippingRuleCouponCode)
        {
            if (shippingRuleCouponCode == null)
                throw new ArgumentNullException(nameof(shippingRuleCouponCode));

            await _shippingRuleCouponCodeMapRepository.UpdateAsync(shippingRuleCouponCode);

            //event notification
            await _eventPublisher.EntityUpdatedAsync(shippingRuleCouponCode);
        }

        /// <summary>
        /// Gets shippingRuleId's product
        /// </summary>
        /// <param name="shippingRuleId">Shipping rule identifier</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>Paged list of shipping rule products</returns>
        public virtual async Task<IPagedList<ShippingRuleProduct>> GetShippingRuleProductsByShippingRuleIdAsync(int shippingRuleId, int pageIndex = 0, int pageSize = int.MaxValue - 1)
        {
            return await _shippingRuleProductMapRepository.GetAllPagedAsync(query =>
            {
                query = query.Where(product => product.ShippingRuleId == shippingRuleId);

                query = query.OrderBy(n => n.Id);

                return query;
            }, pageIndex, pageSize);
        }

        /// <summary>
        /// Gets a shipping rule product
        /// </summary>
        /// <param name="shippingRuleProductId">Shipping rule product identifier</param>
        /// <returns>Shipping rule product</returns>
        public virtual async Task<ShippingRuleProduct> GetShippingRuleProductByIdAsync(int shippingRuleProductId)
        {
            if (shippingRuleProductId == 0)
                return null;

            return await _shippingRuleProductMapRepository.GetByIdAsync(shippingRuleProductId);
        }

        /// <summary>
        /// Delete a ShippingRuleProduct
        /// </summary>
        /// <param name="shippingRuleProduct">Shipping rule product</param>
        public virtual async Task DeleteShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct)
        {
            if (shippingRuleProduct == null)
                throw new ArgumentNullException(nameof(shippingRuleProduct));

            await _shippingRuleProductMapRepository.DeleteAsync(shippingRuleProduct);

            //event notification
            await _eventPublisher.EntityDeletedAsync(shippingRuleProduct);
        }

        /// <summary>
        /// Insert a shippingRuleProduct
        /// </summary>
        /// <param name="shippingRuleProduct">Shipping rule product</param>
        public virtual async Task InsertShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct)
        {
            if (shippingRuleProduct == null)
                throw new ArgumentNullException(nameof(shippingRuleProduct));

            await _shippingRuleProductMapRepository.InsertAsync(shippingRuleProduct);

            //event notification
            await _eventPublisher.EntityInsertedAsync(shippingRuleProduct);
        }

        /// <summary>
        /// Update a shippingRuleProduct
        /// </summary>
        /// <param name="shippingRuleProduct">Shipping rule product</param>
        public virtual async Task UpdateShippingRuleProductAsync(ShippingRuleProduct shippingRuleProduct)
        {
            if (shippingRuleProduct == null)
                throw new ArgumentNullException(nameof(shippingRuleProduct));

            await _shippingRuleProductMapRepository.UpdateAsync(shippingRuleProduct);

            //event notification
            await _eventPublisher.EntityUpdatedAsync(shippingRuleProduct);
        }

        #endregion
    }
}
