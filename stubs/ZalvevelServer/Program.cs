// Stand-in for the Zalvevel web API. The real server is not reachable here; this one answers the
// app's calls on 127.0.0.1 from the seed file beside it and from what it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zalvevel.Server
{
    /// <summary>
    /// The server: routes with or without the "/api2.php" prefix, every route but POST /login
    /// behind a live "zalvevel-apikey", JSON bodies of media type application/json, lists paged
    /// with page_length and page and an absolute Link rel="next" while rows follow, errors with an
    /// empty body.
    /// </summary>
    public sealed class ZalvevelServer : IDisposable
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";
        public const string SeedFileName = "zalvevel-seed.json";
        private const int DefaultPageLength = 50;

        private readonly WebApplication app;

        private ZalvevelServer(string url, ZalvevelStore store)
        {
            Store = store;

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.Configure<ConsoleLifetimeOptions>(options => options.SuppressStatusMessages = true);
            app = builder.Build();

            app.UsePathBase("/api2.php");
            app.UseRouting();
            app.Use(async (HttpContext context, RequestDelegate next) =>
            {
                if (!(HttpMethods.IsPost(context.Request.Method) && context.Request.Path.Equals("/login", StringComparison.OrdinalIgnoreCase)))
                {
                    SeedUser user = Store.FindUser(context.Request.Headers["zalvevel-apikey"]);
                    if (user == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                    context.Items[typeof(SeedUser)] = user;
                }
                await next(context);
            });

            app.MapPost("/login", Login);
            app.MapGet("/logout", Logout);
            app.MapGet("/user/customer", context => WritePage(context, Store.GetCustomers(UserOf(context))));
            app.MapGet("/user/account", context => WritePage(context, Store.GetAccounts(UserOf(context))));
            app.MapGet("/user/servertime", context => WriteJson(context, new
            {
                servertime = ZalvevelStore.Now().ToString(ServerDateTimeConverter.DateTimeFormat, CultureInfo.InvariantCulture) + " UTC"
            }));
            app.MapGet("/user/app", GetUserApplications);
            app.MapPut("/user/app", PutUserApplications);
            app.MapPut("/user/app/merge", MergeUserApplications);
            app.MapGet("/pm/productfamily", GetProductFamilies);
            app.MapGet("/pm/productfamily/image", GetProductFamilyImage);
            app.MapGet("/pm/driveunit", context => WritePage(context, Store.Data.DriveUnits));
            app.MapGet("/pm/period", context => WritePage(context, Store.Data.Periods));
            app.MapGet("/pm/volume", context => WritePage(context, Store.Data.Volumes));
            app.MapGet("/pm/productfamily_driveunit", context => WritePage(context, Store.Data.ProductFamilies
                .SelectMany(family => family.DriveUnitIds.Select(id => new { pm_productfamily_id = family.Id, pm_driveunit_id = id })).ToArray()));
            app.MapGet("/pm/productfamily_volume", context => WritePage(context, Store.Data.ProductFamilies
                .SelectMany(family => family.VolumeIds.Select(id => new { pm_productfamily_id = family.Id, pm_volume_id = id })).ToArray()));
            app.MapGet("/pm/productfamily_period", context => WritePage(context, Store.Data.ProductFamilies
                .SelectMany(family => family.PeriodIds.Select(id => new { pm_productfamily_id = family.Id, pm_period_id = id })).ToArray()));

            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Urls.First();
        }

        /// <summary>
        /// The address it listens on, e.g. "http://127.0.0.1:5080" (with port 0 in the start
        /// address, the port chosen).
        /// </summary>
        public string Url { get; }

        public ZalvevelStore Store { get; }

        /// <summary>
        /// Starts a server on the address (e.g. "http://127.0.0.1:0" for a free port) with a fresh
        /// store loaded from the seed file beside the assembly.
        /// </summary>
        public static ZalvevelServer Start(string url)
        {
            string seedPath = Path.Combine(Path.GetDirectoryName(typeof(ZalvevelServer).Assembly.Location), SeedFileName);
            return new ZalvevelServer(url, ZalvevelStore.Load(seedPath));
        }

        /// <summary>
        /// Arguments: "--urls URL", a URL, or a port on 127.0.0.1; without any, DefaultUrl. Runs
        /// until Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            int urls = Array.FindIndex(args, arg => arg.StartsWith("--urls", StringComparison.Ordinal));
            string url = urls < 0 ? args.FirstOrDefault()
                : args[urls].StartsWith("--urls=", StringComparison.Ordinal) ? args[urls].Substring("--urls=".Length)
                : args.ElementAtOrDefault(urls + 1);
            if (url == null)
            {
                url = DefaultUrl;
            }
            else if (int.TryParse(url, out int port))
            {
                url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            }

            using (ZalvevelServer server = Start(url))
            {
                Console.WriteLine("Zalvevel stand-in server listening on " + server.Url);
                server.app.WaitForShutdown();
            }
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private static SeedUser UserOf(HttpContext context)
        {
            return (SeedUser)context.Items[typeof(SeedUser)];
        }

        private static Task BadRequest(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.CompletedTask;
        }

        private static bool IsTrue(string value)
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task WriteJson(HttpContext context, object value)
        {
            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(context.Response.Body, value, value.GetType(), ZalvevelStore.JsonOptions);
        }

        /// <summary>
        /// One page of the rows in the list envelope; a Link header with the absolute address of
        /// the next page (the same query with page + 1) while rows follow.
        /// </summary>
        private static Task WritePage<T>(HttpContext context, IReadOnlyList<T> rows)
        {
            if (!TryReadPositive(context, "page_length", DefaultPageLength, out int pageLength) || !TryReadPositive(context, "page", 1, out int page))
            {
                return BadRequest(context);
            }

            long offset = (long)(page - 1) * pageLength;
            T[] pageRows = rows.Skip((int)Math.Min(offset, rows.Count)).Take(pageLength).ToArray();
            if (offset + pageLength < rows.Count)
            {
                HttpRequest request = context.Request;
                IEnumerable<string> query = request.Query.Where(parameter => parameter.Key != "page")
                    .SelectMany(parameter => parameter.Value.Select(value => Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(value)))
                    .Append("page=" + (page + 1).ToString(CultureInfo.InvariantCulture));
                context.Response.Headers["Link"] = $"<{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?{string.Join("&", query)}>; rel=\"next\"";
            }
            return WriteJson(context, new { ResultsInPage = pageRows.Length, ResultsTotal = rows.Count, data = pageRows });
        }

        private static bool TryReadPositive(HttpContext context, string name, int defaultValue, out int value)
        {
            value = defaultValue;
            return !context.Request.Query.ContainsKey(name)
                || int.TryParse(context.Request.Query[name], NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        private async Task Login(HttpContext context)
        {
            string userName;
            string password;
            try
            {
                using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    userName = body.RootElement.GetProperty("username").GetString();
                    password = body.RootElement.GetProperty("password").GetString();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                await BadRequest(context);
                return;
            }

            string apiKey = Store.Login(userName, password);
            if (apiKey == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await WriteJson(context, new { apikey = apiKey, system = false });
        }

        private Task Logout(HttpContext context)
        {
            Store.Logout(context.Request.Headers["zalvevel-apikey"]);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        }

        private Task GetProductFamilies(HttpContext context)
        {
            bool images = IsTrue(context.Request.Query["images"]);
            return WritePage(context, Store.Data.ProductFamilies.Select(family => new
            {
                id = family.Id,
                description = family.Description,
                abas_num = family.AbasNum,
                lc_unit = family.LcUnit,
                img_thumb = images ? family.Image : null
            }).ToArray());
        }

        private Task GetProductFamilyImage(HttpContext context)
        {
            if (!int.TryParse(context.Request.Query["id"], NumberStyles.None, CultureInfo.InvariantCulture, out int id))
            {
                return BadRequest(context);
            }
            return WritePage(context, Store.Data.ProductFamilies
                .Where(family => family.Id == id && !string.IsNullOrEmpty(family.Image))
                .Select(family => new { id = family.Id, img_data = family.Image }).ToArray());
        }

        /// <summary>
        /// By app_id or mac_addr, or by account_id, updated, bluetooth; img_data=TRUE adds the
        /// pictures.
        /// </summary>
        private Task GetUserApplications(HttpContext context)
        {
            IQueryCollection query = context.Request.Query;
            int? id = null;
            DateTime? updated = null;
            bool? bluetooth = null;
            if (query.ContainsKey("app_id"))
            {
                if (!int.TryParse(query["app_id"], NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                {
                    return BadRequest(context);
                }
                id = value;
            }
            if (query.ContainsKey("updated"))
            {
                updated = ServerDateTimeConverter.Parse(query["updated"]);
                if (updated == null)
                {
                    return BadRequest(context);
                }
            }
            if (query.ContainsKey("bluetooth"))
            {
                if (!bool.TryParse(query["bluetooth"], out bool value))
                {
                    return BadRequest(context);
                }
                bluetooth = value;
            }
            string macAddress = query.ContainsKey("mac_addr") ? query["mac_addr"].ToString() : null;
            string accountId = query.ContainsKey("account_id") ? query["account_id"].ToString() : null;

            return WritePage(context, Store.FindUserApplications(UserOf(context), id, macAddress, accountId, updated, bluetooth, IsTrue(query["img_data"])));
        }

        /// <summary>
        /// A JSON array of records; the reply holds one result per record, keyed by its position
        /// from 1.
        /// </summary>
        private async Task PutUserApplications(HttpContext context)
        {
            JsonElement[] records;
            try
            {
                using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    records = body.RootElement.EnumerateArray().Select(record => record.Clone()).ToArray();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                await BadRequest(context);
                return;
            }

            var data = new Dictionary<string, UpdateResult>();
            for (int i = 0; i < records.Length; i++)
            {
                data[(i + 1).ToString(CultureInfo.InvariantCulture)] = Store.Save(UserOf(context), records[i]);
            }
            await WriteJson(context, new Dictionary<string, object> { ["Records processed"] = records.Length, ["data"] = data });
        }

        private async Task MergeUserApplications(HttpContext context)
        {
            int targetId;
            int sourceId;
            try
            {
                using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    targetId = body.RootElement.GetProperty("app_id_target").GetInt32();
                    sourceId = body.RootElement.GetProperty("app_id_source").GetInt32();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is FormatException)
            {
                await BadRequest(context);
                return;
            }

            await WriteJson(context, new { data = Store.Merge(UserOf(context), targetId, sourceId) });
        }
    }
}
