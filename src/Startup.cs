/*
 * Configures the web host: MVC controllers with Newtonsoft JSON, the session manager registered
 * both as a hosted service and as an injectable singleton, and Swagger. The refresh period is read
 * from configuration into a static field. The pipeline then runs the developer exception page (in
 * Development only), Swagger, routing, authorization and the controller endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Alpha.Scrap.SessionManager
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // A member that points back to an object already being written is skipped instead of
            // throwing.
            services.AddControllers().AddNewtonsoftJson(options => options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore);

            services.AddHostedService<AfipSessionsManager>();
            // The controller gets this registration while the hosted service runs the timer. Both
            // see the same sessions because that state is static.
            services.AddSingleton<AfipSessionsManager>();

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "SessionManager", Version = "v1" });
            });

            // Set during service registration, before hosted services start, so StartAsync uses it
            // for the timer period. If the setting is missing, it is 3, giving a first refresh at
            // once and then one every 3 minutes.
            AfipSessionsManager.RefreshFrequencyMinutes = Configuration.GetValue<int?>("RefreshFrequencyMinutes") ?? 3;
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseSwagger();

            // Points the UI at the document generated under the "v1" name registered above.
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "SessionManager V1");
            });

            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
