/*
 * Creates one SQLite database file per entry in Names, deleting any earlier copy first. Each file
 * gets an encryption password, then the whole SQL script is run into it and its full path is
 * printed.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace MakeAirportData
{
    /// <summary>
    /// Builds the six encrypted airport databases of src/Resources from src/Resources/AirportData.sql:
    /// mono MakeAirportData.exe [sql file] [output folder]
    /// </summary>
    class Program
    {
        static readonly string[] Names = { "P3D", "P3D4", "P3D5", "XPLN", "XPXI", "ELITE" };

        static void Main(string[] args)
        {
            // The default folder is four directories above the executable's folder, then
            // src/Resources.
            string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src", "Resources");
            string sql = File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(resources, "AirportData.sql"));
            string folder = args.Length > 1 ? args[1] : resources;

            foreach (string name in Names)
            {
                string file = Path.GetFullPath(Path.Combine(folder, name + "AirportData.db3"));
                // File.Delete raises no error if the file is absent, so first runs work.
                File.Delete(file);
                SQLiteConnection.CreateFile(file);

                using (SQLiteConnection connection = new SQLiteConnection("data source = " + file))
                {
                    connection.Open();
                    // Same password as AirportDataReader opens the file with.
                    connection.ChangePassword("YOUR_DB_PASSWORD");

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        // The whole script runs as one command, so every statement in it executes
                        // against each file.
                        command.ExecuteNonQuery();
                    }
                }

                Console.WriteLine(file);
            }
        }
    }
}
