// Stand-in for the Bing Maps Locations REST service, which can't be had here (not the real
// service). It answers GET /REST/v1/Locations?q=…&o=xml&key=… in the service's XML form from its
// own small gazetteer (data/gazetteer.csv): the first place whose postal code, else whose city,
// is named in the query. An unknown address gets no result; a request without key is refused.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BingMaps
{
    public static class Server
    {
        static readonly XNamespace Rest = "http://schemas.microsoft.com/search/local/ws/rest/v1";

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>The server on the addresses given with --urls, its gazetteer from the data folder beside it.</summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var places = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data", "gazetteer.csv"))
                .Where(line => !line.StartsWith("#") && line.Trim().Length > 0)
                .Select(line => line.Split(';'))
                .ToList();

            app.MapGet("/REST/v1/Locations", (HttpContext context) =>
            {
                var query = (string)context.Request.Query["q"] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(context.Request.Query["key"]))
                {
                    return Answer(401, "Unauthorized", "NoCredentials", null);
                }

                var words = query.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var place = places.FirstOrDefault(item => words.Contains(item[0]))
                    ?? places.FirstOrDefault(item => query.IndexOf(item[1], StringComparison.OrdinalIgnoreCase) >= 0);
                return Answer(200, "OK", "ValidCredentials", place);
            });

            return app;
        }

        static IResult Answer(int status, string description, string authentication, string[] place)
        {
            var resources = new XElement(Rest + "Resources");
            if (place != null)
            {
                resources.Add(new XElement(Rest + "Location",
                    new XElement(Rest + "Name", $"{place[0]} {place[1]}, {place[2]}"),
                    new XElement(Rest + "Point",
                        new XElement(Rest + "Latitude", place[3]),
                        new XElement(Rest + "Longitude", place[4])),
                    new XElement(Rest + "EntityType", "Postcode1"),
                    new XElement(Rest + "Address",
                        new XElement(Rest + "PostalCode", place[0]),
                        new XElement(Rest + "Locality", place[1]),
                        new XElement(Rest + "CountryRegion", place[2])),
                    new XElement(Rest + "Confidence", "High")));
            }

            var response = new XElement(Rest + "Response",
                new XElement(Rest + "StatusCode", status.ToString(CultureInfo.InvariantCulture)),
                new XElement(Rest + "StatusDescription", description),
                new XElement(Rest + "AuthenticationResultCode", authentication),
                new XElement(Rest + "ResourceSets",
                    new XElement(Rest + "ResourceSet",
                        new XElement(Rest + "EstimatedTotal", place == null ? "0" : "1"),
                        resources)));
            return Results.Text(new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + response, "application/xml", System.Text.Encoding.UTF8, status);
        }
    }
}
