/*
 * DataContextTests run each case against a fresh SQLite file in its own temp folder, made by the
 * constructor and removed by Dispose, since xUnit builds a new instance for each test. They check
 * queuing and Execute, key write-back, failure handling, the ways to select, and building a
 * context on an existing connection. ProviderTests check only generated text: each dialect's
 * statements for the same entity, and ConvertValue under a culture whose decimal and time
 * separators differ from the invariant ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SmartContainer;
using SmartContainer.Commands;
using SmartContainer.Providers;
using Xunit;

namespace SmartContainer.Tests
{
    public enum Tables { Product }

    public class Product
    {
        private int _Id;
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        private String _Name;
        public String Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        private double _Price;
        public double Price
        {
            get { return _Price; }
            set { _Price = value; }
        }
        private int _Stock;
        public int Stock
        {
            get { return _Stock; }
            set { _Stock = value; }
        }
        private DateTime _Created;
        public DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }
    }

    /// <summary>
    /// Two ways in: a provider plus a connection string, or an existing connection whose type
    /// decides the provider.
    /// </summary>
    public class Store : DataContext<Tables>
    {
        public Store(TypeProvider typeProvider, string connectionString) : base(typeProvider, connectionString)
        {
            KeyPropertyDefault = "Id";
        }
        public Store(DbConnection connection) : base(connection)
        {
            KeyPropertyDefault = "Id";
        }
    }

    public class DataContextTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance keeps each test's database apart.
        /// </summary>
        private readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string ConnectionString;

        public DataContextTests()
        {
            Directory.CreateDirectory(Folder);
            ConnectionString = "Data Source=" + Path.Combine(Folder, "store.db");
            using (var connection = new SQLiteConnection(ConnectionString))
            using (var cm = connection.CreateCommand())
            {
                connection.Open();
                // A plain CREATE TABLE suffices because every test starts with a new file.
                cm.CommandText = "CREATE TABLE Product (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Price REAL, Stock INTEGER, Created DATETIME)";
                cm.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Seeds two rows that get Ids 1 and 2; the second name holds an apostrophe so quote
        /// doubling is exercised by every test using it. The caller disposes the returned store.
        /// </summary>
        private Store Seeded()
        {
            var store = new Store(TypeProvider.SqLite, ConnectionString);
            store.Insert(Tables.Product, new Product() { Name = "Tea", Price = 2.5, Stock = 3 }, returnKeyProperty: true);
            store.Insert(Tables.Product, new Product() { Name = "O'Brien's jam", Price = 4, Stock = 9 }, returnKeyProperty: true);
            store.Execute();
            return store;
        }

        [Fact]
        public void InsertReturnsKeysAndExecuteCommitsOneTransaction()
        {
            var tea = new Product() { Name = "Tea" };
            var jam = new Product() { Name = "Jam" };
            using (var store = new Store(TypeProvider.SqLite, ConnectionString))
            {
                store.Insert(Tables.Product, tea, returnKeyProperty: true);
                store.Insert(Tables.Product, jam, returnKeyProperty: true);
                store.Execute();
                // A fresh AUTOINCREMENT table hands out 1 and 2, and both keys are written back
                // into the entities.
                Assert.Equal(new[] { 1, 2 }, new[] { tea.Id, jam.Id });
                Assert.Empty(store.Commands);

                store.Insert(Tables.Product, new Product() { Name = "Lost" }, returnKeyProperty: true);
                // No Missing column exists, so this batch fails; the final read of Tea, Jam, Milk
                // shows that Lost, queued before it, did not stay either.
                store.Insert(Tables.Product, new Product(), setProperties: new Dictionary<string, string>() { { "Missing", "1" } });
                Assert.ThrowsAny<Exception>(() => store.Execute());
                // Even after a failure the queue is emptied and the connection closed, so the
                // store can take new work.
                Assert.Empty(store.Commands);
                Assert.Equal(System.Data.ConnectionState.Closed, store.Connection.State);

                store.Insert(Tables.Product, new Product() { Name = "Milk" }, returnKeyProperty: true);
                store.Execute();
            }
            // A second store reads only what was committed.
            using (var store = new Store(TypeProvider.SqLite, ConnectionString))
                Assert.Equal(new[] { "Tea", "Jam", "Milk" }, store.ExecuteSelect<Product>(Tables.Product).Select(o => o.Name));
        }

        [Fact]
        public void UpdateByKeyAndByWhereWithSetProperties()
        {
            using (var store = Seeded())
            {
                var created = new DateTime(2026, 1, 2, 3, 4, 5);
                // An update by key 1 rewrites every column except Id from the entity.
                store.Update(Tables.Product, new Product() { Name = "Green tea", Price = 3, Stock = 3, Created = created }, 1);
                // 3.5 fills {0}: tea's price 3 is below it and jam's 4 is not, so only tea's Stock
                // drops from 3 to 2.
                store.Update(Tables.Product, null, setProperties: new Dictionary<string, string>() { { "Stock", "Stock - 1" } }, where: "Price < {0}", values: new List<object>() { 3.5 });
                store.Execute();

                var rows = store.ExecuteSelect<Product>(Tables.Product);
                Assert.Equal(new[] { "Green tea", "O'Brien's jam" }, rows.Select(o => o.Name));
                Assert.Equal(new[] { 2, 9 }, rows.Select(o => o.Stock));
                // The date written through the SQLite provider reads back as the same DateTime.
                Assert.Equal(created, rows[0].Created);
            }
        }

        [Fact]
        public void DeleteByKeyAndByWhere()
        {
            using (var store = Seeded())
            {
                // Salt gets Id 3 with Stock 20; the key delete then removes 1 and Stock > 10
                // removes 3, while jam's 9 keeps Id 2.
                store.Insert(Tables.Product, new Product() { Name = "Salt", Stock = 20 }, returnKeyProperty: true);
                store.Execute();
                store.Delete(Tables.Product, 1);
                store.Delete(Tables.Product, "Stock > {0}", 10);
                store.Execute();

                Assert.Equal(new[] { 2 }, store.ExecuteSelect<Product>(Tables.Product).Select(o => o.Id));
            }
        }

        [Fact]
        public void ExecuteSelectByKeyByWhereByPropertiesAndIntoBuiltType()
        {
            using (var store = Seeded())
            {
                Assert.Equal("O'Brien's jam", store.ExecuteSelect<Product>(Tables.Product, 2).Single().Name);
                // Values fill {0} and {1} in list order.
                Assert.Equal(1, store.ExecuteSelect<Product>(Tables.Product, where: "Name = {0} AND Stock = {1}", values: new List<object>() { "Tea", 3 }).Single().Id);

                var names = store.ExecuteSelect<Product>(Tables.Product, determineProperties: new List<string>() { "Name" });
                Assert.Equal(new[] { "Tea", "O'Brien's jam" }, names.Select(o => o.Name));
                // Only Name is read, so other properties keep their defaults, e.g. Stock stays 0.
                Assert.All(names, o => Assert.Equal(0, o.Stock));

                // With object as the row type, a type is built whose properties follow the
                // requested list in order.
                var rows = store.ExecuteSelect<object>(Tables.Product, determineProperties: new List<string>() { "Id", "Name", "Stock" });
                var type = rows[0].GetType();
                Assert.Equal(new[] { "Id", "Name", "Stock" }, type.GetProperties().Select(o => o.Name));
                // SQLite integer columns come back as long, so the built properties carry the
                // reader's types: 2L and 9L, not int.
                Assert.Equal(2L, type.GetProperty("Id").GetValue(rows[1], null));
                Assert.Equal(new[] { "get_Id", "get_Name", "get_Stock" }, type.GetProperties().Select(o => o.GetGetMethod().Name));
                Assert.Equal("Tea", type.GetProperty("Name").GetValue(rows[0], null));
                Assert.Equal(9L, type.GetProperty("Stock").GetValue(rows[1], null));
            }
        }

        [Fact]
        public void ExecuteQueryPutsValuesIntoTheText()
        {
            using (var store = Seeded())
            {
                // The apostrophe in the value is doubled when put into the text, so the match
                // still finds the row.
                var rows = store.ExecuteQuery<Product>("SELECT * FROM Product WHERE Name = {0} AND Price > {1}", "O'Brien's jam", 1.5);
                Assert.Equal("O'Brien's jam", rows.Single().Name);
            }
        }

        [Fact]
        public void ContextOnConnectionUsesItsProvider()
        {
            // An OracleConnection, never opened, is enough to pick the Oracle provider.
            using (var store = new Store(new System.Data.OracleClient.OracleConnection()))
                Assert.Equal(TypeProvider.Oracle, store.TypeProvider);

            var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            // The store works on the connection it was given, already open here.
            using (var store = new Store(connection))
            {
                Assert.Equal(TypeProvider.SqLite, store.TypeProvider);
                var tea = new Product() { Name = "Tea" };
                store.Insert(Tables.Product, tea, returnKeyProperty: true);
                store.Execute();
                Assert.Equal("Tea", store.ExecuteSelect<Product>(Tables.Product, tea.Id).Single().Name);
            }
        }

        [Fact]
        public void CallsWithoutEntityOrKeyPropertyAreRefused()
        {
            using (var store = new Store(TypeProvider.SqLite, ConnectionString))
            {
                // With no default key, calls needing a key column throw while queuing, and Insert
                // with a null entity throws at once.
                store.KeyPropertyDefault = null;
                Assert.Equal("Entity Required", Assert.Throws<Exception>(() => store.Insert(Tables.Product, null)).Message);
                Assert.Equal("Key Property Required", Assert.Throws<Exception>(() => store.Delete(Tables.Product, 1)).Message);
                Assert.Equal("Key Property Required", Assert.Throws<Exception>(() => store.Update(Tables.Product, new Product(), 1)).Message);
                Assert.Equal("Key Property Required", Assert.Throws<Exception>(() => store.ExecuteSelect<Product>(Tables.Product, 1)).Message);
                // An insert asking for its key is accepted when queued and refused only at
                // Execute.
                store.Insert(Tables.Product, new Product(), returnKeyProperty: true);
                Assert.Equal("Key Property Required", Assert.Throws<Exception>(() => store.Execute()).Message);
            }
        }
    }

    public class ProviderTests
    {
        [Theory]
        [InlineData(TypeProvider.SqlServer,
            "INSERT INTO [Product] (Name,Price,Stock,Created) VALUES ('Tea',2.5,3,'2026-01-02T03:04:05');  SELECT SCOPE_IDENTITY(); ",
            "UPDATE [Product] SET Name = 'Tea',Price = 2.5,Stock = Stock - 1,Created = '2026-01-02T03:04:05' WHERE Id = 7;",
            "DELETE FROM [Product] WHERE Id = 7;",
            "SELECT Id,Name,Price,Stock,Created FROM [Product] WHERE Name = 'O''Brien';")]
        [InlineData(TypeProvider.Oracle,
            "INSERT INTO Product (Name,Price,Stock,Created) VALUES ('Tea',2.5,3,TO_DATE('2026-01-02 03:04:05', 'YYYY-MM-DD HH24:MI:SS'))",
            "UPDATE Product SET Name = 'Tea',Price = 2.5,Stock = Stock - 1,Created = TO_DATE('2026-01-02 03:04:05', 'YYYY-MM-DD HH24:MI:SS') WHERE Id = 7",
            "DELETE FROM Product WHERE Id = 7",
            "SELECT Id,Name,Price,Stock,Created FROM Product WHERE Name = 'O''Brien'")]
        public void ProviderWritesItsDialect(TypeProvider typeProvider, string insert, string update, string delete, string select)
        {
            // An empty connection string is enough because the store only builds text here and
            // nothing is executed.
            using (var store = new Store(typeProvider, ""))
            {
                var tea = new Product() { Id = 7, Name = "Tea", Price = 2.5, Stock = 3, Created = new DateTime(2026, 1, 2, 3, 4, 5) };
                // "Id" is the key property and true asks for its return, so Id is left out of the
                // insert.
                store.Insert(Tables.Product, tea, "Id", true);
                // An empty determineProperties keeps every column; Stock's value is replaced in
                // place by the raw expression.
                store.Update(Tables.Product, tea, 7, setProperties: new Dictionary<string, string>() { { "Stock", "Stock - 1" } }, determineProperties: new List<string>());
                store.Delete(Tables.Product, 7);

                Assert.Equal(insert, store.Provider.CreateInsert((Insert)store.Commands[0]));
                Assert.Equal(update, store.Provider.CreateUpdate((Update)store.Commands[1]));
                Assert.Equal(delete, store.Provider.CreateDelete((Delete)store.Commands[2]));
                // The Select is built directly, since only the provider's text is under test.
                var command = new Select() { TableName = Tables.Product, Where = "Name = {0}", Values = new List<object>() { "O'Brien" } };
                Assert.Equal(select, store.Provider.CreateSelect(command, store.Provider.GenerateColumnsSelect(typeof(Product), new List<string>())));
            }
        }

        [Fact]
        public void ConvertValueWritesSqlTextInvariantly()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // GetCultureInfo returns a read-only culture, so it is cloned before its time
            // separator is changed; de-DE already uses a comma for decimals, and "." for times
            // exposes any culture-dependent output.
            Thread.CurrentThread.CurrentCulture = (CultureInfo)CultureInfo.GetCultureInfo("de-DE").Clone();
            Thread.CurrentThread.CurrentCulture.DateTimeFormat.TimeSeparator = ".";
            try
            {
                using (var store = new Store(TypeProvider.SqLite, ""))
                {
                    var guid = Guid.NewGuid();
                    var values = new object[] { null, "O'Brien", 'x', guid, true, false, 2.5m, 1.25, Tables.Product, new DateTime(2026, 1, 2, 3, 4, 5), TimeSpan.FromHours(1) };
                    // Char, Guid and TimeSpan are quoted, the enum is its number, booleans are 1
                    // and 0, and the SQLite date keeps ':' despite the "." separator.
                    var expected = new[] { "null", "'O''Brien'", "'x'", "'" + guid + "'", "1", "0", "2.5", "1.25", "0", "'2026-01-02 03:04:05'", "'01:00:00'" };
                    Assert.Equal(expected, values.Select(o => store.Provider.ConvertValue(o)));
                    Assert.Equal("'2026-01-02T03:04:05'", new SqlServer().ConvertValue(values[9]));
                    Assert.Equal("TO_DATE('2026-01-02 03:04:05', 'YYYY-MM-DD HH24:MI:SS')", new Oracle().ConvertValue(values[9]));
                }
            }
            finally
            {
                // The culture belongs to the thread, so it is restored even when an assertion
                // fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
