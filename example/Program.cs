using System;

namespace ixneNexExample
{
    /// <summary>
    /// Opens the SQLite file given first, runs each further argument as SQL, then lists every
    /// table with its fields.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var db = new ixneNex.mjSQLite();
            if (!db.DBOpen("Data Source=" + args[0]))
                return 1;

            for (int i = 1; i < args.Length; i++)
                Console.WriteLine(db.ExecuteNonQuery(args[i]) + " <- " + args[i]);

            foreach (System.Data.DataRow tbl in db.GetSchema_Tables().Rows)
            {
                Console.WriteLine(tbl["TABLE_NUM"] + ". " + tbl["TABLE_NAME"]);
                Console.WriteLine("   F_ORD | F_KEY | F_NAME | F_TYPE | F_SIZE | F_DEF | F_NULL | F_DESC");
                foreach (System.Data.DataRow fld in db.GetSchema_Fields(tbl["TABLE_NAME"].ToString()).Rows)
                    Console.WriteLine("   " + string.Join(" | ", fld.ItemArray));
            }

            db.DBClose();
            return 0;
        }
    }
}
