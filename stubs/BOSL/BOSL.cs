// Stand-in for the platform library BOSL, which is not part of this project and can't be had here:
// running a statement on the ERP's database, and the ERP's date forms. Every date column holds whole
// seconds since 1970-01-01 (wall-clock time, no time zone); the text form of a date is yyyy-MM-dd,
// with " HH:mm:ss" after it when it has a time of day.
using System;
using System.Globalization;

namespace BOSL
{
    public static class databasesys
    {
        // Runs sql on the recordset's connection; throws when it fails.
        public static void SQLExec(ref ADODB.Recordset rs, ref string sql, ref bool nestedTrans, ref string fkey, ref string output, ref string table, ref long id, ref string op)
        {
            rs.ActiveConnection.Execute(sql);
        }
    }

    public static class localsetting
    {
        static readonly DateTime epoch = new DateTime(1970, 1, 1);

        public static string AyDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static long DateParse(ref string date)
        {
            if (date == "")
                return 0;
            DateTime d = DateTime.ParseExact(date, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return (long)(d - epoch).TotalSeconds;
        }

        public static string SQLgetDate()
        {
            return ((long)(DateTime.Now - epoch).TotalSeconds).ToString();
        }
    }
}
