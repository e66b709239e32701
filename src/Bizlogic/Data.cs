/*
 * Runs SQL against a SQLite file with values bound to positional ? marks, and maps a single row
 * onto a plain object. A DB opens its connection in the constructor and keeps it until CloseConn.
 * Each Execute method builds a fresh command through Command. ProjectDB and ProjectDB2 only
 * remember a path and hand out a new DB or CommonDataRow2 on each call. CommonDataRow2.Init opens
 * its own DB, reads the row matching its key, closes the connection, then copies columns into
 * same-named properties of a new T.
 */
using System;
using System.Data;
using System.Reflection;
using Mono.Data.Sqlite;
using Alvorio.Data;

namespace Alvorio.Data
{
    /// <summary>A connection to a SQLite database file; values are bound to the ? marks in order.</summary>
    public class DB
    {
        private readonly SqliteConnection conn;

        public DB(string file)
        {
            // The connection stays open from construction onward, so the caller must call
            // CloseConn when finished.
            conn = new SqliteConnection("Data Source=" + file);
            conn.Open();
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            // Values bind in argument order, and null becomes DBNull.Value so it is stored as SQL
            // NULL; ("a=? and b=?", 5, null) binds 5, then NULL.
            foreach (object value in values) cmd.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
            return cmd;
        }

        public DataView ExecuteDataView(string sql, params object[] values)
        {
            DataTable table = new DataTable();
            new SqliteDataAdapter(Command(sql, values)).Fill(table);
            return table.DefaultView;
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return Command(sql, values).ExecuteNonQuery();
        }

        public int ExecuteToInt(string sql, params object[] values)
        {
            object value = Command(sql, values).ExecuteScalar();
            // ExecuteScalar gives null when there are no rows and DBNull when the first column is
            // NULL, and both return 0; a count of 3 returned as a long converts to 3.
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }

        public void CloseConn()
        {
            conn.Close();
        }
    }

    /// <summary>
    /// Holds a key column's name, the type its value is converted to before binding, and the value.
    /// </summary>
    public class DataField
    {
        public string Name;
        public Type Type;
        public object Value;

        public DataField(string name, Type type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }
    }
}

namespace TorveRex.Bizlogic.ECON
{
    public class ProjectDB
    {
        private readonly string file;

        public ProjectDB(string file) { this.file = file; }

        /// <summary>
        /// Each call opens a new connection, which the caller closes.
        /// </summary>
        public DB GetProjectDB() { return new DB(file); }
    }

    public class ProjectDB2<T> where T : new()
    {
        private readonly string file;

        public ProjectDB2(string file) { this.file = file; }

        public CommonDataRow2<T> GetCommonDataRow(string table, DataField key) { return new CommonDataRow2<T>(file, table, key); }
    }

    /// <summary>One row of a table, read by its key into a T whose properties take the columns of the same name.</summary>
    public class CommonDataRow2<T> where T : new()
    {
        private readonly string file, table;
        private readonly DataField key;
        public T POCO_Entity;

        public CommonDataRow2(string file, string table, DataField key)
        {
            this.file = file;
            this.table = table;
            this.key = key;
        }

        public void Init()
        {
            DB db = new DB(file);
            // The key value is converted to key.Type before binding, so the string "5" with
            // typeof(int) binds 5. The view holds its data in memory, so the connection can close
            // before mapping.
            DataView dv = db.ExecuteDataView("select * from " + table + " where " + key.Name + "=?", Convert.ChangeType(key.Value, key.Type));
            db.CloseConn();
            // T is created even when no row matches, so POCO_Entity is never null after Init; with
            // no rows it keeps T's defaults.
            POCO_Entity = new T();
            if (dv.Count == 0) return;
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                // Only properties whose name matches a column are set, and NULL columns keep the
                // property's initial value. ChangeType turns, for example, a SQLite long 0 into an
                // int.
                if (dv.Table.Columns.Contains(property.Name) && !(dv[0][property.Name] is DBNull))
                    property.SetValue(POCO_Entity, Convert.ChangeType(dv[0][property.Name], property.PropertyType));
            }
        }
    }
}
