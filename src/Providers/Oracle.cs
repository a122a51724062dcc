/*
 * Writes Oracle SQL for the queued commands from columns and values the base Provider has already
 * turned into SQL text. Table names go in bare, no statement ends with a semicolon, and the insert
 * has no key-returning part, as the provider test expects. DateTime values become TO_DATE calls;
 * every other value uses the base conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SmartContainer.Providers
{
    public class Oracle : Provider
    {
        #region InsertProvider
        protected override string CreateInsertProvider(Commands.Insert command, List<PropertyInfo> columns)
        {
            var tableName = command.TableName.ToString();
            var baseInsert = "INSERT INTO {0} ({1}) VALUES ({2})";

            // Names and values come from the same list, so the nth name lines up with the nth
            // value.
            var insert = String.Format(
                baseInsert,
                tableName,
                String.Join(",", columns.Select(o => o.Name).ToArray()),
                String.Join(",", columns.Select(o => o.Value).ToArray()));

            return insert;
        }
        #endregion

        #region DeleteProvider
        protected override string CreateDeleteProvider(Commands.Delete command, List<ValueInfo> values)
        {
            var tableName = command.TableName.ToString();
            // The where text itself is the format string, so {0}, {1} take the converted values in
            // order, e.g. "Id = {0}" with 7 gives "WHERE Id = 7"; literal braces in a where clause
            // would need doubling. An empty Where deletes every row.
            var wherePart = String.IsNullOrEmpty(command.Where) ? "" : String.Format("WHERE " + command.Where, values.Select(o => o.Value).ToArray());

            return String.Format("DELETE FROM {0} {1}", tableName, wherePart);
        }
        #endregion

        #region UpdateProvider
        protected override string CreateUpdateProvider(Commands.Update command, List<PropertyInfo> columns, List<ValueInfo> values)
        {
            var tableName = command.TableName.ToString();
            var columnsPart = String.Join(",", columns.Select(o => o.Name + " = " + o.Value).ToArray());
            var wherePart = String.IsNullOrEmpty(command.Where) ? "" : String.Format("WHERE " + command.Where, values.Select(o => o.Value).ToArray());

            return String.Format("UPDATE {0} SET {1} {2}", tableName, columnsPart, wherePart);
        }
        #endregion

        #region SelectProvider
        protected override string CreateSelectProvider(Commands.Select command, List<String> columnsSelect, List<ValueInfo> values)
        {
            var tableName = command.TableName.ToString();
            // An empty column list selects every column.
            var columns = columnsSelect.Count == 0 ? " * " : String.Join(",", columnsSelect.ToArray());
            var wherePart = String.IsNullOrEmpty(command.Where) ? "" : String.Format("WHERE " + command.Where, values.Select(o => o.Value).ToArray());

            return String.Format("SELECT {0} FROM {1} {2}", columns, tableName, wherePart);
        }
        #endregion

        public override string ConvertValue(object value)
        {
            if (value == null)
                return "null";

            // Matching the full type name catches only DateTime; everything else, null aside, goes
            // to the base rules.
            switch (value.GetType().FullName)
            {
                // The .NET pattern yyyy-MM-dd HH:mm:ss and the Oracle mask YYYY-MM-DD HH24:MI:SS
                // describe the same layout, so 2026-01-02 03:04:05 reads back as that instant;
                // invariant culture keeps ':' whatever the thread culture.
                case "System.DateTime": return String.Format("TO_DATE('{0}', 'YYYY-MM-DD HH24:MI:SS')", (Convert.ToDateTime(value)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                default: return base.ConvertValue(value);
            }
        }
    }
}
