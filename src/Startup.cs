/*
 * Wires up the service's dependencies and its request pipeline. ConfigureServices registers the
 * repositories, data layers, token service, print engine and background queue, and then sets up
 * bearer authentication, a CORS policy and Swagger. Configure orders the middleware that every
 * request passes through. Token checks use the same Jwt section as SPPCTokenService, so issuing
 * and checking agree on key and issuer.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using BaseServices.Repository.Contract;
using BaseServices.Services;
using BaseServices.Services.Implementation;
using LanlafenCodePageServices;

namespace BaseServices
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Registers the code-page encodings that .NET does not include by default, so
            // Encoding.GetEncoding can return legacy single-byte code pages.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            services.AddControllers().AddNewtonsoftJson();
            services.AddHttpContextAccessor();
            // These repositories are built by hand with two null arguments; the converter is
            // resolved when a scope is created, so its later registration still applies.
            services.AddScoped<IGeolocationContract>(sp => new GeolocationRepository(Configuration, sp.GetRequiredService<ICodepageConvertor>(), null, null));
            services.AddScoped<IFirebaseContract>(sp => new FirebaseRepository(Configuration, sp.GetRequiredService<ICodepageConvertor>(), null, null));
            Firebase.Configure(Configuration);
            services.AddSingleton<ICodepageConvertor, CodepageConvertor>();
            services.AddSingleton<ISPPCTokenService, SPPCTokenService>();
            services.AddScoped<ISysDataAccessLayer, SysDataAccessLayer>();
            services.AddScoped<WSDataAccessLayer>();
            // The interface resolves to the same scoped instance as the concrete type, so both
            // share one object within a request.
            services.AddScoped<IWSDataAccessLayer>(sp => sp.GetRequiredService<WSDataAccessLayer>());
            services.AddScoped<IImgDataAccessLayer, BaseServices.Repository.ImgDataAccessLayer>();
            services.AddScoped<IImageContract>(sp => new ImageRepository(Configuration, sp.GetRequiredService<ICodepageConvertor>(), sp.GetRequiredService<IImgDataAccessLayer>(), null));
            // The queue is a singleton, so every request scope and the hosted service see the same
            // instance.
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
            services.AddHostedService<QueuedHostedService>();
            services.AddScoped<IExcelProcessor, ExcelProcessor>();
            services.AddScoped<ILanlafenPrint, LanlafenPrint>();
            services.AddScoped<Services.Implementation.IAccountingContract, Services.Implementation.AccountingRepository>();
            services.AddScoped<Services.Implementation.ICustomerContract, Services.Implementation.CustomerRepository>();

            var jwt = Configuration.GetSection("Jwt");
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    // Claim names stay as written, so APIService finds "LanlafenUserId" on the
                    // authenticated user.
                    options.MapInboundClaims = false;
                    // Unlike in SPPCTokenService, expiry is enforced here with no clock skew, so a
                    // token is refused as soon as it expires, while RegenerateToken can still read
                    // it.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = jwt["Issuer"],
                        ValidateAudience = true,
                        ValidAudience = jwt["Issuer"],
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"])),
                        ClockSkew = TimeSpan.Zero
                    };
                });

            // The policy is named, so it applies where an endpoint asks for it; the exposed
            // headers let browser scripts read these response headers.
            services.AddCors(options => options.AddPolicy("LanlafenCorsPolicy", policy => policy
                .AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()
                .WithExposedHeaders("paging-headers", "unreadinboxworks", "unreadinboxoperations", "unreadoutboxoperations")));

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "BaseServices", Version = "v1" });
                c.EnableAnnotations();
                c.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme
                {
                    Description = "JWT: \"Bearer {token}\"",
                    In = ParameterLocation.Header,
                    Name = "Authorization",
                    Type = SecuritySchemeType.ApiKey
                });
                c.OperationFilter<SecurityRequirementsOperationFilter>();
            });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Diagnostics come first so they see every request; CORS sits between routing and
            // endpoints, and authentication comes before authorization, as ASP.NET Core requires.
            app.UseMiddleware<RequestDiagnosticsMiddleware>();
            app.UseStaticFiles();
            app.UseSwagger();
            app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "BaseServices v1"));
            app.UseRouting();
            app.UseCors();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
