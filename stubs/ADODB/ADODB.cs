// Stand-in for ADO (ADODB, a COM library that does not exist on these machines), over Npgsql and PostgreSQL.
// Only the members that the library and its callers use. The SQL stays as written, but for one form that
// PostgreSQL does not take: "SELECT TOP n ..." is run as the same query with "LIMIT n" at its end.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Npgsql;

namespace ADODB
{
    public enum CursorTypeEnum { adOpenUnspecified = -1 }

    public enum LockTypeEnum { adLockUnspecified = -1 }

    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    public class Connection
    {
        internal NpgsqlConnection Npgsql;

        public void Open(string connectionString)
        {
            Npgsql = new NpgsqlConnection(connectionString);
            Npgsql.Open();
        }

        public void Close()
        {
            Npgsql.Close();
        }

        // Runs a statement that returns no rows; throws when it fails.
        public int Execute(string sql)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, Npgsql))
                return cmd.ExecuteNonQuery();
        }

        internal NpgsqlCommand Command(string sql)
        {
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (top.Success)
                sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            return new NpgsqlCommand(sql, Npgsql);
        }
    }

    public class Field
    {
        public object Value { get; internal set; }
    }

    public class Fields
    {
        readonly Recordset owner;

        internal Fields(Recordset owner)
        {
            this.owner = owner;
        }

        public Field this[string name]
        {
            get
            {
                int i = owner.names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
                return new Field { Value = owner.rows[owner.position][i] };
            }
        }
    }

    public class Recordset
    {
        internal List<string> names = new List<string>();
        internal List<object[]> rows = new List<object[]>();
        internal int position;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Connection ActiveConnection { get; set; }
        public ObjectStateEnum State { get; private set; }
        public Fields Fields { get; }
        public bool EOF => position >= rows.Count;

        // Reads the whole result at once, so the connection is free for other statements while this is open.
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
        {
            names.Clear();
            rows.Clear();
            position = 0;
            using (NpgsqlCommand cmd = ActiveConnection.Command(source.ToString()))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    names.Add(reader.GetName(i));
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            State = ObjectStateEnum.adStateOpen;
        }

        public void MoveNext()
        {
            position++;
        }

        public void Close()
        {
            State = ObjectStateEnum.adStateClosed;
            names.Clear();
            rows.Clear();
        }
    }
}
