/*
 * Finds the trips of one fixed day whose billing row still holds the placeholder driver name, asks
 * a tracking web service which driver was recorded on each trip's vehicle and time window, and
 * writes that driver's name and worker ID back into trips_billing. One connection streams the trip
 * rows while a second connection runs the driver lookup and the update for each row, opened and
 * closed inside the loop. A row is skipped, with a console message, when its asset has no tracker,
 * the service returns no driver, or the driver is not in the drivers table. Totals are printed at
 * the end.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Linq;

namespace RecalVA
{
    class Program
    {
        static async Task Main(string[] args)
        {
            string v_asset_id = "";
            // This date has to match the start_date literal in the query below, because the query
            // picks the trips and fecha is the date sent to the service.
            string fecha = "2025-05-21";
            string hora_inicio = "";
            string hora_fin = "";

            // encontrados counts trips whose billing row was updated; no_encontrados counts only
            // responses without a LOCATION node, so trips skipped for a missing tracker, an empty
            // driver or an unknown worker add to neither.
            int encontrados = 0;
            int no_encontrados = 0;

            int recorridos = 0;

            //----------------------TODAS
            string SQL = "select t.id,t.car,t.start_date,t.start_time,t.end_time,tb.driver_name,tb.driver_worker_id,aa.gps_tracker_id from trips t  " +
                       "inner join trips_billing tb on tb.trip=t.id " +
                       "inner join assets aa on aa.description=t.car " +
                       "where t.start_date='2025-05-21' and t.status in (5,6,7,8) and tb.driver_name='SIN INFORMACION DE UNIDAD' and t.car <>1 and t.car <> 0 ";

            // The environment variable takes precedence; the literal is used only when it is
            // unset.
            string connectionString = Environment.GetEnvironmentVariable("RECALVA_DB") ?? "server=db.example;port=3306;database=tracker;uid=<DB_USER>;pwd=<DB_PASSWORD>;";
            string trafilogUrl = Environment.GetEnvironmentVariable("TRAFILOG_URL") ?? "http://203.0.113.10:8082";

            using var conn = new MySqlConnection(connectionString);

            // A second connection is needed because the first stays busy with the open reader
            // until the loop ends, and MySqlConnection does not run another command while a reader
            // is open on it.
            using var conn2 = new MySqlConnection(connectionString);

            try
            {

                conn.Open();

                using var cmd = new MySqlCommand(SQL, conn);
                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    Console.WriteLine(" ");
                    Console.WriteLine("-----------------------------------------------------");
                    recorridos++;

                    Console.WriteLine("Registro: " + recorridos.ToString());

                    int id = reader.GetInt32("id");

                    string nombre = reader.GetString("car");

                    // A NULL tracker ID becomes an empty string so the check below can skip the
                    // row.
                    v_asset_id = reader.IsDBNull(reader.GetOrdinal("gps_tracker_id"))
                                   ? string.Empty
                                   : reader.GetString("gps_tracker_id");

                    if (v_asset_id == string.Empty)
                    {
                        Console.WriteLine("gps_tracker_id es nulo del id de la tabla assets: " + id.ToString());
                        Console.WriteLine("No se continua con el proceso");
                        continue;
                    }
                    else
                    {

                        hora_inicio = reader.GetTimeSpan("start_time").ToString();
                        hora_fin = reader.GetTimeSpan("end_time").ToString();

                        // TimeSpan.ToString gives hh:mm:ss, so cutting three characters leaves
                        // hh:mm; for example 08:15:00 becomes 08:15. A span of one day or more
                        // keeps its d. prefix.
                        hora_inicio = hora_inicio.Substring(0, hora_inicio.Length - 3); // elimina últimos 3 caracteres
                        hora_fin = hora_fin.Substring(0, hora_fin.Length - 3); // elimina últimos 3 caracteres


                        //-------

                        using var client = new HttpClient();
                        string url = trafilogUrl + "/api/Trafilog/getVehicleTrips?ASSET_ID=" + v_asset_id + "&DATE=" + fecha + "&START_TIME=" + hora_inicio + "&END_TIME=" + hora_fin;
                        Console.WriteLine("Trip_id: " + reader.GetInt32("id").ToString());
                        Console.WriteLine(url);

                        // Any failure here, in the parse below or in the database calls leaves the
                        // loop through the catch, so the remaining rows are not processed and the
                        // totals are not printed.
                        string xmlContent = await client.GetStringAsync(url);

                        XDocument xmlDoc = XDocument.Parse(xmlContent);

                        // Only the first LOCATION node is read; its attributes are taken as the
                        // driver and vehicle for the whole trip.
                        var firstLocation = xmlDoc.Descendants("LOCATION").FirstOrDefault();

                        if (firstLocation != null)
                        {
                            string driver = firstLocation.Attribute("DRIVER_NAME")?.Value;
                            string car = firstLocation.Attribute("VEHICLE_NUMBER")?.Value;


                            Console.WriteLine("DRIVER_NAME: " + driver);
                            Console.WriteLine("VEHICLE_NUMBER: " + car);


                            // This skip happens before conn2 is opened, so it leaves no connection
                            // open.
                            if ((driver == null) || (string.IsNullOrEmpty(driver)))
                            {
                                Console.WriteLine("Driver name is nulo or empty en Traffilog.");
                                Console.WriteLine("No se continua con el proceso");
                                continue;
                            }


                            //----- ACTUALIZA TABLA TRIPS_BILLING.driver_name de acuerdo a la fecha y hora del trip.

                            string SQL2 = "select worker_id from drivers where name=@driver union all select 'no_encontrado' limit 1   ";

                            // The second SELECT supplies the marker row when no driver matches,
                            // and LIMIT 1 keeps a single row, so ExecuteScalar gets a value either
                            // way; when several drivers share the name, only one worker_id is
                            // used.
                            conn2.Open();

                            string worker_id_val = "";

                            using (var cmd2 = new MySqlCommand(SQL2, conn2))
                            {
                                cmd2.Parameters.AddWithValue("@driver", driver);

                                object result = cmd2.ExecuteScalar(); // Obtiene la primera columna de la primera fila

                                // worker_id is handled as text from here on and is bound as a
                                // string in the update.
                                worker_id_val = result.ToString();


                            }



                            if (worker_id_val == "no_encontrado")
                            {

                                Console.WriteLine("No se encontro en la tabla drivers el Worker ID de: " + driver.ToString());
                                Console.WriteLine("No se continua con el proceso");

                            }
                            else
                            {
                                Console.WriteLine("Worker_id " + worker_id_val);

                                // The trip ID comes from the current reader row, so only that
                                // trip's billing row is changed, and both its name and worker ID
                                // are overwritten.
                                string SQL_Update = "update trips_billing set driver_worker_id=@worker_id, driver_name=@driver where trip=" + reader.GetInt32("id").ToString();
                                Console.WriteLine(SQL_Update);

                                using (var cmd2 = new MySqlCommand(SQL_Update, conn2))
                                {
                                    cmd2.Parameters.AddWithValue("@worker_id", worker_id_val);
                                    cmd2.Parameters.AddWithValue("@driver", driver);

                                    // Zero affected rows still counts as found below.
                                    int filasAfectadas = cmd2.ExecuteNonQuery();

                                    Console.WriteLine($"Filas actualizadas: {filasAfectadas}");

                                }


                                encontrados++;

                            }

                            // Closing here lets the next row's Open succeed; it is reached on both
                            // the found and not-found worker paths.
                            conn2.Close();
                        }
                        else
                        {
                            Console.WriteLine("No se encontró ningún nodo LOCATION.");

                            no_encontrados++;

                        }


                        //---------



                    }

                }

                Console.WriteLine(" ");
                Console.WriteLine(" ");

                Console.WriteLine("Registros Recorridos: " + recorridos.ToString());


                Console.WriteLine("FIN de proceso. Encontrados: " + encontrados.ToString() + "  No encontrados:" + no_encontrados.ToString());
                conn.Close();

                // Waits for Enter before exiting; on success a second wait follows after the try
                // block.
                Console.ReadLine();

            }
            catch (Exception ex)
            {
                // Only the message is printed, not which trip row was being processed.
                Console.WriteLine("Error en la petición: " + ex.Message);

                Console.ReadLine();
            }


            //----------------------------

            Console.ReadLine();


            //-------------------------------

        }
    }


}
