// Stand-in for the Trafilog GPS service, which cannot be reached here; for local runs and tests only.
// It answers getVehicleTrips from a CSV file of location reports, one a line:
// ASSET_ID,DATE,TIME,DRIVER_NAME,VEHICLE_NUMBER. The file is named at start (--reports FILE) and read on each request.
// Start: dotnet Trafilog.dll --urls http://127.0.0.1:8082 --reports reports.csv
using System.Xml.Linq;

var app = WebApplication.Create(args);
string reports = app.Configuration["reports"];

app.MapGet("/api/Trafilog/getVehicleTrips", (string ASSET_ID, string DATE, string START_TIME, string END_TIME) =>
{
    TimeSpan from = TimeSpan.Parse(START_TIME), to = TimeSpan.Parse(END_TIME);
    var locations = File.ReadLines(reports)
        .Select(line => line.Split(','))
        .Where(report => report[0] == ASSET_ID && report[1] == DATE
            && TimeSpan.Parse(report[2]) >= from && TimeSpan.Parse(report[2]) <= to)
        .Select(report => new XElement("LOCATION", new XAttribute("DRIVER_NAME", report[3]), new XAttribute("VEHICLE_NUMBER", report[4])));
    return Results.Content(new XElement("TRIPS", locations).ToString(), "application/xml");
});

app.Run();
