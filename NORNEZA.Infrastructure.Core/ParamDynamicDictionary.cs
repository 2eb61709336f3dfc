/*
 * Wraps a collection of T_PF_PARAM rows as a dynamic object, so each row's CODE can be read or
 * written as a member, for example obj.Color. Lookups by CODE ignore case, and values are trimmed
 * on both read and write. Writing a code that does not exist adds a new row to the caller's
 * collection and takes its ENTITY_ID from the wrapped entity's ID property. The collection is
 * stored by reference, so every change shows up in the caller's collection.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    public class ParamDynamicDictionary : DynamicObject
    {
        private ICollection<T_PF_PARAM> _dataDictionary = null;
        private object _entityBase = null;

        public ParamDynamicDictionary(ICollection<T_PF_PARAM> dataDictionary, object entityBase)
        {
            // Both arguments are required, and a missing one raises a plain Exception.
            if (dataDictionary == null || entityBase == null)
                throw new Exception("参数异常");

            this._dataDictionary = dataDictionary;
            _entityBase = entityBase;
        }

        public string this[string key]
        {
            get
            {
                string result = null;
                // Returns null for a missing code and for an empty value; otherwise it returns the
                // trimmed value.
                if (_dataDictionary != null && _dataDictionary.Count > 0)
                {
                    T_PF_PARAM value = _dataDictionary.FirstOrDefault(t => string.Compare(t.CODE, key, true) == 0);
                    if (value != null && !string.IsNullOrEmpty(value.VALUE))
                        result = value.VALUE.Trim();
                }
                return result;
            }
            set
            {
                if (_dataDictionary != null)
                {
                    // Looks up the code ignoring case, so writing "color" updates an existing
                    // "Color" row instead of adding a duplicate.
                    T_PF_PARAM param = _dataDictionary.FirstOrDefault(t => string.Compare(t.CODE, key, true) == 0);
                    if (param == null)
                    {
                        param = new T_PF_PARAM() { CODE = key };
                        // Finds the property named "ID" by reflection. If the entity has no such
                        // property, or its value is null, the new row's ENTITY_ID is left unset.
                        System.Reflection.PropertyInfo info = _entityBase.GetType().GetProperty("ID");
                        if (info != null)
                        {
                            object idValue = info.GetValue(_entityBase, null);
                            if (idValue != null)
                            {
                                // Builds the Guid from the ID's ToString text, so the ID must be a
                                // Guid or a string in Guid format. Any other value throws
                                // FormatException.
                                param.ENTITY_ID = new System.Guid(idValue.ToString());
                            }
                        }
                        // The row is added before its value is assigned, so it stays in the
                        // collection even when the value written is null.
                        _dataDictionary.Add(param);
                    }

                    if (value == null)
                        param.VALUE = null;
                    else
                        param.VALUE = value.Trim();
                }
            }
        }

        #region 重写动态对象

        /// <summary>
        /// 返回动态成员名称集合
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // Keys are case-sensitive here, so "A" and "a" both appear as members even though
            // lookups treat them as the same code. A null CODE throws ArgumentNullException.
            Dictionary<string, string> dataArray = new Dictionary<string, string>();
            if (_dataDictionary != null && _dataDictionary.Count > 0)
            {
                foreach (T_PF_PARAM entity in _dataDictionary)
                    dataArray[entity.CODE] = entity.VALUE;
            }

            return dataArray.Keys;
        }

        /// <summary>
        /// 获取动态对象的属性值重写
        /// </summary>
        /// <param name="binder"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // This always returns true, so reading an unknown member gives null instead of a
            // runtime binder error.
            result = this[binder.Name];
            if (result != null)
                result = result.ToString().Trim();

            return true;
        }

        /// <summary>
        /// Non-string values are stored through ToString, so 5 becomes "5". The method always
        /// reports success.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            if (value == null)
                this[binder.Name] = null;
            else
            {
                this[binder.Name] = value.ToString().Trim();
            }
            return true;
        }

        #endregion 重写动态对象
    }
}
