/*
 * Sets up services and the request pipeline. JWT bearer validation takes its secret, issuer and
 * audience from the tokenManagement section, and every controller gets the exception and result
 * filters plus Newtonsoft JSON. Requests then pass through the response-header middleware, trace
 * id, static files, routing, an open CORS policy, authentication and authorization before reaching
 * controllers.
 */
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Fendevo.NetCore.O3App.Infrastructure;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Data;
using Fendevo.NetCore.O3App.WebApi.Model;

namespace Fendevo.NetCore.O3App.WebApi
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddHttpClient()
                    .AddOptions()
                    .AddCustomHttpClient()
                    .AddSkynetLogger()
                    .AddTraceId()
                    .AddDataSource(builder => builder.UseConfiguration(Configuration));
            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            // IdempotentAttributeFilter reads the request body synchronously.
            services.Configure<KestrelServerOptions>(options => options.AllowSynchronousIO = true);

            var tokenSection = Configuration.GetSection("tokenManagement");
            services.Configure<TokenManagement>(tokenSection);
            // Bound once here to build the validation key; the same section is also registered as
            // options, which TokenAuthenticationService uses for signing, so issuing and
            // validating share one Secret, Issuer and Audience.
            var token = tokenSection.Get<TokenManagement>();
            // Lifetime, issuer and audience checks keep their default on, so the exp claim set
            // from AccessExpiration is enforced and the iss and aud values must equal the
            // configured ones.
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                    .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(token.Secret)),
                        ValidIssuer = token.Issuer,
                        ValidAudience = token.Audience
                    });
            services.AddCors(options => options.AddPolicy("any", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            services.AddControllers(options =>
                    {
                        options.Filters.Add<GlobalExceptionFilterAttribute>();
                        options.Filters.Add<ResultConvertFilterAttribute>();
                    })
                    .AddNewtonsoftJson();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseMiddleware<CustomResponseHeaderMiddleware>();
            app.UseTraceId();
            // The file jobs copy files into wwwroot of the current directory and answer <host>/src/<path>.
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")).FullName), RequestPath = "/src" });
            app.UseRouting();
            // CORS sits between UseRouting and UseEndpoints, ahead of authentication, so preflight
            // requests get the any policy before authorization runs.
            app.UseCors("any");
            app.UseAuthentication();
            app.UseAuthorization();
            // For example, api/Orders/List maps to the List action of OrdersController.
            app.UseEndpoints(endpoints => endpoints.MapControllerRoute("default", "api/{controller}/{action}"));
        }
    }
}
