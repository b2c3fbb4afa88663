// Stands in for the SQLite.Net-PCL connection, on top of sqlite-net-pcl's SQLiteConnection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    public class SQLiteConnection : SQLite.SQLiteConnection
    {
        // sqlite-net-pcl carries its own native SQLite, so the platform is not needed.
        public SQLiteConnection(ISQLitePlatform platform, string databasePath)
            : base(databasePath)
        {
        }

        public CreateTableResult CreateTable<T>()
        {
            return CreateTable(typeof(T));
        }

        // Every row of T's table; sqlite-net's own Table<T> needs new(), this reads through the mapping.
        public new List<T> Table<T>() where T : class
        {
            var mapping = GetMapping(typeof(T));
            return Query(mapping, "select * from \"" + mapping.TableName + "\"").Cast<T>().ToList();
        }

        // Updates the row whose key is the property marked with SQLite.Net's [PrimaryKey]; sqlite-net
        // itself knows only its own attribute's exact type.
        public new int Update(object obj, Type objType)
        {
            if (obj == null || objType == null)
            {
                return 0;
            }
            var mapping = GetMapping(objType);
            var key = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetCustomAttribute<SQLite.Net.Attributes.PrimaryKeyAttribute>(true) != null);
            if (key == null)
            {
                throw new NotSupportedException($"Cannot update {mapping.TableName}: it has no [PrimaryKey] property.");
            }
            var keyColumn = mapping.Columns.First(c => c.PropertyName == key.Name);
            var columns = mapping.Columns.Where(c => c != keyColumn).ToList();
            if (columns.Count == 0)
            {
                return 0;
            }
            var sets = string.Join(", ", columns.Select(c => "\"" + c.Name + "\" = ?"));
            var sql = $"update \"{mapping.TableName}\" set {sets} where \"{keyColumn.Name}\" = ?";
            var values = columns.Select(c => c.GetValue(obj)).Concat(new[] { keyColumn.GetValue(obj) }).ToArray();
            return Execute(sql, values);
        }
    }
}
