/*
 * Turns queued commands into SQL text, leaving table names, brackets, separators and date literals
 * to each dialect subclass. The public Create methods gather the pieces, columns from an entity
 * plus raw SetProperties and where values in order, by running each value through ConvertValue,
 * then hand them to the dialect's Create…Provider. The bare PropertyInfo here resolves to this
 * namespace's column type, not System.Reflection's, because types in the enclosing namespace win
 * over using directives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SmartContainer.Providers
{
    public abstract class Provider : IDisposable
    {
        #region Dialect
        protected abstract string CreateInsertProvider(Commands.Insert command, List<PropertyInfo> columns);
        protected abstract string CreateDeleteProvider(Commands.Delete command, List<ValueInfo> values);
        protected abstract string CreateUpdateProvider(Commands.Update command, List<PropertyInfo> columns, List<ValueInfo> values);
        protected abstract string CreateSelectProvider(Commands.Select command, List<String> columnsSelect, List<ValueInfo> values);
        #endregion

        #region Commands
        public string CreateInsert(Commands.Insert command)
        {
            // The key column is dropped from an insert only when its generated value is wanted
            // back; otherwise an entity's key is inserted like any other column.
            var keyProperty = command.ReturnKeyProperty ? command.KeyProperty : null;
            return CreateInsertProvider(command, GenerateColumns(command.Entity, keyProperty, command.SetProperties, command.DetermineProperties));
        }

        public string CreateDelete(Commands.Delete command)
        {
            return CreateDeleteProvider(command, GenerateValues(command.Values));
        }

        public string CreateUpdate(Commands.Update command)
        {
            // Update always drops its KeyProperty from the SET list, so the key is never
            // rewritten; the provider test shows "WHERE Id = 7" with no Id = 7 in SET.
            var columns = GenerateColumns(command.Entity, command.KeyProperty, command.SetProperties, command.DetermineProperties);
            return CreateUpdateProvider(command, columns, GenerateValues(command.Values));
        }

        public string CreateSelect(Commands.Select command, List<String> columnsSelect)
        {
            return CreateSelectProvider(command, columnsSelect, GenerateValues(command.Values));
        }

        /// <summary>
        /// A non-empty list is copied as given; an empty one yields every public instance property
        /// of the type, which for the test Product is Id,Name,Price,Stock,Created.
        /// </summary>
        public List<String> GenerateColumnsSelect(Type type, List<String> determineProperties)
        {
            if (determineProperties.Count > 0)
                return new List<String>(determineProperties);

            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(o => o.Name).ToList();
        }
        #endregion

        #region Values
        /// <summary>
        /// Expects setProperties and determineProperties to be non-null, since it reads Count and
        /// enumerates them. For tea with key "Id", empty determineProperties and {Stock: "Stock -
        /// 1"}, it yields Name='Tea', Price=2.5, Stock=Stock - 1, Created=&lt;date&gt;, with Stock
        /// keeping its place.
        /// </summary>
        private List<PropertyInfo> GenerateColumns(object entity, String keyProperty, Dictionary<String, String> setProperties, List<String> determineProperties)
        {
            var columns = new List<PropertyInfo>();

            if (entity != null)
            {
                foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // An empty determineProperties means every property, minus the key.
                    if (property.Name != keyProperty && (determineProperties.Count == 0 || determineProperties.Contains(property.Name)))
                        columns.Add(new PropertyInfo() { Name = property.Name, Value = ConvertValue(property.GetValue(entity, null)) });
                }
            }

            // Set properties are applied after the entity's, so they override a same-named column
            // in place or append a new one; with a null entity they are the only columns.
            foreach (var setProperty in setProperties)
            {
                var column = columns.FirstOrDefault(o => o.Name == setProperty.Key);
                if (column == null)
                    columns.Add(new PropertyInfo() { Name = setProperty.Key, Value = setProperty.Value });
                else
                    column.Value = setProperty.Value;
            }

            return columns;
        }

        private List<ValueInfo> GenerateValues(List<object> values)
        {
            // Order is kept because the value at index n fills {n} in the where template.
            return values.Select(o => new ValueInfo() { Value = ConvertValue(o) }).ToList();
        }

        /// <summary>
        /// Renders a value as SQL literal text: null gives null, enums their number, booleans 1 or
        /// 0, numbers invariant digits such as 2.5 even under de-DE, and all else a quoted string
        /// with each ' doubled, e.g. O'Brien gives 'O''Brien'. A char, Guid or TimeSpan also falls
        /// to the quoted form.
        /// </summary>
        public virtual string ConvertValue(object value)
        {
            if (value == null)
                return "null";

            // Tested before the switch because an enum's type code is its underlying integer
            // type's, and the numeric branch would write the member name, e.g. "Product" instead
            // of "0".
            if (value is Enum)
                return String.Format("{0:D}", value);

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean: return (bool)value ? "1" : "0";
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal: return Convert.ToString(value, CultureInfo.InvariantCulture);
                default: return String.Format("'{0}'", Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''"));
            }
        }
        #endregion

        public void Dispose()
        {
        }
    }
}
