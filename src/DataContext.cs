/*
 * Queues inserts, deletes and updates in memory and runs them together in one transaction when
 * Execute is called, while ExecuteSelect and ExecuteQuery run at once and map each row onto
 * objects. The provider chosen at construction turns each command into SQL text. When the
 * requested result type is object, rows are mapped onto a class built at run time in a
 * per-instance dynamic assembly, with one property per column. A single lock object keeps a batch
 * and a read from using the shared connection at the same time. The queue is emptied after every
 * Execute, whether it succeeds or throws.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System.Threading;
using SmartContainer.Providers;
using SmartContainer.Commands;

namespace SmartContainer
{
    public enum TypeProvider { SqlServer, SqLite, Oracle }
    /// <summary>
    /// Every public method passes T through "as Enum", so only enum values reach a command's
    /// TableName; any other T arrives there as null.
    /// </summary>
    public abstract class DataContext<T> : IDisposable
    {
        private string _ConnectionString;
        /// <summary>
        /// Taken by both Execute and ExecuteReader, so a batch and a read on this instance never
        /// run on the connection together.
        /// </summary>
        object LockExecution = new object();
        #region Properties
        private DbConnection _connection;
        public DbConnection Connection
        {
            get { return _connection; }
            private set { _connection = value; }
        }

        private TypeProvider _TypeProvider; 
        public TypeProvider TypeProvider
        {
            get { return _TypeProvider; }
            private set { _TypeProvider = value; }
        }

        public string ConnectionString
        { 
            get { return _ConnectionString; }
            set 
            {
                _ConnectionString = value;
                // Writes through to the live connection, so Connection must already exist; this is
                // why the string constructor calls CreateProvider before it assigns this property.
                Connection.ConnectionString = _ConnectionString;
            }
        }

        /// <summary>
        /// Fallback column name used when a call passes no key property, both when commands are
        /// queued and, for inserts and updates, again when they run.
        /// </summary>
        private string _KeyPropertyDefault;
        public string KeyPropertyDefault
        {
          get { return _KeyPropertyDefault; }
          set { _KeyPropertyDefault = value; }
        }                
        
        private List<ICommand> _Commands;
        public List<ICommand> Commands
        {
            get { return _Commands; }
            set { _Commands = value; }
        }
        
        private Provider _provider;
        public Provider Provider
        {
            get { return _provider; }
            private set { _provider = value; }
        }
        /// <summary>
        /// Set by Execute so that ExecuteInsert, ExecuteDelete and ExecuteUpdate can attach the
        /// same transaction to each command they create.
        /// </summary>
        private DbTransaction _transaction;

        private DbTransaction Transaction
        {
            get { return _transaction; }
            set { _transaction = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// RunAndCollect lets the generated row classes be unloaded once nothing refers to them;
        /// each DataContext defines its own assembly and module.
        /// </summary>
        AssemblyName AssemblyName = new AssemblyName("DynamicEntity");
        AssemblyBuilder AssemblyBuilder = null;
        ModuleBuilder Module = null;

        private DataContext()
        {
            AssemblyBuilder = Thread.GetDomain().DefineDynamicAssembly(AssemblyName, AssemblyBuilderAccess.RunAndCollect);
            Module = AssemblyBuilder.DefineDynamicModule("DynamicModule");
        }
        public DataContext(TypeProvider typeProvider, string connectionString) : this()
        {
            TypeProvider = typeProvider;
            Commands = new List<ICommand>();                        
            CreateProvider();
            // Must come after CreateProvider, because the setter writes to the connection that
            // CreateProvider creates.
            ConnectionString = connectionString;
        }
        public DataContext(DbConnection connection) : this()
        {
            Connection = connection;
            // The provider is picked by comparing the connection's full type name; when none of
            // the three names match, TypeProvider keeps the enum default, SqlServer.
            if (Connection.GetType().FullName == "System.Data.SqlClient.SqlConnection")
                TypeProvider = TypeProvider.SqlServer;
            else if (Connection.GetType().FullName == "System.Data.SQLite.SQLiteConnection")
                TypeProvider = TypeProvider.SqLite;
            else if (Connection.GetType().FullName == "System.Data.OracleClient.OracleConnection")
                TypeProvider = TypeProvider.Oracle;

            Commands = new List<ICommand>(); 
            CreateProvider();                        
            // Assigns the backing field directly, because the property setter would write the same
            // value back into the connection.
            _ConnectionString = Connection.ConnectionString;
        }
        /// <summary>
        /// Only queues the insert; nothing reaches the database until Execute runs. A null
        /// keyProperty is resolved later, in ExecuteInsert, from KeyPropertyDefault as it stands at
        /// that time.
        /// </summary>
        public void Insert(T tableName, object entity, string keyProperty = null, bool returnKeyProperty = false, Dictionary<string, string> setProperties = null, List<string> determineProperties = null)
        {
            if (entity == null)
                throw new Exception("Entity Required");
            
            Commands.Add(new Insert() {
                TableName = tableName as Enum,
                Entity = entity,
                KeyProperty = keyProperty,
                ReturnKeyProperty = returnKeyProperty,
                SetProperties = setProperties == null ? new Dictionary<string, string>() : setProperties,
                DetermineProperties = determineProperties == null ? new List<string>() : determineProperties });
        }

        /// <summary>
        /// Turns a key lookup into a where template. For example, keyProperty "Id" and keyValue 5
        /// give where "Id = {0}" with values [5], and the provider fills the placeholder later.
        /// </summary>
        public void Delete(T tableName, object keyValue, string keyProperty = null)
        {
            if (keyValue == null)
                throw new Exception("Key Value Required");

            if (String.IsNullOrEmpty(keyProperty))
                keyProperty = KeyPropertyDefault;

            if (String.IsNullOrEmpty(keyProperty))
                throw new Exception("Key Property Required");

            Delete(tableName, keyProperty + " = {0}", new object[] { keyValue });            
        }

        /// <summary>
        /// With the SQLite provider a null or empty where produces a DELETE with no WHERE clause,
        /// so every row of the table is removed. A params call with no values gives an empty array,
        /// which is copied into the list.
        /// </summary>
        public void Delete(T tableName, string where = null, params object[] values)
        {            
            Commands.Add(new Delete() {
                TableName = tableName as Enum,
                Where = where,
                Values = values == null ? new List<object>() : new List<object>(values) });
        }

        /// <summary>
        /// The key property serves twice: as the command's KeyProperty and as the column in the
        /// generated where template "Key = {0}".
        /// </summary>
        public void Update(T tableName, object entity, object keyValue, string keyProperty = null, Dictionary<string, string> setProperties = null, List<string> determineProperties = null)
        {
            if (keyValue == null)
                throw new Exception("Key Value Required");

            if (String.IsNullOrEmpty(keyProperty))
                keyProperty = KeyPropertyDefault;

            if (String.IsNullOrEmpty(keyProperty))
                throw new Exception("Key Property Required");

            Update(tableName, entity, keyProperty, setProperties, determineProperties, keyProperty + " = {0}", new List<object>() { keyValue });
        }

        /// <summary>
        /// Unlike Insert, this overload leaves null setProperties and determineProperties as they
        /// are; ExecuteUpdate replaces them with empty collections when the batch runs.
        /// </summary>
        public void Update(T tableName, object entity, string keyProperty = null, Dictionary<string, string> setProperties = null, List<string> determineProperties = null, string where = null, List<object> values = null)
        {            
            Commands.Add(new Update() {
                TableName = tableName as Enum,
                Entity = entity,
                KeyProperty = keyProperty,
                SetProperties = setProperties,
                DetermineProperties = determineProperties,
                Where = where,
                Values = values == null ? new List<object>() : new List<object>(values) });
        }

        /// <summary>
        /// Runs at once rather than being queued. A non-null keyValue replaces any where and values
        /// that were passed in. KeyPropertyDefault is needed only when a key value is given.
        /// </summary>
        public List<TResult> ExecuteSelect<TResult>(T tableName, object keyValue = null, string keyProperty = null, List<string> determineProperties = null, string where = null, List<object> values = null)
        {
            if (String.IsNullOrEmpty(keyProperty))
                keyProperty = KeyPropertyDefault;

            if (keyValue != null && String.IsNullOrEmpty(keyProperty))
                throw new Exception("Key Property Required");

            if (keyValue != null)
            {
                where = keyProperty + " = {0}";
                values = new List<object>() { keyValue };
            }

            var command = new Select() {
                TableName = tableName as Enum,
                TypeResult = typeof(TResult),                
                DetermineProperties = determineProperties == null ? new List<string>() : determineProperties,
                Where = where,
                Values = values == null ? new List<object>() : new List<object>(values) };
           
            // The same column list goes into both the SQL text and ExecuteReader, so the columns
            // that are read line up with the properties that are set.
            var columnsSelect = Provider.GenerateColumnsSelect(command.TypeResult, command.DetermineProperties);
            var commandText = Provider.CreateSelect(command, columnsSelect);
            // The table name becomes the prefix of any generated row class.
            return ExecuteReader<TResult>(commandText, tableName.ToString(), columnsSelect);
        }

        /// <summary>
        /// Each parameter is first turned into an SQL literal by the provider and then placed into
        /// the text with String.Format. With SQLite, for example, a DateTime becomes a quoted
        /// 'yyyy-MM-dd HH:mm:ss' string and null becomes the word null.
        /// </summary>
        public List<TResult> ExecuteQuery<TResult>(string commandText, params object[] parameters)
        {
            var columnsSelect = Provider.GenerateColumnsSelect(typeof(TResult), new List<string>());
            string[] values = parameters.Select(o => Provider.ConvertValue(o)).ToArray();
            // "ExecuteQuery" becomes the name prefix of the generated class when TResult is
            // object.
            return ExecuteReader<TResult>(String.Format(commandText, values), "ExecuteQuery", columnsSelect);
        }
        #endregion

        #region Methods Privates
        /// <summary>
        /// Runs the whole queue as one transaction and then empties the queue. An empty queue
        /// returns without opening the connection.
        /// </summary>
        public void Execute()
        {
            lock (LockExecution)
            {
                try
                {
                    if (Commands.Count > 0)
                    {
                        if (Connection.State == ConnectionState.Closed)
                            Connection.Open();

                        // One transaction covers every queued command, so a failure part-way
                        // through leaves nothing committed.
                        Transaction = Connection.BeginTransaction();

                        // Dispatch compares exact types, so a queued command of any other type,
                        // including Select or a subclass of these three, is skipped silently.
                        Commands.ForEach(command => {
                            if (command.GetType() == typeof(Insert))
                                ExecuteInsert(command as Insert);
                            else if (command.GetType() == typeof(Delete))
                                ExecuteDelete(command as Delete);
                            else if (command.GetType() == typeof(Update))
                                ExecuteUpdate(command as Update);                            
                        });
                        
                        // The commit has to come before Close; closing the connection first would
                        // leave the batch uncommitted.
                        Transaction.Commit();
                        Connection.Close();
                        Transaction.Dispose();
                        Commands.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // On failure the transaction is disposed without a commit, and the queue is
                    // still cleared, so the failed commands are not retried by the next Execute.
                    if (Transaction != null)
                        Transaction.Dispose();
                    Connection.Close();
                    Commands.Clear();
                    throw ex;
                }
            }
        }
                
        /// <summary>
        /// Maps the enum to a provider-factory invariant name and to the matching Provider class.
        /// The factory is used only when no connection was supplied, so it must be registered only
        /// in that case.
        /// </summary>
        private void CreateProvider()
        {
            DbProviderFactory factory = null;

            switch (TypeProvider)
            {
                case TypeProvider.SqlServer:
                    factory = DbProviderFactories.GetFactory("System.Data.SqlClient");
                    Provider = new SqlServer();
                    break;
                case TypeProvider.SqLite:
                    factory = DbProviderFactories.GetFactory("System.Data.SQLite");
                    Provider = new SQLite();
                    break;
                case TypeProvider.Oracle:
                    factory = DbProviderFactories.GetFactory("System.Data.OracleClient");
                    Provider = new Oracle();
                    break;
            }
            
            if (Connection == null)
            {
                Connection = factory.CreateConnection();
            }
        }
        /// <summary>
        /// Normalises null collections, then resolves the key property from the default; a returned
        /// key cannot be requested without a key property.
        /// </summary>
        private void ExecuteInsert(Insert command)
        {
            if (command.SetProperties == null)
                command.SetProperties = new Dictionary<string, string>();

            if (command.DetermineProperties == null)
                command.DetermineProperties = new List<string>();
                        
            if (String.IsNullOrEmpty(command.KeyProperty))
                command.KeyProperty = KeyPropertyDefault;

            if (command.ReturnKeyProperty && String.IsNullOrEmpty(command.KeyProperty))
                throw new Exception("Key Property Required");
                                    
            using (DbCommand cm = Connection.CreateCommand())
            {
                cm.Transaction = Transaction;
                
                var sql = Provider.CreateInsert(command);

                cm.CommandText = sql;
                if (command.ReturnKeyProperty)
                {
                    // ExecuteScalar reads the first column of the first result set; the SQLite
                    // provider appends "SELECT last_insert_rowid();" so that this value is the new
                    // row id.
                    var value = cm.ExecuteScalar();
                    var key = command.Entity.GetType().GetProperty(command.KeyProperty);
                    if (key != null)
                    {
                        // The id is converted to the property's own type. For example, SQLite
                        // returns Int64 7, which becomes 7 for an int property; if the entity has
                        // no property of that name, the value is dropped.
                        key.SetValue(command.Entity, Convert.ChangeType(value, key.PropertyType), null);
                    }
                }
                else
                    cm.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// A null Values list is replaced so the provider can always read it as a list.
        /// </summary>
        private void ExecuteDelete(Delete command)
        {            
            if (command.Values == null)
                command.Values = new List<object>();
            
            using (DbCommand cm = Connection.CreateCommand())
            {
                cm.Transaction = Transaction;
                
                var sql = Provider.CreateDelete(command);

                cm.CommandText = sql;
                cm.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Fills in the same defaults as ExecuteInsert, plus Values, before the provider builds the
        /// UPDATE statement.
        /// </summary>
        private void ExecuteUpdate(Update command)
        {        
            if (command.SetProperties == null)
                command.SetProperties = new Dictionary<string, string>();
                        
            if (command.DetermineProperties == null)
                command.DetermineProperties = new List<string>();

            if (command.Values == null)
                command.Values = new List<object>();

            if (String.IsNullOrEmpty(command.KeyProperty))
                command.KeyProperty = KeyPropertyDefault;

            using (DbCommand cm = Connection.CreateCommand())
            {
                cm.Transaction = Transaction;
                
                var sql = Provider.CreateUpdate(command);

                cm.CommandText = sql;
                cm.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Reads rows for a query and maps each row onto a TResult instance, setting each property
        /// named in columnsSelect. The connection is opened when closed and is left open
        /// afterwards; it is not enlisted in any transaction.
        /// </summary>
        private List<TResult> ExecuteReader<TResult>(string commandText, string typeName, List<string> columnsSelect)
        {
            lock (LockExecution)
            {
                List<TResult> results = new List<TResult>();
                Type type = typeof(TResult);

                bool createType = false;

                // Only object triggers a generated class; any other TResult is filled directly
                // through its own properties.
                if (type == typeof(object))
                {
                    createType = false;
                }
                else
                {
                    createType = true;
                }

                if (Connection.State == ConnectionState.Closed)
                    Connection.Open();

                using (var cm = Connection.CreateCommand())
                {
                    cm.CommandText = commandText;
                    Console.WriteLine(commandText);
                    using (var dr = cm.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // The class is built once per call, from the first row's schema. An
                            // empty result creates no class and returns an empty list, and every
                            // call creates a new class.
                            if (!createType)
                            {
                                createType = true;
                                var columns = new Dictionary<string, Type>();
                                // A non-empty column list restricts the class to the listed
                                // columns. An empty list is filled with every column of the
                                // reader, which also changes the caller's list, so the loop below
                                // sets all of them.
                                Boolean columnsCheck = columnsSelect.Count > 0;
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    var name = dr.GetName(i);
                                    if (columnsCheck)
                                    {
                                        if (columnsSelect.Contains(name))
                                        {
                                            columns.Add(name, dr.GetFieldType(i));
                                        }
                                    }
                                    else
                                    {
                                        columnsSelect.Add(name);
                                        columns.Add(name, dr.GetFieldType(i));
                                    }
                                }
                                type = CreateNewType(typeName, columns);
                            }

                            // Needs a public parameterless constructor; a TypeBuilder class with
                            // no constructor defined receives a default one.
                            var result = (TResult)Activator.CreateInstance(type);
                            foreach (string column in columnsSelect)
                            {
                                // The lookup is by exact, case-sensitive column name against the
                                // object's runtime type.
                                var p = result.GetType().GetProperty(column);
                                object v = null;
                                // DBNull is turned into null. For a generic property type such as
                                // int?, the value is converted to the underlying int, so an Int64
                                // 7 is stored as 7.
                                if (dr[column].GetType().FullName == "System.DBNull")
                                    v = null;
                                else
                                    v = Convert.ChangeType(dr[column], p.PropertyType.IsGenericType ? Nullable.GetUnderlyingType(p.PropertyType) : p.PropertyType);


                                p.SetValue(result, v, null);
                            }
                            results.Add(result);
                        }
                    }
                    
                    return results;
                }
            }            
        }
        /// <summary>
        /// Builds a public class with one private backing field and one read/write property per
        /// column, each typed as the reader reported it.
        /// </summary>
        private Type CreateNewType(string typeName, Dictionary<string, Type> columns)
        {            
            // A dynamic module cannot hold two types with the same name, so a Guid fragment is
            // appended: the first 11 characters with the hyphen removed, for example "Users_"
            // followed by 10 hex digits.
            typeName = typeName + "_" + Guid.NewGuid().ToString().Substring(0, 11).Replace("-", "");

            TypeBuilder type = Module.DefineType(typeName, TypeAttributes.Public);

            foreach (KeyValuePair<string, Type> column in columns)
            {
                string columnName = column.Key;

                // The backing field name is the column name prefixed with an underscore, so a
                // column "Age" is stored in "_Age".
                FieldBuilder fieldProperty = type.DefineField("_" + columnName, column.Value, FieldAttributes.Private);
                PropertyBuilder property = type.DefineProperty(columnName, System.Reflection.PropertyAttributes.None, column.Value,
                    new Type[] { column.Value });
                MethodAttributes GetSetAttr =
                    MethodAttributes.Public | MethodAttributes.HideBySig;
                // Define the "get" accessor method
                MethodBuilder currGetPropMthdBldr =
                    type.DefineMethod("get_" + columnName, GetSetAttr, column.Value, Type.EmptyTypes);
                ILGenerator currGetIL = currGetPropMthdBldr.GetILGenerator();
                // The getter loads this, reads the backing field and returns it.
                currGetIL.Emit(OpCodes.Ldarg_0);
                currGetIL.Emit(OpCodes.Ldfld, fieldProperty);
                currGetIL.Emit(OpCodes.Ret);

                // Define the "set" accessor method
                MethodBuilder currSetPropMthdBldr =
                    type.DefineMethod("set_" + columnName, GetSetAttr, null, new Type[] { column.Value });
                ILGenerator currSetIL = currSetPropMthdBldr.GetILGenerator();
                // The setter loads this and the incoming value, then stores the value into the
                // backing field.
                currSetIL.Emit(OpCodes.Ldarg_0);
                currSetIL.Emit(OpCodes.Ldarg_1);
                currSetIL.Emit(OpCodes.Stfld, fieldProperty);
                currSetIL.Emit(OpCodes.Ret);

                // Last, we must map the two methods created above to our PropertyBuilder to 
                // their corresponding behaviors, "get" and "set" respectively. 
                property.SetGetMethod(currGetPropMthdBldr);
                property.SetSetMethod(currSetPropMthdBldr);
            }

            // The type cannot be instantiated until CreateType bakes it; the properties are only
            // usable after this call.
            return type.CreateType();
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Releases the transaction, closes an open connection, then disposes the provider and the
        /// connection, in that order.
        /// </summary>
        public void Dispose()
        {
            if (Transaction != null)
                Transaction.Dispose();

            if (Connection.State == ConnectionState.Open)
                Connection.Close();
           
            Provider.Dispose();            
            Connection.Dispose();

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
