/*
 * Enforces uniqueness on entity properties before saves, builds organisation filters, saves system
 * parameters and tracks whether code-rule serial numbers are in use. CheckUnique reads
 * CUniqueAttribute from each property, groups entities by ORG_ID and sends batches of up to 100 ID
 * and value conditions to DoCheckUnique, which checks stored rows first and then the save itself.
 * UpdateSerialUsedStatus turns CodeRuleAttribute properties into UpdateCodeSerialInfo entries
 * through UpdateSerialUsedStatusSql, adding them to a list the caller owns.
 * ExecuteUpdateSerialInfos then applies that list to T_PF_CODE_RULE_SERIAL rows in one update.
 * SaveSysParams sorts parameter rows into adds, updates and deletes by matching their IDs against
 * stored rows.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// Returns the full predicate, and also the organisation part alone through orgExpression.
        /// Both start as t =&gt; true. With IgnoreOrgRule set but no OrgId, it returns null while
        /// orgExpression stays t =&gt; true, so callers must handle a null result.
        /// </summary>
        private Expression<Func<T, bool>> GetPermissionExpression<T>(BaseFilter filter, out Expression<Func<T, bool>> orgExpression) where T : MesEntityBase, new()
        {
            Expression <Func<T, bool>> expression = t => true;

            orgExpression = t => true;

            if (filter.IgnoreOrgRule)
            {
                if (!filter.OrgId.HasValue) return null;

                expression = t => t.ORG_ID == filter.OrgId;

                orgExpression = orgExpression.And(t => t.ORG_ID == filter.OrgId);
            }
            else
            {
                // The session's root organisation wins over filter.OrgId, and the session OrgId is
                // used only when both are null. Without a session and without filter.OrgId the
                // value is null.
                var curUserOrgId = NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.RootOrgId ?? (filter.OrgId ?? NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.OrgId);

                // The OR chain starts from false, so only the listed organisations match. Example:
                // OrgRule {A, B} and current organisation C gives ORG_ID == A || B || C. With no
                // rules and no current organisation the predicate matches nothing.
                Expression<Func<T, bool>> tempExpression = t => false;
                if (filter.OrgRule.Any()) foreach (var s in filter.OrgRule) tempExpression = tempExpression.Or(t => t.ORG_ID == s);
                if (curUserOrgId.HasValue) tempExpression = tempExpression.Or(t => t.ORG_ID == curUserOrgId);

                // In this branch both outputs end up holding the same organisation condition.
                expression = expression.And(tempExpression);

                orgExpression = orgExpression.And(tempExpression);
            }

            return expression;
        }

        /// <summary>
        /// Passes no deleted rows, so every stored row can clash.
        /// </summary>
        private void CheckUnique<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            CheckUnique(entities, null);
        }

        private void CheckUnique<T>(IEnumerable<T> entities, IEnumerable<T> deleteEntities) where T : MesEntityBase, new()
        {
            // Empty or null input returns before any reflection or query.
            if (entities == null || !entities.Any()) return;

            var delIds = new List<Guid>();

            // Holds the IDs of rows removed in the same save. DoCheckUnique ignores stored matches
            // that have these IDs.
            if (deleteEntities != null && deleteEntities.Any()) delIds = deleteEntities.Select(i => i.ID).ToList();

            var type = typeof(T);

            var properties = type.GetProperties();

            foreach (var item in properties)
            {
                CUniqueAttribute cUniqueAttr = null;
                var attrs = item.GetCustomAttributes(typeof(CUniqueAttribute), true);
                // Only a property with exactly one CUniqueAttribute is checked. All other
                // properties are skipped.
                if (attrs.Length == 1) cUniqueAttr = (CUniqueAttribute)attrs[0];
                if (cUniqueAttr == null) { continue; }

                // Entities are grouped by organisation so each query can be limited to one ORG_ID
                // when the attribute asks for it.
                var orgGroups = entities.GroupBy(t => t.ORG_ID).ToList();

                foreach (var orgGroup in orgGroups)
                {
                    var filter = new BaseFilter();
                    var group = new FilterGroup(false);

                    var orgId = orgGroup.Key;

                    var orgEntities = orgGroup.ToList();

                    // checkSelf is true only when the organisation group has more than one entity,
                    // since a single entity cannot clash with itself.
                    var checkSelf = orgEntities.Count() != 1;

                    var i = 0;

                    foreach (var temp in orgEntities)
                    {
                        var idProp = type.GetProperty("ID");

                        // An entity with no ID property or a null ID adds no rule and does not
                        // count toward the batch size.
                        if (idProp == null) continue;

                        var idValue = idProp.GetValue(temp, null);

                        if (idValue == null) continue;

                        // A null group key is replaced by the first non-null ORG_ID read by name
                        // through T's property. The replacement then holds for the rest of the
                        // group.
                        if (orgId == null)
                        {
                            var orgIdProp = type.GetProperty("ORG_ID");

                            if (orgIdProp == null) continue;

                            var tempOrgId = orgIdProp.GetValue(temp, null);

                            if (tempOrgId != null) orgId = (Guid?)tempOrgId;
                        }

                        var rule = new FilterGroup();

                        var val = item.GetValue(temp, null);

                        // A null or empty value is checked only when IsCheckEmpty is set.
                        if (val == null || string.IsNullOrEmpty(val.ToString()))
                        {
                            if (!cUniqueAttr.IsCheckEmpty) continue;
                        }

                        // Each rule pairs "ID differs" with "property equals the value", so an
                        // entity never clashes with its own stored row.
                        rule.Rules.Add(new FilterRule("ID", idValue, FilterOperate.NotEqual));

                        rule.Rules.Add(new FilterRule(item.Name, val, FilterOperate.Equal));

                        group.Groups.Add(rule);

                        ++i;
                        // Every 100 counted entities the batch is flushed to DoCheckUnique and a
                        // new filter starts, which keeps each query bounded. For example, 250
                        // entities run as 100, 100 and then 50 through the block below.
                        if (i >= 100)
                        {
                            filter.FilterGroup.Groups.Add(group);

                            DoCheckUnique(item, cUniqueAttr, filter, checkSelf, orgId, orgEntities, entities, delIds);

                            filter = new BaseFilter();

                            group = new FilterGroup(false);
                            i = 0;
                        }
                    }

                    // Sends whatever remains after the last full batch of 100.
                    if (group.Groups.Any())
                    {
                        filter.FilterGroup.Groups.Add(group);

                        DoCheckUnique(item, cUniqueAttr, filter, checkSelf, orgId, orgEntities, entities, delIds);
                    }
                }
            }
        }

        private void DoCheckUnique<T>(PropertyInfo item, CUniqueAttribute cUniqueAttr, BaseFilter filter, bool checkSelf, Guid? orgId, IEnumerable<T> temps, IEnumerable<T> entities, List<Guid> delIds) where T : MesEntityBase, new()
        {
            // A stored row of another ID with one of the values clashes, within the organisation
            // when the attribute checks by organisation. Rows deleted in the same save do not.
            filter.IsNoTranking = true;
            // Org and data rules are switched off so rows of any organisation are seen. The ORG_ID
            // rule below puts back the organisation scope only when IsCheckOrg is set.
            filter.IgnoreOrgRule = true;
            filter.IgnoreDataRule = true;
            if (cUniqueAttr.IsCheckOrg)
                filter.FilterGroup.Rules.Add(new FilterRule("ORG_ID", orgId, FilterOperate.Equal));
            // The first stored match whose ID is not being deleted counts as the clash.
            var exist = GetEntities<T>(null, filter).FirstOrDefault(t => !delIds.Contains(t.ID));
            // A stored null value becomes an empty string, so a clash still throws.
            object value = exist == null ? null : item.GetValue(exist, null) ?? string.Empty;

            // Two entities of the same save with one value clash too.
            if (exist == null && checkSelf)
            {
                // Values are compared as strings. The check covers this organisation's entities
                // when IsCheckOrg is set, and the whole save otherwise. Example: values "A", "B",
                // "A" give the group "A" with two members, so "A" is reported. Empty keys count
                // only with IsCheckEmpty.
                value = (cUniqueAttr.IsCheckOrg ? temps : entities)
                    .GroupBy(t => LibUtils.ToString(item.GetValue(t, null)))
                    .FirstOrDefault(g => g.Count() > 1 && (cUniqueAttr.IsCheckEmpty || g.Key.Length > 0))?.Key;
            }

            // The message uses the attribute's DisplayName, or the property name when it is empty,
            // together with the clashing value.
            if (value != null)
                throw new Exception("字段【" + (string.IsNullOrEmpty(cUniqueAttr.DisplayName) ? item.Name : cUniqueAttr.DisplayName) + "】的值[" + value + "]已存在");
        }

        /// <summary>
		/// 保存系统参数实体DOModel
		/// </summary>
		/// <param name="pfParams">系统参数实体DOModel</param>
        private void SaveSysParams(List<T_PF_PARAM> pfParams)
        {
            if (pfParams == null || !pfParams.Any()) return;

            var ids = pfParams.Select(t => t.ID).ToList();

            // A single query loads every stored row whose ID is among the incoming IDs.
            var existing = UnitOfWork.GetEntities<T_PF_PARAM>(t => ids.Contains(t.ID)).ToList();

            var updates = new List<T_PF_PARAM>();

            var deletes = new List<T_PF_PARAM>();

            var adds = new List<T_PF_PARAM>();

            foreach (var item in pfParams)
            {
                var old = existing.FirstOrDefault(t => t.ID == item.ID);

                if (old != null)
                {
                    // A row flagged VIR_IS_DELETED removes its stored copy. A flagged row with no
                    // stored copy is dropped.
                    if (item.VIR_IS_DELETED)
                    {
                        deletes.Add(old);
                        continue;
                    }
                    // Only ENTITY_ID, CODE and VALUE are copied onto the stored row. Its other
                    // columns keep their stored values.
                    old.ENTITY_ID = item.ENTITY_ID;
                    old.CODE = item.CODE;
                    old.VALUE = item.VALUE;
                    updates.Add(old);
                }
                else
                {
                    if (!item.VIR_IS_DELETED)
                        adds.Add(item);
                }
            }

            // Adds run first, then updates, then deletes.
            if (adds.Any()) UnitOfWork.AddEntities(adds);

            if (updates.Any()) UnitOfWork.UpdateEntities(updates);

            if (deletes.Any()) UnitOfWork.DeleteEntities(deletes);
        }

        /// <summary>
        /// 更新编码流水码使用状态T_PF_CODE_RULE_SERIAL
        /// </summary>
        /// <param name="entities">业务实体</param>
        /// <param name="updateType">更新类型 0：新增；1：更新；2:删除</param>
        /// <param name="updateSerialInfos">更新状态参数</param>
        private void UpdateSerialUsedStatus<T>(IEnumerable<T> entities, int updateType, List<UpdateCodeSerialInfo> updateSerialInfos) where T : MesEntityBase, new()
        {
            // updateType 0 claims serials, 2 releases them and 1 compares old and new values. Any
            // other value reaches the update branch with no stored rows loaded, so it records
            // nothing.
            if (entities == null || !entities.Any()) return;

            var type = typeof(T);

            bool checkSelf = entities.Count() != 1;

            List<T> exists = null;

            // Stored rows are loaded only for updates, where old and new serials must be compared.
            // They are read untracked, so the caller's entities can still be attached for the update.
            if (updateType == 1)
            {
                var ids = entities.Select(t => t.ID).ToList();

                exists = UnitOfWork.GetEntities<T>(t => ids.Contains(t.ID), null, false).ToList();
            }

            var properties = type.GetProperties();

            foreach (var item in properties)
            {
                CodeRuleAttribute codeRuleAttr = null;
                var attrs = item.GetCustomAttributes(typeof(CodeRuleAttribute), true);
                if (attrs.Length == 1) codeRuleAttr = (CodeRuleAttribute)attrs[0];
                if (codeRuleAttr == null) { continue; }

                // The label comes from CUniqueAttribute.DisplayName, else from
                // DescriptionAttribute, else stays empty. It is used in the "already in use"
                // message.
                var displayName = string.Empty;

                var attrs1 = item.GetCustomAttributes(typeof(CUniqueAttribute), true);
                if (attrs1 != null && attrs1.Any())
                {
                    var cUniqueAttr = (CUniqueAttribute)attrs1[0];

                    if (!string.IsNullOrWhiteSpace(cUniqueAttr.DisplayName)) displayName = "字段【" + cUniqueAttr.DisplayName + "】";
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    attrs1 = item.GetCustomAttributes(typeof(DescriptionAttribute), true);
                    if (attrs1 != null && attrs1.Any())
                    {
                        var cDescAttr = (DescriptionAttribute)attrs1[0];

                        displayName = "字段【" + cDescAttr.Description + "】";
                    }
                }

                foreach (var entity in entities)
                {
                    var val = item.GetValue(entity, null);

                    // An add records the value as used and a delete records it as free. Null or
                    // empty values are skipped.
                    if (updateType == 0 || updateType == 2)
                    {
                        if (val == null) continue;

                        var code = val.ToString();

                        if (string.IsNullOrEmpty(code)) continue;

                        UpdateSerialUsedStatusSql(updateSerialInfos, codeRuleAttr, displayName, code, updateType == 0);
                    }
                    else
                    {
                        // An entity with no stored row records nothing.
                        var old = exists != null ? exists.FirstOrDefault(t => t.ID == entity.ID) : default(T);

                        if (old != null)
                        {
                            var oldVal = item.GetValue(old, null);

                            var newValStr = val == null ? string.Empty : val.ToString();

                            var oldValStr = oldVal == null ? string.Empty : oldVal.ToString();

                            // The comparison ignores case, so "ab01" to "AB01" records nothing.
                            // Changing "S001" to "S002" frees S001 and then claims S002.
                            if (string.Compare(newValStr, oldValStr, true) != 0)
                            {
                                if (!string.IsNullOrEmpty(oldValStr)) UpdateSerialUsedStatusSql(updateSerialInfos, codeRuleAttr, displayName, oldValStr, false);

                                if (!string.IsNullOrEmpty(newValStr)) UpdateSerialUsedStatusSql(updateSerialInfos, codeRuleAttr, displayName, newValStr, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 执行更新编码流水码使用状态List<UpdateCodeSerialInfo>
        /// </summary>
        /// <param name="updateSerialInfos">更新编码流水码使用状态值列表</param>
        private void ExecuteUpdateSerialInfos(List<UpdateCodeSerialInfo> updateSerialInfos)
        {
            if (updateSerialInfos != null && updateSerialInfos.Any())
            {
                var types = updateSerialInfos.SelectMany(t => t.CodeTypes).Distinct().ToList();

                var serials = updateSerialInfos.Select(t => t.Serial).Distinct().ToList();

                var codeSerials = UnitOfWork.GetEntities<T_PF_CODE_RULE_SERIAL>(t => types.Contains(t.CODE_TYPE) && serials.Contains(t.SERIAL)).ToList();

                var updates = new List<T_PF_CODE_RULE_SERIAL>();

                // Formatting and parsing the time drops fractions of a second.
                var nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                foreach (var item in updateSerialInfos)
                {
                    var existing = codeSerials.Where(t => item.CodeTypes.Contains(t.CODE_TYPE) && t.SERIAL == item.Serial).ToList();

                    if (existing != null && existing.Any())
                    {
                        existing.ForEach(t =>
                        {
                            // STATUS 2 means in use, because that is what a claim sets. Claiming a
                            // row that is already in use when IsCheckState is set throws before
                            // UpdateEntities runs.
                            if (t.STATUS == 2 && item.IsUsed && item.IsCheckState) throw new Exception((string.IsNullOrEmpty(item.DisplayCodeName) ? "编号" : item.DisplayCodeName) + t.SERIAL + "已被其他用户使用，请稍后重试");

                            // A release sets STATUS to 0 and clears USE_TIME. Every change raises
                            // ROW_VERSION and stamps MODIFY_TIME.
                            t.STATUS = item.IsUsed ? 2 : 0;
                            t.USE_TIME = item.IsUsed ? item.Time : null;
                            t.ROW_VERSION++;
                            t.MODIFY_TIME = nowTime;
                        });

                        // When several entries touch the same row, they apply in list order and
                        // the last one decides its status.
                        updates.AddRange(existing);
                    }
                }

                if (updates.Any()) UnitOfWork.UpdateEntities(updates);
            }
        }

        /// <summary>
        /// 更新编码流水码使用状态集合
        /// </summary>
        /// <param name="updateSerialInfos">更新状态参数列表</param>
        /// <param name="codeRuleAttr">编码规则属性</param>
        /// <param name="displayName">业务实体字段中文描述</param>
        /// <param name="code">编号</param>
        /// <param name="isUsed">使用状态</param>
        private void UpdateSerialUsedStatusSql(List<UpdateCodeSerialInfo> updateSerialInfos, CodeRuleAttribute codeRuleAttr, string displayName, string code, bool isUsed)
        {
            // No entry is recorded when the attribute lists no code types.
            if (codeRuleAttr != null && codeRuleAttr.CodeRuleTypes != null && codeRuleAttr.CodeRuleTypes.Any())
            {
                var sql = new UpdateCodeSerialInfo();

                sql.Serial = code;

                sql.CodeTypes.AddRange(codeRuleAttr.CodeRuleTypes);

                sql.IsUsed = isUsed;

                // The time is truncated to whole seconds and becomes USE_TIME when the serial is
                // claimed.
                sql.Time = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                sql.DisplayCodeName = displayName;

                sql.IsCheckState = codeRuleAttr.IsCheckState;

                // Only appends the entry. Nothing is written until ExecuteUpdateSerialInfos runs.
                updateSerialInfos.Add(sql);
            }
        }
    }
}
