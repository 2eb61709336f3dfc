/*
 * Provides the repository's write operations for MesEntityBase entities: insert, partial or full
 * update, delete, and an insert-or-update save. The ByTenant methods open their own EfDbContext
 * from a tenant connection string and save at once. The other methods queue their changes on the
 * shared UnitOfWork and call SaveChanges only when isSave is true, so a caller can commit several
 * tables together. Before changes are queued, the methods stamp audit times and user ids, may
 * replace ORG_ID with the session's root org, fill acronym fields, and record serial-code and
 * system-parameter changes. These are applied alongside the entity changes, and Redis entries are
 * cleared or set around the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Core.Internal;
using NORNEZA.Infrastructure.Utility;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// 删除实体(支持租户)
        /// </summary>
        public void DeleteEntitiesByTenant<T>(IEnumerable<T> entities, string tenant) where T : MesEntityBase, new()
        {
            // An empty or null batch returns before any connection string is resolved.
            if (entities == null || !entities.Any()) return;

            // Only a non-empty tenant reaches the database; with an empty tenant the method ends
            // in the exception in the else branch below.
            string connStr = "";
            if (string.IsNullOrEmpty(tenant))
                connStr = ConfigurationManager.ConnectionStrings["default"];
            else
                connStr = TenantInfoMiddleware.GetDbConn(tenant); //连接字符串

            //删除实体
            if (!string.IsNullOrEmpty(tenant))
            {
                // A tenant whose connection string cannot be resolved fails here, before any cache
                // entry is touched.
                if (string.IsNullOrEmpty(connStr))
                    throw new Exception("无法获取数据库连接");

                try
                {
                    // Cached entries are removed before the delete, but they are marked deleted in
                    // Redis (the loop after the catch) only when SaveChanges succeeds, because an
                    // exception skips that loop.
                    DelRedis(entities);

                    using EfDbContext db = new EfDbContext(connStr);
                    db.DeleteEntities<T>(entities);
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    // A failure whose message contains "约束" (constraint) is turned into a message
                    // saying the data is in use; any other exception is rethrown.
                    if (ex.Message?.IndexOf("约束", StringComparison.OrdinalIgnoreCase) > -1)
                        throw new Exception("存在资料已被用，不允许执行此操作");
                    else
                        throw ex;
                }

                foreach (var en in entities)
                    SetRedis(en, RedisHanddle.Delete);
            }
            else
            {
                throw new Exception("数据库连接不能为空");
            }
        }

        /// <summary>
        /// 添加实体(支持租户)
        /// </summary>
        public void AddEntitiesByTenant<T>(IEnumerable<T> entities, string tenant) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any()) return;

            // Without a session, userId stays null and the creator and modifier ids keep whatever
            // the caller set.
            Guid? userId = AppContext.CurrentSession == null ? null : AppContext.CurrentSession.UserID;
            var type = typeof(T);
            var rootOrgReplace = false;
            // ORG_ID is replaced only when the session has a root org and the entity type carries
            // RootOrgAttribute; both must hold.
            if (AppContext.CurrentSession?.RootOrgId != null)
            {
                if (type.GetAttribute<RootOrgAttribute>() != null)
                {
                    rootOrgReplace = true;
                }
            }
            // Formatting and re-parsing drops the sub-second part, e.g. 10:15:30.789 becomes
            // 10:15:30, so every entity in the batch gets the same whole-second stamp.
            DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));   //当前时间

            // This ForEach comes from Castle.Core.Internal and runs the lambda on every entity in
            // place; creation and modification times are set equal for new rows.
            entities.ForEach(i =>
            {
                i.CREATE_TIME = nowTime;
                i.MODIFY_TIME = nowTime;
                if (userId != null)
                {
                    i.CREATER_ID = userId;
                    i.MODIFIER_ID = userId;
                }
                if (rootOrgReplace)
                {
                    i.ORG_ID = AppContext.CurrentSession.RootOrgId;
                }
            });

            // Acronym fields are filled after the audit stamps and before the insert, so they are
            // part of the row written below.
            this.FillAcronymFieldData<T>(entities);
            #region 获取编码规则
            List<UpdateCodeSerialInfo> codeInfos = new List<UpdateCodeSerialInfo>();
            #endregion
            string connStr = "";
            if (string.IsNullOrEmpty(tenant))
                connStr = ConfigurationManager.ConnectionStrings["default"];
            else
                connStr = TenantInfoMiddleware.GetDbConn(tenant); //连接字符串

            if (!string.IsNullOrEmpty(tenant))
            {
                // The insert happens in a context owned by this call and is committed immediately,
                // independent of the shared UnitOfWork.
                if (string.IsNullOrEmpty(connStr))
                    throw new Exception("无法获取数据库连接");

                using EfDbContext db = new EfDbContext(connStr);
                db.AddEntities<T>(entities);
                db.SaveChanges();
            }
            else
            {
                throw new Exception("数据库连接不能为空");
            }

            //处理 redis
            foreach (var i in entities)
            {
                // Each entity is added to Redis only after the save succeeded; an exception from
                // SaveChanges leaves the cache untouched.
                this.SetRedis<T>(i, RedisHanddle.Add);
            }

            // Only the first entity's ORG_ID selects the cached group to clear; a null ORG_ID
            // clears the group keyed by Guid.Empty.
            Guid? orgid = entities.FirstOrDefault().ORG_ID;
            this.DelRedisGroup<T>(orgid != null ? orgid.GetValueOrDefault() : Guid.Empty);
        }

        /// <summary>
        /// 编辑实体(支持租户)
        /// </summary>
        public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string tenant, params string[] updateField) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any()) return;

            string connStr = "";
            if (string.IsNullOrEmpty(tenant))
                connStr = ConfigurationManager.ConnectionStrings["default"];
            else
                connStr = TenantInfoMiddleware.GetDbConn(tenant); //连接字符串

            //编辑实体
            if (!string.IsNullOrEmpty(tenant))
            {
                if (string.IsNullOrEmpty(connStr))
                    throw new Exception("无法获取数据库连接");

                // IS_DELETED splits the batch: flagged entities are deleted and the rest are
                // updated, all in one SaveChanges below.
                List<T> deleted = entities.Where(t => t.IS_DELETED == true).ToList();  //表示已删除
                List<T> updated = entities.Where(t => t.IS_DELETED == false).ToList();  //表示已修改

                //验证保存数据中简码唯一性
                updateField = this.FillAcronymFieldData<T>(updated, updateField);

                var type = typeof(T);
                var rootOrgReplace = false;
                if (AppContext.CurrentSession?.RootOrgId != null)
                {
                    if (type.GetAttribute<RootOrgAttribute>() != null)
                    {
                        rootOrgReplace = true;
                    }
                }
                #region 如果有属性更新，则只更新指定的属性
                // When specific fields are requested, "ID" is appended so the key travels with the
                // partial update; a null or empty list is passed on unchanged.
                if (updateField != null && updateField.Any())
                {
                    updateField = updateField.Append("ID").ToArray();
                }
                #endregion

                #region 有redis的处理
                var isRedis = false;
                // Cache invalidation happens only for types that have a RedisClass configuration.
                RedisClass redis = CsRedisHelper<T>.GetRedisClass();
                if (redis != null)
                {
                    isRedis = true;
                }
                #endregion

                //操作人
                Guid? currentUserId = null;
                // The session's UserId string is parsed with new Guid, so a non-empty value that
                // is not a GUID throws FormatException before anything is saved.
                if (AppContext.CurrentSession != null && !string.IsNullOrEmpty(AppContext.CurrentSession.UserId)) currentUserId = new Guid(AppContext.CurrentSession.UserId);
                DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));   //当前时间
                // Only the entities being updated get the new modification stamps; deleted ones
                // are left as given.
                foreach (var en in updated)
                {
                    en.MODIFY_TIME = nowTime;
                    if (rootOrgReplace)
                    {
                        en.ORG_ID = AppContext.CurrentSession.RootOrgId;
                    }
                    if (currentUserId != null) en.MODIFIER_ID = currentUserId;
                }
                if (isRedis)
                {
                    // Cache entries for both updated and deleted entities are removed before the
                    // save, so a failed save still leaves them uncached.
                    this.DelRedis<T>(entities);
                }
                using (var db = new EfDbContext(connStr))
                {
                    CheckRowVersion(entities, db);  //编辑保存前，加一次 rw 验证
                    // Updates and deletes share one context, so they commit or fail together in
                    // the single SaveChanges.
                    db.UpdateEntities(updated, updateField);
                    db.DeleteEntities<T>(deleted);
                    db.SaveChanges();
                }
            }
            else
            {
                throw new Exception("数据库连接不能为空");
            }
        }

        /// <summary>
        /// 新增实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void AddEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any())
                return;
            // Uniqueness is checked before any field is stamped or serial code is consumed.
            CheckUnique(entities);
            Guid? userId = AppContext.CurrentSession == null ? null : AppContext.CurrentSession.UserID;
            var type = typeof(T);
            var rootOrgReplace = false;
            if (AppContext.CurrentSession?.RootOrgId != null)
            {
                if (type.GetAttribute<RootOrgAttribute>() != null)
                {
                    rootOrgReplace = true;
                }
            }
            DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));   //当前时间

            entities.ForEach(i =>
            {
                i.CREATE_TIME = nowTime;
                i.MODIFY_TIME = nowTime;
                if (userId != null)
                {
                    i.CREATER_ID = userId;
                    i.MODIFIER_ID = userId;
                }
                if (rootOrgReplace)
                {
                    i.ORG_ID = AppContext.CurrentSession.RootOrgId;
                }
            });

            this.FillAcronymFieldData<T>(entities);
            #region 更新简码编码规则流水码并获取编码规则
            List<UpdateCodeSerialInfo> codeInfos = new List<UpdateCodeSerialInfo>();
            // Mode 0 marks the serials as taken for new records; codeInfos collects the changes
            // and ExecuteUpdateSerialInfos applies them in the same unit of work.
            this.UpdateSerialUsedStatus<T>(entities, 0, codeInfos);
            #endregion
            #region 流水参数生成
            // System parameters are gathered before the entities are queued and persisted by
            // SaveSysParams after them; the second argument is false here and true on delete.
            var paramList = this.GetSysParams(entities, false);
            #endregion

            // Entities are only queued here; nothing reaches the database until
            // UnitOfWork.SaveChanges runs.
            UnitOfWork.AddEntities(entities);

            //处理 redis
            foreach (var i in entities)
            {
                // The cache is updated before SaveChanges, and also when isSave is false and the
                // caller commits later.
                this.SetRedis<T>(i, RedisHanddle.Add);
            }

            Guid? orgid = entities.FirstOrDefault().ORG_ID;
            this.DelRedisGroup<T>(orgid != null ? orgid.GetValueOrDefault() : Guid.Empty);

            // Parameter and serial-code changes are queued on the same unit of work, so they
            // commit together with the inserted entities.
            SaveSysParams(paramList);

            ExecuteUpdateSerialInfos(codeInfos);
            // With isSave false the caller must call UnitOfWork.SaveChanges, which lets several
            // repository calls share one transaction.
            if (isSave)
            {
                UnitOfWork.SaveChanges();
            }
        }

        /// <summary>
        /// 删除实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void DeleteEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new()
        {
            // Deletion is by ID, so a null entity throws NullReferenceException here.
            DeleteEntity<T>(entity.ID, isSave);
        }

        /// <summary>
        /// 删除实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void DeleteEntity<T>(Guid key, bool isSave = true) where T : MesEntityBase, new()
        {
            var entity = GetEntity<T>(key);
            // The row is removed by reloading it through the predicate overload rather than
            // deleting the passed instance directly.
            DeleteEntity<T>(t => t.ID == key, isSave);
        }

        /// <summary>
        /// 删除实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void DeleteEntity<T>(Expression<Func<T, bool>> predicate, bool isSave = true) where T : MesEntityBase, new()
        {
            // Matching rows are loaded through the unit of work; when nothing matches, nothing is
            // deleted and no save occurs.
            var entities = UnitOfWork.GetEntities(predicate);
            if (entities.Any())
                DeleteEntities(entities, isSave);
        }

        /// <summary>
        /// 删除实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void DeleteEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any()) return;

            List<UpdateCodeSerialInfo> codeInfos = new List<UpdateCodeSerialInfo>();

            #region 流水参数生成
            var paramList = this.GetSysParams(entities, true);
            #endregion

            // Mode 2 is the same mode used for removed records elsewhere (0 for new records, 1 for
            // updated ones), applied before the rows are queued for deletion.
            this.UpdateSerialUsedStatus<T>(entities, 2, codeInfos);

            UnitOfWork.DeleteEntities(entities);

            SaveSysParams(paramList);
            ExecuteUpdateSerialInfos(codeInfos);

            // Cached entries are cleared before the save; when isSave is false no save happens
            // here, and the entries are still marked deleted below.
            DelRedis(entities);

            try
            {
                if (isSave)
                {
                    UnitOfWork.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Only a failure from SaveChanges is translated; with isSave false this block
                // cannot see constraint errors, which surface at the caller's later save.
                if (ex.Message?.IndexOf("约束", StringComparison.OrdinalIgnoreCase) > -1)
                    throw new Exception("存在资料已被用，不允许执行此操作");
                else
                    throw ex;
            }

            foreach (var en in entities)
                SetRedis(en, RedisHanddle.Delete);
        }

        public bool UpdateEntity<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
        {
            // Forwards with isSave true, so the change is committed immediately.
            return UpdateEntity(entity, true, updateField);
        }

        /// <summary>
        /// 编辑实体(支持 1 个事务多表SAVE)
        /// </summary>
        public bool UpdateEntity<T>(T entity, bool isSave = true, params string[] updateField) where T : MesEntityBase, new()
        {
            // A null entity returns false; every other path returns true, and failures surface as
            // exceptions instead.
            if (entity == null) return false;
            // A record flagged IS_DELETED goes to DeleteEntity, which saves only when isSave is
            // true.
            if (entity.IS_DELETED) //如果有删除属性
            {
                DeleteEntity(entity, isSave);
            }
            else
            {
                var list = new List<T>();
                list.Add(entity);
                // Without a field list the entity goes through SaveEntities, which inserts it when
                // its ID is not in the database; with a list only those fields are updated.
                if (updateField == null || !updateField.Any())
                    SaveEntities(list, isSave);
                else
                {
                    UpdateEntities(list, isSave, updateField);
                }
            }

            return true;
        }

        /// <summary>
        /// 批量编辑实体(支持 1 个事务多表SAVE)
        /// </summary>
        public void UpdateEntities<T>(IEnumerable<T> entities, bool isSave = true, params string[] updateField) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any()) return;

            #region 判断数据是否被修改
            // The row-version check runs first, so a stale batch is rejected before parameters,
            // serials or the cache are touched.
            CheckRowVersion<T>(entities);
            #endregion

            List<UpdateCodeSerialInfo> codeInfos = new List<UpdateCodeSerialInfo>();
            #region 流水参数生成
            var paramList = this.GetSysParams(entities, false);
            #endregion

            List<T> deleted = entities.Where(t => t.IS_DELETED == true).ToList();  //表示已删除
            List<T> updated = entities.Where(t => t.IS_DELETED == false).ToList();  //表示已修改
            #region 判断保存数据中唯一性
            // The uniqueness check also receives the deleted entities.
            CheckUnique(entities, deleted);
            #endregion

            //验证保存数据中简码唯一性
            updateField = this.FillAcronymFieldData<T>(updated, updateField);

            var type = typeof(T);
            var rootOrgReplace = false;
            if (AppContext.CurrentSession?.RootOrgId != null)
            {
                if (type.GetAttribute<RootOrgAttribute>() != null)
                {
                    rootOrgReplace = true;
                }
            }

            #region 如果有属性更新，则只更新指定的属性
            // "ID" is appended so the key is part of every partial update; an empty list means all
            // fields are updated.
            if (updateField != null && updateField.Any())
            {
                updateField = updateField.Append("ID").ToArray();
            }
            #endregion

            #region 有redis的处理
            var isRedis = false;
            RedisClass redis = CsRedisHelper<T>.GetRedisClass();
            if (redis != null)
            {
                isRedis = true;
            }
            #endregion

            //操作人
            Guid? currentUserId = null;
            // A UserId that is not a valid GUID string throws FormatException here, before any
            // change is queued.
            if (AppContext.CurrentSession != null && !string.IsNullOrEmpty(AppContext.CurrentSession.UserId)) currentUserId = new Guid(AppContext.CurrentSession.UserId);
            DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));   //当前时间
            foreach (var en in updated)
            {
                en.MODIFY_TIME = nowTime;
                if (rootOrgReplace)
                {
                    en.ORG_ID = AppContext.CurrentSession.RootOrgId;
                }
                if (currentUserId != null) en.MODIFIER_ID = currentUserId;
            }

            if (isRedis)
            {
                this.DelRedis<T>(entities);
            }

            // Updated records use serial mode 1 and deleted records mode 2, both collected into
            // the same codeInfos list.
            this.UpdateSerialUsedStatus<T>(updated, 1, codeInfos);
            this.UpdateSerialUsedStatus<T>(deleted, 2, codeInfos);

            // Updates and deletes are queued together, so one SaveChanges commits both.
            UnitOfWork.UpdateEntities(updated, updateField);
            UnitOfWork.DeleteEntities(deleted);

            SaveSysParams(paramList);
            ExecuteUpdateSerialInfos(codeInfos);

            // With isSave false, the queued updates, parameters and serial changes wait for the
            // caller's SaveChanges.
            if (isSave) UnitOfWork.SaveChanges();
        }

        /// <summary>
        /// 保存实体(支持 1 个事务多表SAVE) ，如果id存在则更新，不存在新增，如果有id则不支持简码属性
        /// </summary>
        public void SaveEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any()) return;

            var type = typeof(T);
            var rootOrgReplace = false;
            if (AppContext.CurrentSession?.RootOrgId != null)
            {
                if (type.GetAttribute<RootOrgAttribute>() != null)
                {
                    rootOrgReplace = true;
                }
            }

            #region 判断数据是否被修改
            // The row-version check covers the whole batch, including entities about to be
            // inserted or deleted.
            CheckRowVersion<T>(entities);
            #endregion
            #region 流水参数生成
            var paramList = this.GetSysParams(entities, false);
            #endregion
            List<T> deleted = entities.Where(t => t.IS_DELETED == true).ToList();  //表示已删除
            List<T> updated = entities.Where(t => t.IS_DELETED == false).ToList();  //表示已修改
            List<T> existList = new List<T>();
            List<T> notExistList = new List<T>();
            List<UpdateCodeSerialInfo> codeInfos = new List<UpdateCodeSerialInfo>();

            #region 处理删除
            // Deletion reloads the rows by ID and deletes those tracked instances; IDs not found
            // in the database are silently skipped.
            if (deleted.Any())
            {
                this.UpdateSerialUsedStatus<T>(deleted, 2, codeInfos);
                var delIds = deleted.Select(t => t.ID).ToArray();
                var dbEntities = UnitOfWork.GetEntities<T>(t => delIds.Contains(t.ID), null, true).ToList();
                UnitOfWork.DeleteEntities(dbEntities);
            }
            #endregion

            #region 处理编辑或新增
            // Each remaining entity is matched against the database by ID, e.g. for incoming IDs A
            // and B with only A stored, A is updated and B is inserted.
            if (updated.Any())
            {
                //修改的数据去重保存
                CheckUnique(updated, deleted);

                var ids = updated.Select(t => t.ID).ToList();
                var dbEntities = UnitOfWork.GetEntities<T>(t => ids.Contains(t.ID), null, true).ToList();
                // The unit of work is cast to DbContext to reach Entry; this cast throws
                // InvalidCastException if UnitOfWork is not a DbContext.
                var modDbContext = (DbContext)UnitOfWork;
                //添加时间和操作人
                DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));  //当前时间
                foreach (var en in updated)
                {
                    if (rootOrgReplace)
                    {
                        en.ORG_ID = AppContext.CurrentSession.RootOrgId;
                    }
                    // dbEntities holds only rows whose IDs were in the batch, so a missing match
                    // means a new record.
                    var en1 = dbEntities.FirstOrDefault(t => t.ID == en.ID);
                    if (en1 != null)
                    {
                        en.MODIFY_TIME = nowTime;
                        if (AppContext.CurrentSession != null && !string.IsNullOrEmpty(AppContext.CurrentSession.UserId))
                        {
                            en.MODIFIER_ID = new Guid(AppContext.CurrentSession.UserId);
                        }
                        // SetValues copies every incoming property onto the tracked row, including
                        // the modification stamps set just above, and the tracked row is what gets
                        // updated.
                        var trc = modDbContext.Entry(en1);
                        trc.CurrentValues.SetValues(en);
                        existList.Add(en1);
                    }
                    else
                    {
                        // New records get both creation and modification stamps; creator and
                        // modifier ids are set only when the session has a UserId.
                        en.MODIFY_TIME = nowTime;
                        en.CREATE_TIME = nowTime;
                        if (AppContext.CurrentSession != null && !string.IsNullOrEmpty(AppContext.CurrentSession.UserId))
                        {
                            en.MODIFIER_ID = new Guid(AppContext.CurrentSession.UserId);
                            en.CREATER_ID = new Guid(AppContext.CurrentSession.UserId);
                        }
                        notExistList.Add(en);
                    }
                }
                // Acronym filling runs after values were copied to the tracked rows, so filled
                // acronyms reach only the new records, which are these same objects.
                this.FillAcronymFieldData<T>(updated);
                UnitOfWork.UpdateEntities<T>(existList);
                UnitOfWork.AddEntities(notExistList);

                // New records use serial mode 0 and existing ones mode 1, after both lists are
                // fully built.
                this.UpdateSerialUsedStatus<T>(notExistList, 0, codeInfos);
                this.UpdateSerialUsedStatus<T>(existList, 1, codeInfos);
            }
            #endregion
            //处理 redis
            this.DelRedis<T>(entities);
            // Parameter and serial-code changes are queued before the save, so they commit with
            // the entity changes.
            SaveSysParams(paramList);
            ExecuteUpdateSerialInfos(codeInfos);
            // With isSave false nothing is written here; the caller's SaveChanges commits the
            // queued work.
            try
            {
                if (isSave)
                {
                    UnitOfWork.SaveChanges();
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
    }
}
