/*
 * Each test resets the trips, trips_billing, assets and drivers tables to its own rows, writes the
 * reports the Trafilog service rereads per request, and runs the batch until it exits. It then
 * checks the console output and the trips_billing names. Each Execute opens its own connection, so
 * setup, the batch and the checks share only the database.
 */
using System.Diagnostics;
using MySql.Data.MySqlClient;
using Xunit;

namespace RecalVA.Tests
{
    // Runs the built batch as a user does, against the tracker database and the Trafilog stand-in
    // that run.sh sets up (RECALVA_DB, TRAFILOG_URL, TRAFILOG_REPORTS).
    public class BatchTests
    {
        /// <summary>
        /// Billing name the tests seed, and expect to remain wherever no driver is resolved.
        /// </summary>
        const string Unknown = "SIN INFORMACION DE UNIDAD";

        static string Run(string rows, string reports, string trafilogUrl = null)
        {
            // The deletes run first in the same command, so every test starts with only the rows
            // it passes in.
            Execute("delete from trips; delete from trips_billing; delete from assets; delete from drivers; " + rows);
            File.WriteAllText(Environment.GetEnvironmentVariable("TRAFILOG_REPORTS"), reports);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RecalVA.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Without this override the child process inherits TRAFILOG_URL from the test
            // environment.
            if (trafilogUrl != null)
                start.Environment["TRAFILOG_URL"] = trafilogUrl;
            using var process = Process.Start(start);
            // Closing input at once means any read of standard input by the batch gets
            // end-of-input instead of blocking.
            process.StandardInput.Close();
            // Output is drained before WaitForExit, so a full pipe cannot stall the child while
            // the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static object Execute(string sql, int trip = 0)
        {
            using var conn = new MySqlConnection(Environment.GetEnvironmentVariable("RECALVA_DB"));
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            // @trip is bound on every call, 0 by default, whether or not the SQL uses it.
            cmd.Parameters.AddWithValue("@trip", trip);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// concat_ws skips NULL, so a row with no worker id yields just the name, for example
        /// 'PEDRO', with no trailing space.
        /// </summary>
        static string Billing(int trip) =>
            (string)Execute("select concat_ws(' ', driver_name, driver_worker_id) from trips_billing where trip=@trip", trip);

        [Fact]
        public void SelectedTripsGetTheReportedDriver()
        {
            // Only trips 1 and 2 are expected to be walked: trip 3 differs from trip 1 by date,
            // trip 4 by its last column, and trip 5 already has a name. Trip 1's 07:00-08:00
            // window drops the 06:59 report and returns JUAN PEREZ before ANA DIAZ, and the first
            // one is expected.
            string output = Run(
                "insert into assets values ('120','A1'),('121','A2'),('122','A3');" +
                "insert into drivers values ('JUAN PEREZ',101),('ANA DIAZ',102);" +
                "insert into trips values (1,'120','2025-05-21','07:00','08:00',5),(2,'121','2025-05-21','09:00','10:00',8)," +
                "(3,'120','2025-05-22','07:00','08:00',5),(4,'120','2025-05-21','07:00','08:00',9),(5,'122','2025-05-21','07:00','08:00',6);" +
                $"insert into trips_billing values (1,'{Unknown}',NULL),(2,'{Unknown}',NULL),(3,'{Unknown}',NULL),(4,'{Unknown}',NULL),(5,'PEDRO',NULL);",
                "A1,2025-05-21,06:59,ANA DIAZ,120\nA1,2025-05-21,07:30,JUAN PEREZ,120\nA1,2025-05-21,07:40,ANA DIAZ,120\n" +
                "A2,2025-05-21,09:15,ANA DIAZ,121\nA3,2025-05-21,07:30,JUAN PEREZ,122\n");

            Assert.Contains("Registro: 1\n", output);
            Assert.Contains("Registros Recorridos: 2\n", output);
            Assert.Contains("FIN de proceso. Encontrados: 2  No encontrados:0", output);
            Assert.Equal("JUAN PEREZ 101", Billing(1));
            Assert.Equal("ANA DIAZ 102", Billing(2));
            Assert.Equal(Unknown, Billing(3));
            Assert.Equal(Unknown, Billing(4));
            Assert.Equal("PEDRO", Billing(5));
        }

        [Fact]
        public void TripsWithoutTrackerReportDriverOrWorkerStayAsTheyWere()
        {
            // Each trip fails one way: 11's asset has no tracker, 12's only report at 08:30 falls
            // outside its window, 13's report has an empty driver name, and 14's driver NADIE has
            // no worker id.
            string output = Run(
                "insert into assets values ('130',NULL),('131','A31'),('132','A32'),('133','A33');" +
                "insert into drivers values ('JUAN PEREZ',101);" +
                "insert into trips values (11,'130','2025-05-21','07:00','08:00',5),(12,'131','2025-05-21','07:00','08:00',5)," +
                "(13,'132','2025-05-21','07:00','08:00',5),(14,'133','2025-05-21','07:00','08:00',5);" +
                $"insert into trips_billing values (11,'{Unknown}',NULL),(12,'{Unknown}',NULL),(13,'{Unknown}',NULL),(14,'{Unknown}',NULL);",
                "A30,2025-05-21,07:30,JUAN PEREZ,130\nA31,2025-05-21,08:30,JUAN PEREZ,131\nA32,2025-05-21,07:30,,132\nA33,2025-05-21,07:30,NADIE,133\n");

            Assert.Contains("gps_tracker_id es nulo del id de la tabla assets: 11", output);
            Assert.Contains("No se encontró ningún nodo LOCATION.", output);
            Assert.Contains("Driver name is nulo or empty en Traffilog.", output);
            Assert.Contains("No se encontro en la tabla drivers el Worker ID de: NADIE", output);
            Assert.Contains("Registros Recorridos: 4\n", output);
            // All four trips are walked, yet only one is counted as not found.
            Assert.Contains("FIN de proceso. Encontrados: 0  No encontrados:1", output);
            foreach (int trip in new[] { 11, 12, 13, 14 })
                Assert.Equal(Unknown, Billing(trip));
        }

        [Fact]
        public void UnreachableServiceEndsTheBatchWithNothingUpdated()
        {
            // Port 1 on loopback is expected to refuse the connection.
            string output = Run(
                "insert into assets values ('120','A1'); insert into drivers values ('JUAN PEREZ',101);" +
                $"insert into trips values (1,'120','2025-05-21','07:00','08:00',5); insert into trips_billing values (1,'{Unknown}',NULL);",
                "A1,2025-05-21,07:30,JUAN PEREZ,120\n", "http://127.0.0.1:1");

            Assert.Contains("Error en la petición", output);
            // The failure stops the batch before its summary line and before any billing update.
            Assert.DoesNotContain("FIN de proceso", output);
            Assert.Equal(Unknown, Billing(1));
        }
    }
}
