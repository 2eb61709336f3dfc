/*
 * Exposes the tree entity T_FM_ORGANIZATION at api/Organization/{action} through
 * NORNEZATreeApiController. It has the same actions as CodeRuleSerialController, plus Tree, which
 * returns TreeNode items. UpdateFields here runs UpdateEntity inside SafeExecute instead of
 * calling WitUpdate. The other actions delegate straight to inherited Wit* methods.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;

namespace Example.Controllers
{
    /// <summary>
    /// 组织：树形实体的接口
    /// </summary>
    [Route("api/[controller]/[action]")]
    [RootOrg]
    [Log]
    public class OrganizationController : NORNEZATreeApiController<T_FM_ORGANIZATION>
    {
        [HttpGet]
        public JsonActionResult<T_FM_ORGANIZATION> Get(string id) => WitEntity(id);

        [HttpPost]
        public JsonActionResult<IEnumerable<T_FM_ORGANIZATION>> Entities([FromBody] BaseFilter filter) => WitEntities(null, filter);

        [HttpPost]
        public JsonActionResult<IEnumerable<T_FM_ORGANIZATION>> OrderEntities([FromBody] BaseFilter filter) => WitOrderEntities(null, filter);

        /// <summary>
        /// Paged result with TotalCount, from a BasePageFilter body.
        /// </summary>
        [HttpPost]
        public PagedActionResult<T_FM_ORGANIZATION> Paged([FromBody] BasePageFilter filter) => WitOrderPaged(null, filter);

        [HttpPost]
        public JsonActionResult<bool> Add([FromBody] T_FM_ORGANIZATION entity) => WitAdd(entity);

        [HttpPost]
        public JsonActionResult<bool> Update([FromBody] T_FM_ORGANIZATION entity) => WitUpdate(entity);

        /// <summary>
        /// "?fields=A,B" becomes ["A", "B"]. A missing fields value fails at Split, which runs
        /// inside the SafeExecute lambda.
        /// </summary>
        [HttpPost]
        public JsonActionResult<bool> UpdateFields([FromBody] T_FM_ORGANIZATION entity, [FromQuery] string fields) => SafeExecute(() => UpdateEntity(entity, fields.Split(',')));

        [HttpGet]
        public JsonActionResult<bool> Delete(string id) => WitDelete(id);

        [HttpGet]
        public JsonActionResult<bool> RealDelete(string id) => WitRealDelete(id);

        /// <summary>
        /// ids reaches WitBatchDelete as one unsplit string.
        /// </summary>
        [HttpGet]
        public JsonActionResult<bool> BatchDelete(string ids) => WitBatchDelete(ids);

        [HttpPost]
        public JsonActionResult<bool> BatchAdd([FromBody] List<T_FM_ORGANIZATION> entities) => WitBantchAdd(entities);

        [HttpPost]
        public JsonActionResult<int> Count([FromBody] BaseFilter filter) => WitCount(null, filter);

        /// <summary>
        /// Takes the same BaseFilter as Entities and returns the matches as TreeNode items.
        /// </summary>
        [HttpPost]
        public JsonActionResult<IEnumerable<TreeNode<T_FM_ORGANIZATION>>> Tree([FromBody] BaseFilter filter) => WitTreeOrderEntities(null, filter);
    }
}
