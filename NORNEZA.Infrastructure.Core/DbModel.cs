/*
 * Describes a data model in memory: an EFModel holds tables, and each table holds its fields and
 * two foreign-key lists. Each field also carries its reflected Type and PropertyInfo. Every
 * collection is created in a constructor and exposed through a getter only, so callers fill these
 * objects by adding to the lists rather than assigning new ones. Apart from EFModelField.ToString,
 * these types hold data and have no behaviour.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public class EFModel
    {
        private System.Collections.Generic.List<EFModelTable> _tables = null;
        public EFModel()
        {
            _tables = new System.Collections.Generic.List<EFModelTable>();
        }

        /// <summary>
        /// There is no setter, so this list instance lasts as long as the model, and only its
        /// contents change.
        /// </summary>
        public System.Collections.Generic.List<EFModelTable> Tables { get { return _tables; } }
    }

    public class EFModelTable
    {
        private System.Collections.Generic.List<EFModelForeignKey> _foreignKeys = null;
        /// <summary>
        /// Kept separate from ForeignKeys. Nothing here fills either list, so whoever builds the
        /// table decides which keys go into each.
        /// </summary>
        private System.Collections.Generic.List<EFModelForeignKey> _allForeignKeys = null;
        private System.Collections.Generic.List<EFModelField> _fields = null;
        public EFModelTable()
        {
            _foreignKeys = new System.Collections.Generic.List<EFModelForeignKey>();
            _fields = new System.Collections.Generic.List<EFModelField>();

            _allForeignKeys = new System.Collections.Generic.List<EFModelForeignKey>();
        }

        public string Name { get; set; }

        public System.Collections.Generic.List<EFModelForeignKey> ForeignKeys { get { return _foreignKeys; } }
        public System.Collections.Generic.List<EFModelField> Fields { get { return _fields; } }
        public System.Collections.Generic.List<EFModelForeignKey> AllForeignKeys { get { return _allForeignKeys; } }
    }

    public class EFModelField
    {
        public EFModelField()
        {
        }

        public bool IsNull { get; set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public Type FieldType { get; set; }

        public System.Reflection.PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Returns "Name:TypeName", for example "Age:Int32". When Name is null or empty, it returns
        /// the fixed text "EFModelField".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name))
                return "EFModelField";
            else
                return Name + ":" + TypeName;
        }
    }

    public class EFModelForeignKey
    {
        public EFModelForeignKey()
        {
        }

        public string Name { get; set; }
        public bool IsNull { get; set; }
        public string ForeignFieldName { get; set; }
        public string ForeignNavName { get; set; }
        public string ForeignTableName { get; set; }
        /// <summary>
        /// Typed as object, so it can hold a key value or descriptor of any type.
        /// </summary>
        public object ForeignKey { get; set; }
        public string MasterNavName { get; set; }
    }
}
