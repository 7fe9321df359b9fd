// Stand-in for the remote file server and its portal, for development and tests on this
// machine: the SOAP web service V2 (/backend/ws/v2), the chunk upload URL (/upload) and the
// portal's signup (/signup), all working on the data folder's data.json and uploads/.
//
//   dotnet run --project stubs/DentalShareServer -- --urls http://localhost:8090 [--data <folder>]
//
// The data folder defaults to "data" beside the program; on first start the shipped seed
// data.json is copied there.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DentalShareServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            WebApplication app = builder.Build();

            string dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
            DataStore store = new DataStore(dataDir, Path.Combine(AppContext.BaseDirectory, "data.json"));
            ILogger log = app.Logger;
            log.LogInformation("Data folder {Folder}", dataDir);

            SoapService soap = new SoapService(store, log);
            UploadService upload = new UploadService(store, log);
            app.MapPost(SoapService.Path, (RequestDelegate)soap.Handle);
            app.MapPost(UploadService.Path, (RequestDelegate)upload.Handle);
            app.MapPost("/signup", (RequestDelegate)(ctx => Signup(ctx, store, log)));
            app.Run();
        }

        /// <summary>The portal's signup form; the answer is one code as the whole body.</summary>
        private static async Task Signup(HttpContext ctx, DataStore store, ILogger log)
        {
            string code;
            if (!ctx.Request.HasFormContentType)
            {
                code = "ILLEGAL_MISCELLANEOUS_DATA";
            }
            else
            {
                IFormCollection form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
                UserData user = new UserData
                {
                    Login = form["login"],
                    Domain = form["group"],
                    Password = form["password"],
                    DisplayName = form["name"],
                    Dongle = form["dongle"],
                    Url = form["url"],
                    ImageUrl = form["imageUrl"],
                    Email = form["email"],
                    Description = form["description"],
                };
                code = store.Signup(user);
                log.LogInformation("Signup {Login}@{Group}: {Code}", user.Login, user.Domain, code);
            }
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync(code);
        }
    }
}
