// Stand-in for the back-office server of ProductionApp (the real service can't be had on this machine).
// Answers POST /json/reply/{Method} on 127.0.0.1 as the app's DataLoader calls it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ProductionServer
{
    public sealed class Server : IDisposable
    {
        readonly WebApplication app;

        Server(WebApplication app, ServerState state)
        {
            this.app = app;
            State = state;
        }

        /// <summary>
        /// The port the server listens on (the chosen one when started with port 0).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// What the server holds: the data of data.json and all that was sent to it since.
        /// </summary>
        public ServerState State { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}/json/reply/";

        /// <summary>
        /// When set, gets one line per call (method, token, status).
        /// </summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// The data.json next to the assembly.
        /// </summary>
        public static string DefaultDataPath => Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location) ?? AppContext.BaseDirectory, "data.json");

        /// <summary>
        /// Starts listening on 127.0.0.1:port (0 picks a free port) with the data of dataPath
        /// (data.json next to the assembly when null) and returns once it accepts calls.
        /// </summary>
        public static Server Start(int port, string dataPath = null)
        {
            var state = ServerState.Load(dataPath ?? DefaultDataPath);
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

            var server = new Server(builder.Build(), state);
            server.app.MapPost("/json/reply/{method}", context => server.Handle(context));
            server.app.Start();

            var address = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            server.Port = new Uri(address).Port;
            return server;
        }

        public void Stop()
        {
            app.StopAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)app).Dispose();
        }

        /// <summary>
        /// Blocks until Ctrl+C or SIGTERM.
        /// </summary>
        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        async Task Handle(HttpContext context)
        {
            var method = (string)context.Request.RouteValues["method"];
            string text;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }

            int status;
            object answer;
            JObject body = null;
            if (!IsAuthorized(context.Request))
            {
                status = StatusCodes.Status401Unauthorized;
                answer = new { Error = ServerState.WrongLogin };
                context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"ProductionServer\"";
            }
            else if ((body = ParseBody(text)) == null)
            {
                status = StatusCodes.Status400BadRequest;
                answer = new { Error = "Тело запроса не является объектом JSON" };
            }
            else
            {
                try
                {
                    answer = State.Call(method, body);
                    status = answer == null ? StatusCodes.Status404NotFound : StatusCodes.Status200OK;
                    answer ??= new { Error = $"Неизвестный метод {method}" };
                }
                catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException || e is InvalidCastException)
                {
                    status = StatusCodes.Status400BadRequest;
                    answer = new { Error = $"Неверные параметры: {e.Message}" };
                }
            }

            Log?.Invoke($"{method} token={(string)body?["Token"] ?? "-"} -> {status}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(JsonConvert.SerializeObject(answer, Writer), Encoding.UTF8);
        }

        bool IsAuthorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                var colon = pair.IndexOf(':');
                return colon >= 0
                    && pair.Substring(0, colon) == State.Login
                    && pair.Substring(colon + 1) == Encoding.UTF8.GetString(Convert.FromBase64String(State.Password));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// An empty body counts as {}; dates stay strings so LastUpdate keeps its offset.
        /// </summary>
        static JObject ParseBody(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }

            try
            {
                using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                return JToken.ReadFrom(reader) as JObject;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        static readonly JsonSerializerSettings Writer = new JsonSerializerSettings { ContractResolver = new SkipComputedResolver() };

        /// <summary>
        /// Leaves out the app classes' get-only properties (colours, totals, display strings): the
        /// service never sends them, and some touch Xamarin.Forms.
        /// </summary>
        sealed class SkipComputedResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (!property.Writable && member.DeclaringType?.Assembly == typeof(ProductionApp.ProductionDocument).Assembly)
                {
                    property.Ignored = true;
                }

                return property;
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/ProductionServer -- PORT [DATA.JSON]
        /// </summary>
        public static int Main(string[] args)
        {
            var port = 5123;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: ProductionServer PORT [DATA.JSON]");
                return 2;
            }

            using var server = Server.Start(port, args.Length > 1 ? args[1] : null);
            server.Log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
            var salePoint = server.State.SalePoints.First();
            Console.WriteLine($"ProductionServer on http://127.0.0.1:{server.Port}/json/reply/ login {server.State.Login}, password (Base64) {server.State.Password}, token {salePoint.Token} ({salePoint.Name}); Ctrl+C stops it");
            server.WaitForShutdown();
            return 0;
        }
    }
}
