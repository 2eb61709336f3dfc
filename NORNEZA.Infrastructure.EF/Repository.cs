/*
 * Provides generic data access for entities derived from MesEntityBase and for plain classes,
 * built on an injected unit of work. For MesEntityBase entities, the add and update paths stamp
 * audit fields: times are cut to whole seconds, and creator and modifier come from the current
 * session. When the type carries RootOrgAttribute they may also replace ORG_ID with the session's
 * root organisation, and the add and delete paths call SetRedis and DelRedis to keep the Redis
 * cache in step. The default methods stage work on _unitOfWork and save only when asked, while the
 * NoCommit variants pass false so the caller commits later. The ByConn and ByTenant variants
 * instead open a short-lived EfDbContext on a connection built from an encrypted string or a
 * tenant code, falling back to the "default" connection string.
 */
using System;
using Castle.Core.Internal;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using NORNEZA.Infrastructure.Utility;
using System.Data;
using EntityStateOld = Microsoft.EntityFrameworkCore.EntityState;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;


namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// Methods without a ByConn or ByTenant suffix stage their adds, updates and deletes on
        /// this unit of work, so they share its change tracking and its SaveChanges.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private DataBaseType _dataBaseType = DataBaseType.SQL;
        private const string dbsRedisKey = "DbConn_RedisKey";

        public Repository(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            // The database type is read from the unit of work once, here, so the SQL initial value
            // is replaced before any method can run.
            _dataBaseType = unitOfWork.GetDataBaseType();
        }

        /// <summary>
        /// 3DES加密的秘钥
        /// </summary>
        private string DesKey
        {
            get
            {
                // The key is read from the ConnDataKey app setting on every access; when that
                // setting is missing or empty, a built-in constant is used instead.
                string key = ConfigurationManager.AppSettings["ConnDataKey"];
                if (String.IsNullOrEmpty(key)) key = "YOUR_DES_KEY_HERE";
                return key;
            }
        }

        /// <summary>
        /// 工作单元
        /// </summary>
        public IUnitOfWork UnitOfWork
        {
            get { return _unitOfWork; }
        }

        #region 增加数据
        /// <summary>
        /// 增加数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public void AddEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new()
        {
            // A null entity is ignored without error; otherwise the entity is wrapped in a
            // one-item list so the batch path in AddEntities does all the work.
            if (entity == null)
                return;
            List<T> entities = new List<T>();
            entities.Add(entity);
            AddEntities(entities, isSave);
        }


        /// <summary>
        /// 新增并返回对象(所有非DTO对象使用属性加特性实现,可综合多种方式实现,但时间必须三个并集)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public T AddAndGetEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new()
        {
            // A null entity returns null and stages nothing.
            if (entity == null)
            {
                return default(T);
            }

            List<T> entities = new List<T>();
            List<UpdateCodeSerialInfo> updateSerialInfos = new List<UpdateCodeSerialInfo>();
            Type type = typeof(T);

            // The root organisation is applied only if the session has one and the entity type
            // carries RootOrgAttribute; in that case it overwrites whatever ORG_ID the caller set.
            if (AppContext.CurrentSession?.RootOrgId != null && type.GetAttribute<RootOrgAttribute>() != null)
            {
                entity.ORG_ID = AppContext.CurrentSession.RootOrgId;
            }

            entities.Add(entity);
            // The result of GetSysParams is held until after UnitOfWork.AddEntity and only then
            // written by SaveSysParams, so an exception in between skips that write.
            var sysParams = GetSysParams(entities, false);
            // CheckUnique runs before any field is stamped or anything is staged, so if it throws
            // nothing has been added to the unit of work.
            CheckUnique(entities, null);

            // Formatting to seconds and parsing back drops the fraction: 10:15:30.789 becomes
            // 10:15:30.000, and CREATE_TIME and MODIFY_TIME get the same value.
            DateTime stamp = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Serial-number usage is only collected here into updateSerialInfos. It is written by
            // ExecuteUpdateSerialInfos after the add, so a failure in CheckUnique or in the add
            // leaves serials unchanged.
            UpdateSerialUsedStatus(entities, 0, updateSerialInfos);

            Guid? userId = AppContext.CurrentSession?.UserID;
            // Creator and modifier are assigned even when there is no session, in which case both
            // become null and any caller-set value is lost.
            entity.CREATE_TIME = stamp;
            entity.MODIFY_TIME = stamp;
            entity.CREATER_ID = userId;
            entity.MODIFIER_ID = userId;

            // FillAcronymFieldData runs on the stamped list before the add, so whatever it fills
            // is part of the inserted row.
            FillAcronymFieldData(entities);

            // The returned object is the one given back by the unit of work, not necessarily the
            // argument itself.
            var result = UnitOfWork.AddEntity(entity);

            SaveSysParams(sysParams);
            ExecuteUpdateSerialInfos(updateSerialInfos);

            // With isSave false, the insert stays staged until the caller calls
            // UnitOfWork.SaveChanges.
            if (isSave)
                UnitOfWork.SaveChanges();

            // The cache is written even when isSave is false, so it can hold the entity before its
            // row is committed.
            SetRedis(entity, RedisHanddle.Add);

            return result;
        }

        /// <summary>
        /// 新增并返回对象(所有非DTO对象使用属性加特性实现,可综合多种方式实现,但时间必须三个并集)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public T AddAndGetEntity_noneBase<T>(T entity) where T : class
        {
            // Unlike AddAndGetEntity, this skips audit fields, organisation, uniqueness and cache
            // handling and saves at once; a null entity returns null.
            if (entity == null)
            {
                return default(T);
            }

            var result = UnitOfWork.AddEntity(entity);
            UnitOfWork.SaveChanges();
            return result;
        }

        /// <summary>
        /// 新增并返回对象(所有非DTO对象使用属性加特性实现,可综合多种方式实现,但时间必须三个并集)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        public void AddEntities_noneBase<T>(IEnumerable<T> entities) where T : class
        {
            // A null or empty sequence returns without touching the unit of work or calling
            // SaveChanges.
            if (entities == null || !entities.Any())
                return;
            UnitOfWork.AddEntities(entities);
            UnitOfWork.SaveChanges();
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="includes">关联查询Table</param>
        /// <param name="NoTracking">是否取消跟踪</param>
        /// <returns></returns>
        public T GetEntity_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
        {
            // Plain pass-through to the unit of work, with no organisation or deletion filtering
            // added here.
            return UnitOfWork.GetEntity(expressions);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="includes">关联查询Table</param>
        /// <param name="NoTracking">是否取消跟踪</param>
        /// <returns></returns>
        public List<T> GetEntities_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
        {
            var result = UnitOfWork.GetEntities<T>(expressions);
            // ToList runs the query immediately, so the caller gets a materialised list rather
            // than a deferred query.
            return result.ToList();
        }

        /// <summary>
        /// 更新对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void UpdateEntities_noneBase<T>(IEnumerable<T> entities) where T : class
        {
            // A null or empty sequence does nothing; otherwise every entity is updated and saved
            // at once, with no audit stamping or cache handling.
            if (entities == null || !entities.Any())
                return;
            UnitOfWork.UpdateEntities(entities);
            UnitOfWork.SaveChanges();

        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate">删除表达式</param>
        public void DeleteEntity_noneBase<T>(Expression<Func<T, bool>> expression) where T : class
        {

            // Matching rows are loaded first and deleted only if there are any, so an expression
            // matching nothing triggers no SaveChanges.
            var entities = UnitOfWork.GetEntities(expression);
            if (entities.Any())
            {
                UnitOfWork.DeleteEntities(entities);
                UnitOfWork.SaveChanges();

            };
        }
        #endregion

        #region 不自动提交数据处理
        /// <summary>
        /// 增加数据,不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void AddEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            // A null entity is ignored; the entity goes through the same batch add with isSave
            // false.
            if (entity == null)
                return;
            List<T> entities = new List<T>();
            entities.Add(entity);
            AddEntitiesNoCommit(entities);
        }

        /// <summary>
        /// 增加数据,不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void AddEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // Delegates to AddEntities with isSave false; the caller must commit through
            // UnitOfWork.SaveChanges.
            AddEntities(entities, false);
        }

        /// <summary>
        ///  更新数据不自动提交数据库修改
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="isSave"></param>
        public void UpdateEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // Same as UpdateEntities but without saving, so the changes wait for the caller's
            // commit.
            UpdateEntities(entities, false);
        }

        /// <summary>
        ///  更新数据不自动提交数据库修改
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="isSave"></param>
        public bool UpdateEntityNoCommit<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
        {
            // Returns whatever UpdateEntity reports and restricts the update to the named fields,
            // without saving.
            return UpdateEntity(entity, false, updateField);
        }

        /// <summary>
        ///  更新数据不自动提交数据库修改
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <param name="isSave"></param>
        public void UpdateEntitiesNoCommit<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
        {
            UpdateEntities(entities, false, updateField);
        }

        /// <summary>
        /// ⑥删除数据不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        public void DeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new()
        {
            // Cache entries for every match are removed before the delete is staged, so they are
            // already gone even if the caller never commits.
            var entities = UnitOfWork.GetEntities(expression);

            if (entities.Any())
            {
                foreach (T entity in entities)
                {
                    SetRedis(entity, RedisHanddle.Delete);
                }
                DeleteEntitiesNoCommit(entities);

            };
        }

        /// <summary>
        /// ⑥删除数据不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        public void DeleteEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            // The entity must not be null, since its ID is read when the delete expression runs.
            this.DeleteEntityNoCommit<T>(i => i.ID == entity.ID);
        }

        /// <summary>
        /// ⑥删除数据不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        public void DeleteEntityNoCommit<T>(Guid id) where T : MesEntityBase, new()
        {
            T entities = this.GetEntity<T>(id);

            // Resolves to the expression overload with a match on the given ID.
            this.DeleteEntityNoCommit<T>(i => i.ID == id);
        }

        /// <summary>
        /// 删除数据不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void DeleteEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // Passes isSave false, so the removal stays staged on the unit of work.
            this.DeleteEntities(entities, false);
        }

        /// <summary>
        /// 更新数据不自动提交事务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void SaveEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // Passes isSave false to SaveEntities; committing is left to the caller.
            SaveEntities(entities, false);
        }

        /// <summary>
        /// 新增且时间轴获取值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        public T AddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            // The returned entity is stamped, staged and cached, but is not committed until the
            // caller saves.
            return this.AddAndGetEntity(entity, false);
        }
        #endregion

        #region Conn方式操作数据
        //②通过字符串（DES加密）连接新增对象
        public void AddEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
        {
            // A null entity is ignored; otherwise it is added through the batch path on the given
            // encrypted connection.
            if (entity == null)
                return;
            List<T> entities = new List<T>();
            entities.Add(entity);
            AddEntitiesByConn(entities, conn);
        }

        //④通过字符串（DES加密）连接修改对象
        public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            // An empty field list is passed on, and UpdateEntitiesByConn then adds no ID column to
            // it.
            UpdateEntitiesByConn(entities, conn, Array.Empty<string>());
        }

        /// <summary>
        /// ⑥通过字符串（DES加密）连接修改指定字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="updateField"></param>
        public void UpdateEntityByConn<T>(T entity, string conn, params string[] updateField) where T : MesEntityBase, new()
        {
            // The single entity is wrapped in a list so the batch update handles field selection,
            // stamping and cache removal.
            List<T> entities = new List<T>();
            entities.Add(entity);
            this.UpdateEntitiesByConn(entities, conn, updateField);
        }

        /// <summary>
        /// ⑤通过字符串（DES加密）连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByConn<T>(Expression<Func<T, bool>> expression, string conn) where T : MesEntityBase, new()
        {
            // conn is the encrypted string; the decrypted result is what gets tested, so an input
            // that decrypts to nothing also falls back to the default connection.
            string connString = TenantInfoMiddleware.DesDbConn(conn);

            if (String.IsNullOrEmpty(connString))
            {
                connString = ConfigurationManager.ConnectionStrings["default"];
            }

            List<T> entities = new List<T>();

            // Matches are read in a context that is disposed right away; the delete itself runs on
            // a second context opened by DeleteEntitiesByConn.
            using (EfDbContext dbcontext = new EfDbContext(connString))
            {
                entities = dbcontext.GetEntities(expression).ToList();
            }

            if (entities.Any())
            {
                foreach (T entity in entities)
                {
                    // Cache entries are cleared here before the delete, and DeleteEntitiesByConn
                    // clears them again after its save.
                    SetRedis(entity, RedisHanddle.Delete);
                }
                // The original encrypted conn is passed on, so it is decrypted again inside
                // DeleteEntitiesByConn.
                DeleteEntitiesByConn(entities, conn);
            }
        }

        /// <summary>
        /// ⑤通过字符串（DES加密）连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
        {
            // The entity must not be null; only its ID is used to select the rows to delete.
            this.DeleteEntityByConn<T>(i => i.ID == entity.ID, conn);
        }

        /// <summary>
        /// ⑤通过字符串（DES加密）连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByConn<T>(Guid id, string conn) where T : MesEntityBase, new()
        {
            T entities = this.GetEntity<T>(id);

            // Deletes by the given ID through the expression overload on the same encrypted
            // connection.
            this.DeleteEntityByConn<T>(i => i.ID == id, conn);
        }

        /// <summary>
        /// ⑤通过字符串（DES加密）连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <param name="conn"></param>
        public void DeleteEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            // A null or empty sequence returns before any connection is resolved.
            if (entities == null || !entities.Any())
                return;
            // Here the default connection is used only when the input is empty; a non-empty string
            // that decrypts to empty goes to the error branch below.
            if (String.IsNullOrEmpty(conn))
                conn = ConfigurationManager.ConnectionStrings["default"];
            else
                conn = TenantInfoMiddleware.DesDbConn(conn);

            if (!String.IsNullOrEmpty(conn))
            {

                try
                {
                    // DelRedis runs before the database delete, so if the delete fails the cache
                    // entries have already been removed.
                    this.DelRedis<T>(entities);

                    using (EfDbContext dbcontext = new EfDbContext(conn))
                    {
                        dbcontext.DeleteEntities(entities);
                        // The delete is committed in its own context, apart from _unitOfWork, so a
                        // later rollback of the unit of work does not undo it.
                        dbcontext.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // An error whose message contains the Chinese word for "constraint" is
                    // replaced by a message saying the data is in use and the operation is not
                    // allowed; any other error is thrown again.
                    if (ex.Message != null && ex.Message.IndexOf("约束", StringComparison.OrdinalIgnoreCase) > -1)
                        throw new Exception("存在资料已被用，不允许执行此操作");
                    else
                        throw ex;
                }
                // Runs only after a successful save, because any exception above leaves the
                // method.
                foreach (T entity in entities)
                    SetRedis(entity, RedisHanddle.Delete);

            }
            else
            {
                // Reached only when no connection string could be resolved, and then it throws.
                if (string.IsNullOrEmpty(conn))
                    throw new Exception("无法获取数据库连接");
            }
        }

        /// <summary>
        ///  ①通过字符串（DES加密）连接新增对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void AddEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any())
                return;
            // The session user is read once and applied to the whole batch.
            Guid? userId = AppContext.CurrentSession?.UserID;

            Type type = typeof(T);
            bool rootOrgReplace = false;
            // The RootOrgAttribute check is made once per call, since it depends only on the type
            // and the session.
            if (AppContext.CurrentSession?.RootOrgId != null && type.GetAttribute<RootOrgAttribute>() != null)
            {
                rootOrgReplace = true;
            }

            // One stamp, cut to whole seconds, is shared by every entity in the batch.
            DateTime nowTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            entities.ForEach(i =>
            {
                i.CREATE_TIME = nowTime;
                i.MODIFY_TIME = nowTime;

                // Creator and modifier are set only when there is a session user; otherwise
                // caller-set values are kept, unlike AddAndGetEntity, which writes null.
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

            // This path does no uniqueness check, system-parameter handling or serial-number
            // handling before the insert.
            FillAcronymFieldData(entities);

            // An empty conn uses the "default" connection string; otherwise the encrypted value is
            // decrypted.
            if (String.IsNullOrEmpty(conn))
                conn = ConfigurationManager.ConnectionStrings["default"];
            else
                conn = TenantInfoMiddleware.DesDbConn(conn);

            if (!String.IsNullOrEmpty(conn))
            {
                // The insert is saved in its own context at once and is not part of the unit of
                // work.
                using (EfDbContext dbcontext = new EfDbContext(conn))
                {
                    dbcontext.AddEntities(entities);
                    dbcontext.SaveChanges();
                }
            }
            else
            {
                throw new Exception("数据库连接不能为空");
            }

            // Cache entries are added only after the save succeeded.
            foreach (T entity in entities)
            {
                SetRedis(entity, RedisHanddle.Add);
            }

            // Only the first entity's ORG_ID is used, or Guid.Empty when it is null, so a batch
            // spanning several organisations has only one group cleared.
            Guid? orgid = entities.FirstOrDefault().ORG_ID;
            DelRedisGroup<T>(orgid ?? Guid.Empty);

        }

        /// <summary>
        ///  ② 通过字符串（DES加密）连接修改对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="updateField"></param>
        /// <param name="entities"></param>
        public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn, params string[] updateField) where T : MesEntityBase, new()
        {
            // A null or empty sequence returns before any connection is resolved.
            if (entities == null || !entities.Any())
                return;
            if (String.IsNullOrEmpty(conn))
                conn = ConfigurationManager.ConnectionStrings["default"];
            else
                conn = TenantInfoMiddleware.DesDbConn(conn);

            if (!String.IsNullOrEmpty(conn))
            {
                // Entities with IS_DELETED true are removed in the same save, and those with false
                // are updated; the stamping below touches only the updated ones.
                var entitiesDeleted = entities.Where(t => t.IS_DELETED == true).ToList();
                var entityUpdate = entities.Where(t => t.IS_DELETED == false).ToList();

                // Only the entities being updated get their fields filled, and the returned field
                // list replaces updateField.
                updateField = FillAcronymFieldData(entityUpdate, updateField);

                Type type = typeof(T);
                bool rootOrgReplace = false;
                if (AppContext.CurrentSession?.RootOrgId != null && type.GetAttribute<RootOrgAttribute>() != null)
                {
                    rootOrgReplace = true;
                }

                // A non-empty field list gets ID appended, so {"NAME"} becomes {"NAME","ID"}; a
                // null or empty list is passed through unchanged.
                if (updateField != null && updateField.Any())
                {
                    updateField = updateField.Append("ID").ToArray();
                }

                bool hasRedis = false;
                // Cache removal happens only when CsRedisHelper returns a RedisClass for this
                // entity type.
                RedisClass obj = CsRedisHelper<T>.GetRedisClass();
                if (obj != null)
                {
                    hasRedis = true;
                }

                Guid? userid = null;
                // The user ID is parsed from the session's UserId string, and a non-empty value
                // that is not a valid Guid makes the Guid constructor throw FormatException.
                if (AppContext.CurrentSession != null && !string.IsNullOrEmpty(AppContext.CurrentSession.UserId))
                    userid = new Guid(AppContext.CurrentSession.UserId);

                // Every updated entity gets the same MODIFY_TIME, cut to whole seconds.
                DateTime stamp = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (T entity in entityUpdate)
                {
                    entity.MODIFY_TIME = stamp;

                    // On this update path, the root organisation also overwrites ORG_ID when
                    // RootOrgAttribute applies.
                    if (rootOrgReplace)
                    {
                        entity.ORG_ID = AppContext.CurrentSession.RootOrgId;
                    }

                    if (userid != null)
                    {
                        entity.MODIFIER_ID = userid;
                    }
                }

                if (hasRedis)
                {
                    // The whole input, deleted entities included, is removed from the cache, and
                    // nothing here adds the updated entities back.
                    this.DelRedis(entities);
                }

                using (EfDbContext dbcontext = new EfDbContext(conn))
                {

                    // CheckRowVersion gets every entity and the new context before any update or
                    // delete is staged, so if it throws nothing is saved.
                    this.CheckRowVersion(entities, dbcontext);
                    dbcontext.UpdateEntities(entityUpdate, updateField);
                    dbcontext.DeleteEntities(entitiesDeleted);

                    // A single SaveChanges commits both the updates and the deletes.
                    dbcontext.SaveChanges();
                }
            }
            else
            {
                // Thrown when neither the decrypted string nor the default gave a connection.
                throw new Exception("数据库连接不能为空");
            }
        }
        #endregion

        #region Tenant方式操作数据
        //②通过租户码连接新增对象
        public void AddEntityByTenant<T>(T entity, string tenant) where T : MesEntityBase, new()
        {
            // A null entity is ignored; otherwise the single entity goes through the tenant batch
            // add.
            if (entity == null)
                return;
            List<T> entities = new List<T>();
            entities.Add(entity);
            AddEntitiesByTenant(entities, tenant);
        }

        //④通过租户码连接修改对象
        public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string tenant) where T : MesEntityBase, new()
        {
            // Delegates with an empty field list to the overload that takes update fields.
            UpdateEntitiesByTenant(entities, tenant, Array.Empty<string>());
        }

        /// <summary>
        /// ⑥通过租户码连接修改指定字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="updateField"></param>
        public void UpdateEntityByTenant<T>(T entity, string tenant, params string[] updateField) where T : MesEntityBase, new()
        {
            // The single entity is wrapped in a list for the tenant batch update with the given
            // fields.
            List<T> entities = new List<T>();
            entities.Add(entity);
            this.UpdateEntitiesByTenant(entities, tenant, updateField);
        }

        /// <summary>
        /// ⑤通过租户码连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByTenant<T>(Expression<Func<T, bool>> expression, string tenant) where T : MesEntityBase, new()
        {
            //得到租户库连接
            string connString = "";

            // tenant is a plain tenant code that GetDbConn resolves into a connection string; an
            // empty code uses the "default" connection, and the result is not checked for empty
            // before the context is opened.
            if (String.IsNullOrEmpty(tenant))
                connString = ConfigurationManager.ConnectionStrings["default"];
            else
                connString = TenantInfoMiddleware.GetDbConn(tenant);

            List<T> entities = new List<T>();

            // Matches are read in a short-lived context that is disposed before the delete runs.
            using (EfDbContext dbcontext = new EfDbContext(connString))
            {
                entities = dbcontext.GetEntities(expression).ToList();
            }

            if (entities.Any())
            {
                foreach (T entity in entities)
                {
                    // Cache entries for the matches are cleared before the database delete is
                    // attempted.
                    SetRedis(entity, RedisHanddle.Delete);
                }
                // The same tenant code is passed on, so the connection is resolved again for the
                // delete.
                DeleteEntitiesByTenant(entities, tenant);
            }
        }

        /// <summary>
        /// ⑤通过租户码连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByTenant<T>(T entity, string tenant) where T : MesEntityBase, new()
        {
            // The entity must not be null; only its ID selects the rows to delete.
            this.DeleteEntityByTenant<T>(i => i.ID == entity.ID, tenant);
        }

        /// <summary>
        /// ⑤通过租户码连接删除对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="conn"></param>
        public void DeleteEntityByTenant<T>(Guid id, string tenant) where T : MesEntityBase, new()
        {
            T entities = this.GetEntity<T>(id);

            // Deletes by the given ID through the expression overload for the same tenant.
            this.DeleteEntityByTenant<T>(i => i.ID == id, tenant);
        }
        #endregion

    }
}
