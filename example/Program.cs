/*
 * Creates a Product table in a SQLite file, then drives a Store through one round of queued writes
 * and several reads, printing what comes back. The table is made first on its own raw connection,
 * because the Store only inserts, updates, deletes and selects against a table that must already
 * exist. Insert, Update and Delete only queue work, and Execute sends it, so the inserted keys are
 * printed only after the first Execute. Rows are printed by reflection, so one printer serves both
 * Product and the type built for a column subset.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SmartContainer;

namespace Example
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
        private DateTime _Created;
        public DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }
    }

    public class Store : DataContext<Tables>
    {
        public Store(string connectionString) : base(TypeProvider.SqLite, connectionString)
        {
            // Naming the key column here lets calls that take a bare key value, such as Update by
            // tea.Id, Delete by salt.Id and the select by id, know which column to match.
            KeyPropertyDefault = "Id";
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The optional first argument picks the database file; without it a fixed file in the
            // temp folder is reused across runs.
            var file = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example.db");
            var connectionString = "Data Source=" + file;

            using (var connection = new SQLiteConnection(connectionString))
            using (var cm = connection.CreateCommand())
            {
                connection.Open();
                // IF NOT EXISTS lets a rerun on the same file keep the table, so rows pile up and
                // the printed keys grow with each run.
                cm.CommandText = "CREATE TABLE IF NOT EXISTS Product (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Price REAL, Created DATETIME)";
                cm.ExecuteNonQuery();
            }

            using (var store = new Store(connectionString))
            {
                var tea = new Product() { Name = "Tea", Price = 2.5, Created = DateTime.Now };
                var jam = new Product() { Name = "Jam", Price = 4, Created = DateTime.Now };
                var salt = new Product() { Name = "Salt", Price = 0.8, Created = DateTime.Now };
                // returnKeyProperty: true leaves Id out of the inserted columns so AUTOINCREMENT
                // assigns it, and the new key is written back into the entity.
                store.Insert(Tables.Product, tea, returnKeyProperty: true);
                store.Insert(Tables.Product, jam, returnKeyProperty: true);
                store.Insert(Tables.Product, salt, returnKeyProperty: true);
                store.Execute();
                Console.WriteLine("Inserted keys: {0}, {1}, {2}", tea.Id, jam.Id, salt.Id);

                tea.Name = "Green tea";
                store.Update(Tables.Product, tea, tea.Id);
                // With no entity the only SET column is Price, whose value is the SQL text Price *
                // 2 used as is; {0} in where takes 'Jam', so only Jam's price doubles.
                store.Update(Tables.Product, null, setProperties: new Dictionary<string, string>() { { "Price", "Price * 2" } },
                    where: "Name = {0}", values: new List<object>() { "Jam" });
                store.Delete(Tables.Product, salt.Id);
                store.Execute();

                Console.WriteLine("All products:");
                store.ExecuteSelect<Product>(Tables.Product).ForEach(Print);
                Console.WriteLine("Product {0}:", tea.Id);
                store.ExecuteSelect<Product>(Tables.Product, tea.Id).ForEach(Print);
                Console.WriteLine("Names, into a type built from the reader:");
                // With object as the row type and a property list, each row is an instance of a
                // type built with just Id and Name.
                store.ExecuteSelect<object>(Tables.Product, determineProperties: new List<string>() { "Id", "Name" }).ForEach(Print);
                Console.WriteLine("Products over 5:");
                store.ExecuteQuery<Product>("SELECT * FROM Product WHERE Price > {0}", 5).ForEach(Print);
            }
        }

        private static void Print(object row)
        {
            // Lists every public property as "Name = value", so it works for any row type,
            // including the built one.
            Console.WriteLine("  " + String.Join(", ", row.GetType().GetProperties().Select(o => o.Name + " = " + o.GetValue(row, null)).ToArray()));
        }
    }
}
