/*
 * Exposes T_PF_CODE_RULE_SERIAL over HTTP at api/CodeRuleSerial/{action}. Each action hands its
 * input straight to an inherited Wit* method of NORNEZAApiController and returns that method's
 * JsonActionResult or PagedActionResult. The query actions pass null as their first argument.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;

namespace Example.Controllers
{
    /// <summary>
    /// 编码规则流水号：普通实体的接口
    /// </summary>
    [Route("api/[controller]/[action]")]
    [RootOrg]
    [Log]
    public class CodeRuleSerialController : NORNEZAApiController<T_PF_CODE_RULE_SERIAL>
    {
        /// <summary>
        /// For example, GET api/CodeRuleSerial/Get?id=... returns one entity by id.
        /// </summary>
        [HttpGet]
        public JsonActionResult<T_PF_CODE_RULE_SERIAL> Get(string id) => WitEntity(id);

        [HttpPost]
        public JsonActionResult<IEnumerable<T_PF_CODE_RULE_SERIAL>> Entities([FromBody] BaseFilter filter) => WitEntities(null, filter);

        [HttpPost]
        public JsonActionResult<IEnumerable<T_PF_CODE_RULE_SERIAL>> OrderEntities([FromBody] BaseFilter filter) => WitOrderEntities(null, filter);

        /// <summary>
        /// Takes a BasePageFilter, and its result carries the TotalCount that ApiHelper reads.
        /// </summary>
        [HttpPost]
        public PagedActionResult<T_PF_CODE_RULE_SERIAL> Paged([FromBody] BasePageFilter filter) => WitOrderPaged(null, filter);

        [HttpPost]
        public JsonActionResult<bool> Add([FromBody] T_PF_CODE_RULE_SERIAL entity) => WitAdd(entity);

        [HttpPost]
        public JsonActionResult<bool> Update([FromBody] T_PF_CODE_RULE_SERIAL entity) => WitUpdate(entity);

        /// <summary>
        /// fields is comma-separated, so "?fields=A,B" gives ["A", "B"]. A request without fields
        /// fails at Split before WitUpdate runs.
        /// </summary>
        [HttpPost]
        public JsonActionResult<bool> UpdateFields([FromBody] T_PF_CODE_RULE_SERIAL entity, [FromQuery] string fields) => WitUpdate(entity, fields.Split(','));

        [HttpGet]
        public JsonActionResult<bool> Delete(string id) => WitDelete(id);

        [HttpGet]
        public JsonActionResult<bool> RealDelete(string id) => WitRealDelete(id);

        /// <summary>
        /// ids is passed on as one string.
        /// </summary>
        [HttpGet]
        public JsonActionResult<bool> BatchDelete(string ids) => WitBatchDelete(ids);

        [HttpPost]
        public JsonActionResult<bool> BatchAdd([FromBody] List<T_PF_CODE_RULE_SERIAL> entities) => WitBantchAdd(entities);

        /// <summary>
        /// Counts with the same BaseFilter body that Entities takes.
        /// </summary>
        [HttpPost]
        public JsonActionResult<int> Count([FromBody] BaseFilter filter) => WitCount(null, filter);
    }
}
