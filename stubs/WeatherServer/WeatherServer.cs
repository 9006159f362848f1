// Stand-in for the internet services the Clock and Weather part calls: MSN weather's data.aspx (search and
// conditions), freegeoip's /xml/<ip>, geekpedia's ip.php and the vendor's ClockAndWeather.xml version file.
// A listener on 127.0.0.1 (the setting "Prirador.ClockAndWeather.Services" points the part here) that answers
// from its data file, weather.xml: the places it knows, their weather, the place of an IP address. Not those services.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WeatherServer
{
    public static class WeatherServices
    {
        public const string Url = "http://127.0.0.1:8092/";
        private static HttpListener listener;

        /// <summary>Starts listening once; where another process already listens there, that one answers.</summary>
        public static void Start()
        {
            lock (Url)
            {
                if (listener != null) return;
                listener = new HttpListener();
                listener.Prefixes.Add(Url);
                try { listener.Start(); }
                catch (System.Net.Sockets.SocketException) { return; }
                catch (HttpListenerException) { return; }
                new Thread(Serve) { IsBackground = true }.Start();
            }
        }

        private static void Serve()
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                string answer;
                try { answer = Answer(context.Request); }
                catch (Exception ex) { answer = ex.Message; context.Response.StatusCode = 500; Console.Error.WriteLine(ex); }
                var body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Answers from weather.xml: the places whose name holds the search text, a place's conditions and forecast, an address's place, the version.</summary>
        private static string Answer(HttpListenerRequest request)
        {
            var data = XElement.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(WeatherServices).Assembly.CodeBase).LocalPath), "weather.xml"));
            var path = request.Url.AbsolutePath;
            if (path.StartsWith("/xml/"))
            {
                var address = data.Elements("address").FirstOrDefault(a => (string)a.Attribute("ip") == path.Substring(5));
                return new XElement("Response", new XElement("Ip", path.Substring(5)), new XElement("CountryCode", (string)address?.Attribute("country")), new XElement("City", (string)address?.Attribute("city"))).ToString();
            }
            if (path == "/ip.php") return request.RemoteEndPoint.Address.ToString();
            if (path == "/ClockAndWeather.xml") return new XElement("ClockAndWeather", new XElement("Version", (string)data.Attribute("version")), new XElement("NewVersionUrl", Url)).ToString();
            var search = request.QueryString["weasearchstr"];
            var places = search != null
                ? data.Elements("place").Where(p => ((string)p.Attribute("name")).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                : data.Elements("place").Where(p => (string)p.Attribute("code") == request.QueryString["wealocations"]);
            var fahrenheit = request.QueryString["weadegreetype"] == "F";
            var answer = new XElement("weatherdata");
            foreach (var place in places)
            {
                Func<string, object> degrees = name => fahrenheit ? (int)place.Attribute(name) * 9 / 5 + 32 : (int)place.Attribute(name);
                var weather = new XElement("weather", new XAttribute("weatherlocationcode", place.Attribute("code").Value), new XAttribute("weatherlocationname", place.Attribute("name").Value),
                    place.Attribute("long"), place.Attribute("lat"), place.Attribute("timezone"), new XAttribute("provider", "Stand-in"), new XAttribute("attribution", "Stand-in"), new XAttribute("attribution2", "Stand-in"), new XAttribute("url", Url));
                answer.Add(weather);
                if (search != null) continue;
                var today = DateTime.UtcNow.Date;
                // feelslike repeats the temperature, and the five forecast days below repeat the
                // place's one low, high, sky and precip values from weather.xml, where the real
                // service reports each day separately.
                weather.Add(new XElement("current", new XAttribute("temperature", degrees("temperature")), place.Attribute("skycode"), place.Attribute("skytext"),
                    new XAttribute("date", today.ToString("yyyy-MM-dd")), new XAttribute("day", today.DayOfWeek), new XAttribute("observationpoint", place.Attribute("name").Value), new XAttribute("feelslike", degrees("temperature")),
                    place.Attribute("humidity"), place.Attribute("windspeed"), place.Attribute("winddisplay")));
                for (var i = 0; i < 5; i++)
                    weather.Add(new XElement("forecast", new XAttribute("low", degrees("low")), new XAttribute("high", degrees("high")), new XAttribute("skycodeday", place.Attribute("skycode").Value),
                        new XAttribute("skytextday", place.Attribute("skytext").Value), new XAttribute("date", today.AddDays(i).ToString("yyyy-MM-dd")), new XAttribute("day", today.AddDays(i).DayOfWeek), place.Attribute("precip")));
            }
            return answer.ToString();
        }
    }
}
