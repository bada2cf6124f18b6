/*
 * Builds the ASP.NET Core host setup for the ICD-API: ConfigureServices registers services, then
 * Configure builds the request pipeline, and both read the same configuration flags. Startup
 * refuses to continue unless the license flag is set. It creates one rule engine per eligible
 * foundation version and picks a file-based or dummy analytics processor. The
 * authorizationNotRequired flag is read several times to switch bearer authentication, the
 * authorize or anonymous filter, and the Swagger security definitions on or off together. The
 * pipeline order is exception handler, status pages, CORS, static files, redirects, version
 * middleware, routing, authorization, endpoints and Swagger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICDAPI.Formatters;
using ICDAPI.Middleware;
using ICDAPI.Searching;
using ICDAPI.Swagger;
using AnalyticsCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OCT.LinearizationsNS;
using Serilog;

namespace ICDAPI;

public class Startup
{
    /// <summary>
    /// Holds the hosting environment passed to the constructor; its EnvironmentName ("development",
    /// "container") and its root paths steer later choices in both configuration methods.
    /// </summary>
    private IWebHostEnvironment _theEnv = null;

    /// <param name="configuration"></param>
    /// <param name="env"></param>
    public Startup(IConfiguration configuration, IWebHostEnvironment env)
    {
        Configuration = configuration;

        // The environment name is compared case-sensitively, so only the exact lowercase name
        // turns the socket-based HttpClient handler off through this AppContext switch.
        if (env.EnvironmentName == "development")
        {
            AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", false);
        }

        _theEnv = env;
        Log.Information("API starting...");
    }

    public IConfiguration Configuration { get; }

    /// <summary>
    /// Set in ConfigureServices from the last apiMinorVersions child and used later as the Swagger
    /// document version.
    /// </summary>
    private string versionForSwagger;

    /// <param name="services"></param>
    public void ConfigureServices(IServiceCollection services)
    {
        // A missing or false acceptLicense value reads as false, so the throw below stops host
        // startup before any service is registered.
        var doAcceptLicense = Configuration.GetValue<bool>("acceptLicense");

        if (!doAcceptLicense)
        {

            Console.WriteLine("ERROR! Make sure to run the container with --env \"acceptLicense=true\" \nMore information on the license for the ICD-11 and related software can be found at our ICD-11 Terms of Use and License Agreement document https://icd.who.int/en/docs/icd11-license.pdf ");
            throw new Exception("Accept license is not provided");
        }

        var doTxtAnalysis = Configuration.GetValue<bool>("saveAnalytics");
        if (!doTxtAnalysis)
        {
            Console.WriteLine("Saving Analytics is OFF");
            if (_theEnv.EnvironmentName == "container")
            {
                Console.WriteLine("Consider running the ICD-API with --env \"saveAnalytics=true\" option. ");
                Console.WriteLine("With this option turned on, you will be sending information on the text searches made in your container to WHO in order to improve the search capability of our tools\nMore information on running the ICD-API in a container is available at https://icd.who.int/icdapi/docs2/ICDAPI-DockerContainer/\n");
            }
        }
        else
        {
            if (doTxtAnalysis)
            {
                Console.WriteLine("Saving Analytics is ON");
            }
        }

        // Takes the last child in the order GetChildren returns; Last() throws
        // InvalidOperationException if the section has no children.
        var parts = Configuration.GetSection("apiMinorVersions").GetChildren();
        versionForSwagger = parts.Last().Value;

        Log.Information("Configuring Services");
        // ServiceConfig is built once here and registered as a singleton; the same instance
        // supplies the foundations for the rule engines, the coding tool flag and the data folder
        // for Swagger.
        ServiceConfig conf = new ServiceConfig(_theEnv.ContentRootPath, _theEnv.EnvironmentName, Configuration);

        // Lets IIS-hosted requests use synchronous reads and writes on the body streams, which the
        // server blocks by default.
        services.Configure<IISServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
        });

        Console.WriteLine("Starting ICD-API");

        services.AddScoped<APIVersion>();
        services.AddSingleton(conf);

        // Maps a foundation version key to its loaded rule engine; it is registered even when
        // empty, so consumers can always resolve it.
        Dictionary<string, DorisRuleEngine.DorisEngine> engines = new Dictionary<string, DorisRuleEngine.DorisEngine>();



        if (Configuration.GetValue<bool>("enableDoris"))
        {
            foreach (var version in conf.HistoricalFoundations.Keys)
            {
                // Keys are compared as strings with String.Compare, so only versions that sort at
                // or after the threshold string and have an MMS linearization get an engine.
                if (String.Compare(version, "2023") >= 0)
                    if (conf.HistoricalFoundations[version].GetLinearization("MMS") != null)
                    {
                        var doris = new DorisRuleEngine.DorisEngine(DorisRuleEngine.Classification.ICD11, conf.HistoricalFoundations[version], null, null, conf.TheLanguageResource);
                        // A version-specific key dorisVersion_<version> takes priority; if its
                        // load fails, Wait() rethrows and startup aborts. Only the fallback to
                        // dorisVersion_default is guarded: on failure it logs a warning and skips
                        // that version.
                        if (!String.IsNullOrEmpty(Configuration.GetValue<string>("dorisVersion_" + version)))
                        {
                            doris.Load(Configuration.GetValue<string>("dorisVersion_" + version), null).Wait();
                        }
                        else
                        {
                            try
                            {
                                doris.Load(Configuration.GetValue<string>("dorisVersion_default"), null).Wait();
                            }
                            catch (System.Exception exc)
                            {
                                Log.Warning(exc, "Could not load Doris in version " + version);
                                continue;
                            }
                        }
                        // Keys come from the HistoricalFoundations dictionary, so Add cannot meet
                        // a duplicate key here.
                        engines.Add(version, doris);
                    }

            }
        }
        services.AddSingleton(engines);
        services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider, Microsoft.AspNetCore.Authorization.DefaultAuthorizationPolicyProvider>();

        if (Configuration.GetValue<bool>("saveAnalytics"))
        {

            var fname = Configuration.GetValue<string>("analyticsFolderName");
            // With no folder set, files go to the system temp path, and analyticsSourceIdentifier
            // becomes mandatory. Otherwise every "~" is replaced by the content root, e.g.
            // "~/analytics" with root "/app" becomes "/app/analytics".
            if (String.IsNullOrWhiteSpace(fname))
            {
                fname = System.IO.Path.GetTempPath();
                if (Configuration.GetValue<string>("analyticsSourceIdentifier") == null)
                {
                    throw new Exception("Incorrect configuration. Please specify analyticsSourceIdentifier");
                }
            }
            else
            {
                fname = fname.Replace("~", _theEnv.ContentRootPath);
            }
            // Writes the resolved folder back into configuration so that later readers of
            // analyticsFolderName see the final path and not the "~" form.
            Configuration["analyticsFolderName"] = fname;
            services.AddSingleton<IAnalyticsProcessor, TextFileAnalyticsProcessor>();
            // Registers a background hosted service next to the file processor; the dummy branch
            // registers no such service.
            services.AddHostedService<TextAnalyticsCloudPusher>();
        }
        else
        {
            services.AddSingleton<IAnalyticsProcessor, DummyAnalyticsProcessor>();
        }

        Log.Information("ServiceConfig Added");
        services.AddScoped<ICDAPI.ICDServiceSerializer>();
        Log.Information("ICDServiceSerializer Added");
        services.AddSingleton<NewIndexAccessor>();
        // AddMvcCore registers only the core MVC services; authorization and CORS are added to the
        // builder only when their flags allow it.
        var mvcBuilder = services.AddMvcCore().AddApiExplorer();

        if (!Configuration.GetValue<bool>("authorizationNotRequired"))
        {
            mvcBuilder.AddAuthorization();
        }

        if (Configuration.GetValue<bool>("allowCors"))
        {
            mvcBuilder.AddCors();
        }

        if (Configuration.GetValue<bool>("useApplicationInsights"))
        {
            ApplicationInsightsInitializer.ApplicationInsightsAddMiddleware(services);
        }

        mvcBuilder.AddMvcOptions(
        options =>
        {
            // Durations are in seconds with defaults of 3500 for search and 35000 for everything
            // else; responses vary by Accept, Accept-Language and API-Version, so each version,
            // language and media type is cached separately.
            options.CacheProfiles.Add("SearchCaching", new CacheProfile() { Duration = Configuration.GetValue<int>("searchCaching", 3500), Location = ResponseCacheLocation.Any, VaryByHeader = "Accept, Accept-Language, API-Version" });
            options.CacheProfiles.Add("DefaultCaching", new CacheProfile() { Duration = Configuration.GetValue<int>("defaultCaching", 35000), Location = ResponseCacheLocation.Any, VaryByHeader = "Accept, Accept-Language, API-Version" });

            // Removing the built-in formatters leaves only the two added below, and the JSON-LD
            // formatter is consulted before the camel-case System.Text.Json one during content
            // negotiation.
            options.OutputFormatters.Clear();

            options.OutputFormatters.Add(new JSONLDFormatter(_theEnv.WebRootPath));

            options.OutputFormatters.Add(new SystemTextJsonOutputFormatter(new System.Text.Json.JsonSerializerOptions()
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
            }));



            // The same flag decides whether every action gets AllowAnonymous or Authorize,
            // matching the authentication setup further down.
            if (Configuration.GetValue<bool>("authorizationNotRequired"))
            {
                options.Filters.Add(new AllowAnonymousFilter());
            }
            else
            {
                options.Filters.Add(new AuthorizeFilter());
            }
        }
        );

        // Razor pages are registered when the coding tool is enabled, but they are mapped to
        // endpoints only in the container and development environments.
        if (_theEnv.EnvironmentName == "container" || _theEnv.EnvironmentName == "development" || conf.ICD11Conf.EnableCodingTool)
        {
            services.AddRazorPages(o => o.Conventions.ConfigureFilter(new Microsoft.AspNetCore.Mvc.IgnoreAntiforgeryTokenAttribute()));
        }

        services.Configure<Microsoft.AspNetCore.Routing.RouteOptions>(options =>
        {
            // These names can be used as route constraints in templates, for example {x:language},
            // and resolve to the listed constraint types.
            options.ConstraintMap.Add("minorversion", typeof(MinorVersionConstraint));
            options.ConstraintMap.Add("residual", typeof(ResidualConstraint));
            options.ConstraintMap.Add("language", typeof(LanguageConstraint));
        });

        services.Configure<MvcOptions>(options =>
            {
                var allowhttp = Configuration.GetValue<bool>("allowhttp");
                if (!allowhttp)
                {
                    // Unless allowhttp is true, plain HTTP requests are refused by this global
                    // filter; with Permanent set, GET requests are redirected with 301 instead of
                    // 302.
                    options.Filters.Add(new RequireHttpsAttribute { Permanent = true });
                    Log.Information("Enforcing Https");
                }
            }
        );

        if (!Configuration.GetValue<bool>("authorizationNotRequired"))
        {

            // Both default schemes are named "Bearer", so unauthenticated requests are challenged
            // with a bearer 401 that the status code page below rewrites.
            services.AddAuthentication(o => {
                o.DefaultAuthenticateScheme = "Bearer";
                o.DefaultChallengeScheme = "Bearer";
            })
              .AddIdentityServerAuthentication(options =>
              {
                  // ToString() is called on the result, so identityAuthority must be present
                  // whenever authorization is required, or this throws when the options are built.
                  // Metadata may also be fetched over plain HTTP.
                  options.Authority = Configuration.GetValue(typeof(string), "identityAuthority").ToString();
                  options.ApiName = "icdapi";
                  options.RequireHttpsMetadata = false;
              });
        }
        else
        {
            services.AddAuthentication();
        }

        services.AddSwaggerGen(
            c =>
            {
                // The description is read from apidef.html in the application data folder when the
                // Swagger options are built; a missing file makes File.ReadAllText throw at that
                // point.
                c.SwaggerDoc("v2", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "ICD-API",
                    Version = versionForSwagger,
                    Description = File.ReadAllText(conf.ApplicationDataFolder + "/apidef.html"),

                    License = new Microsoft.OpenApi.Models.OpenApiLicense
                    {
                        Name = " ICD-11 Terms of Use and License Agreement ",
                        Url = new Uri("https://icd.who.int/en/docs/icd11-license.pdf")
                    }
                });

                if (!Configuration.GetValue<bool>("authorizationNotRequired"))
                {
                    // Describes a client-credentials OAuth2 flow whose token endpoint is the
                    // identity authority plus "/connect/token", using the icdapi_access scope.
                    c.AddSecurityDefinition("oauth2", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                    {
                        Type = Microsoft.OpenApi.Models.SecuritySchemeType.OAuth2,
                        Flows = new Microsoft.OpenApi.Models.OpenApiOAuthFlows
                        {
                            ClientCredentials = new Microsoft.OpenApi.Models.OpenApiOAuthFlow
                            {
                                TokenUrl = new Uri(Configuration.GetValue<string>("identityAuthority") + "/connect/token"),
                                Scopes = new Dictionary<string, string>
                                {
                                    { "icdapi_access", "" },
                                },
                            }
                        },
                    });
                    // Applies the oauth2 scheme to every operation, so the Swagger UI asks for a
                    // token before calling any endpoint.
                    c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                    {
                        {
                            new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                            {
                                Reference = new Microsoft.OpenApi.Models.OpenApiReference
                                {
                                    Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                    Id = "oauth2",
                                },
                            },
                            new[] { "icdapi_access" }
                        },
                    });
                }

                c.OperationFilter<ICDAPI.Swagger.HeaderOperationFilter>(); // Adds an API-version header field
                c.OperationFilter<ICDAPI.Swagger.IgnoreParametersOperationFilter>();

                // XML documentation is expected beside this assembly and beside the assembly that
                // defines OCT.Base.IConcept, with the same file name and a .xml extension.
                var xmlFile = Path.ChangeExtension(typeof(Startup).Assembly.Location, ".xml");
                c.IncludeXmlComments(xmlFile);

                var xmlApiFile = Path.ChangeExtension(typeof(OCT.Base.IConcept).Assembly.Location, ".xml");
                c.IncludeXmlComments(xmlApiFile);


            });

    }

    /// <param name="app"></param>
    /// <param name="appLifeTime"></param>
    /// <param name="conf"></param>
    /// <param name="logger"></param>
    /// <param name="ixAccessor"></param>
    public void Configure(IApplicationBuilder app, IHostApplicationLifetime appLifeTime, ServiceConfig conf, ILogger<Startup> logger, NewIndexAccessor ixAccessor)
    {
        if (!Configuration.GetValue<bool>("acceptLicense"))
        {
            appLifeTime.StopApplication();
        }

        // In warm-up mode the application stops as soon as it has fully started, so initialization
        // such as index loading runs once and the process exits.
        if (Configuration.GetValue<bool>("warm-up-and-exit"))
        {
            Log.Information("Running in warmup mode. Finished initialization.Exiting");
            appLifeTime.ApplicationStarted.Register(appLifeTime.StopApplication);
        }

        logger.LogInformation("Configure started");
        // The index is initialized before the pipeline is built, so it is ready before the first
        // request is served.
        ixAccessor.Initialize();


        // Registered first so it catches exceptions from all later middleware; the client always
        // gets a bare 500 with a fixed text and no exception details.
        app.UseExceptionHandler(options =>
        {
            options.Run(
        async context =>
        {
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
            context.Response.ContentType = "text/html";
            var ex = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
            if (ex != null)
            {
                var err = "Internal Server Error";
                await context.Response.WriteAsync(err).ConfigureAwait(false);
            }
        });
        });

        if (!Configuration.GetValue<bool>("authorizationNotRequired"))
        {
            app.UseAuthentication();
        }
        // Runs only for responses that have no body yet; 401 gets a token hint, 404 gets a short
        // message, and other codes are left unchanged.
        app.UseStatusCodePages(async context =>
        {
            var request = context.HttpContext.Request;
            var response = context.HttpContext.Response;
            if (response.StatusCode == (int)System.Net.HttpStatusCode.Unauthorized)
            {
                string s =
                    "Authentication failed. The request must include a valid and non-expired bearer token in the Authorization header.\n";
                // Only browser-like requests to /icd/entity paths get the HTML page. The URI is
                // rebuilt with a fixed host and the request path, then looked up in the latest MMS
                // ontology and in the foundation to offer browser links.
                if (request.Headers["Accept"].ToString().Contains("text/html"))
                {
                    response.ContentType = "text/html";
                    if (request.Path.StartsWithSegments("/icd/entity"))
                    {
                        string mmsUrl = null;
                        string foundationUrl = null;
                        try
                        {//sometimes the reconstruction of the uri, through request.Host is wrong, hence the try catch
                            string uri = "http://id.who.int" + request.Path.Value;
                            string title = null;

                            if (conf.Icd11Linearizations.ContainsKey("mms"))
                            {
                                var oc = ((ILinearization)conf.Icd11Linearizations["mms"].LatestOntology).GetLinearizationConcept(uri);
                                if (oc != null)
                                {
                                    mmsUrl = conf.GetBrowserUrl(OCT.Base.Language.EN, oc);
                                    title = "Mortality and Morbidity Statistics";

                                }
                            }


                            var foundationConcept = conf.ICD11Foundation.GetConcept(uri);
                            if (foundationConcept != null)
                            {
                                foundationUrl = conf.GetBrowserUrl(OCT.Base.Language.EN, foundationConcept);
                            }

                            string uriText = System.Net.WebUtility.HtmlEncode(uri);
                            // The HTML replaces the plain message only after both lookups succeed;
                            // if a lookup throws, the empty catch leaves the plain text message,
                            // even though the content type is already text/html.
                            s = "<html><body>ICD-11 URIs are endpoints for the ICD-API web services which are used to access ICD-11 contents programmatically. <br/>They are not meant to be used from the web browser <br/>To learn more about the ICD-API please see <a href='https://icd.who.int/icdapi'>https://icd.who.int/icdapi</a>  <br/> <br/>";
                            if (mmsUrl != null)
                            {
                                s += $"You may see this ICD entity ({uriText}) from the ICD-11 Browser - ({title}) by clicking <a href={mmsUrl}>here</a><br/><br/>";
                            }

                            if (foundationUrl != null)
                            {
                                s +=
                                    $"You may see this ICD entity ({uriText}) from the ICD-11 Browser - (Foundation) by clicking <a href={foundationUrl}>here</a>";
                            }
                            else if (request.Path.Value.Trim('/') != "icd/entity")
                            {
                                s +=
                                    $"This entity ({uriText}) does not exist in the classification";
                            }

                            s += "</body></html>";
                        }
                        catch
                        {
                        }
                    }
                }

                await response.WriteAsync(s);
            }
            else if (response.StatusCode == (int)System.Net.HttpStatusCode.NotFound)
            {
                await response.WriteAsync("Requested resource could not be found");
            }
        });

        if (Configuration.GetValue<bool>("allowCors"))
        {
            app.UseCors(builder =>
            {
                // Any origin, method and header is allowed, and browsers may cache preflight
                // results for 15 days.
                builder.AllowAnyOrigin()
                .AllowAnyMethod()
                .AllowAnyHeader()
                .SetPreflightMaxAge(TimeSpan.FromDays(15));
            });
        }

        app.UseStaticFiles();

        // Rewriter paths have no leading slash, and the first rule that matches redirects and
        // stops processing. That is why the suffix form comes first: "icd/schema/x" turns into the
        // "#x" fragment and is not caught by the shorter pattern.
        var rewriteOptions = new Microsoft.AspNetCore.Rewrite.RewriteOptions()
            .AddRedirect("^icd/schema/(.*)", "https://icd.who.int/icdapi/docs/ICD-schema.html#$1")
            .AddRedirect("^icd/schema", "https://icd.who.int/icdapi/docs/ICD-schema.html");

        app.UseRewriter(rewriteOptions);

        // Runs before routing, so it sees every request that is not a static file or a redirect
        // before a controller is chosen.
        app.UseMiddleware<VersionHandlerMiddleware>();
        if (Configuration.GetValue<bool>("useApplicationInsights"))
        {
            ApplicationInsightsInitializer.ApplicationInsightsUseMiddleware(app);
        }

        app.UseRouting();
        // UseAuthorization must sit between UseRouting and UseEndpoints, so that it can read the
        // authorization metadata of the selected endpoint.
        if (!Configuration.GetValue<bool>("authorizationNotRequired"))
        {
            app.UseAuthorization();
        }

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            if (_theEnv.EnvironmentName == "container" || _theEnv.EnvironmentName == "development")
            {
                endpoints.MapRazorPages();
            }
        });

        // Placed after UseEndpoints, so the Swagger middleware only sees requests that no endpoint
        // matched, such as the swagger.json path.
        app.UseSwagger();
        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/swagger/v2/swagger.json", "ICD-API version 2");
            // The Swagger UI offers "try it out" only for GET and POST operations.
            c.ConfigObject.SupportedSubmitMethods = new Swashbuckle.AspNetCore.SwaggerUI.SubmitMethod[]
            {
                Swashbuckle.AspNetCore.SwaggerUI.SubmitMethod.Get,
                Swashbuckle.AspNetCore.SwaggerUI.SubmitMethod.Post
            };
        });

        logger.LogInformation("Configure finished");

        // In a configured started message each "~" becomes a newline; in that case the method
        // returns here, before the forced collections below.
        var startedMessage = Configuration.GetValue<string>("started-message");
        if (startedMessage != null)
        {
            Console.WriteLine(startedMessage.Replace("~", "\n"));
            return;
        }
        else
        {
            Console.WriteLine("ICD-API Started");
        }

        // A blocking, compacting full collection after startup releases memory that was only
        // needed while data was loading, followed by two default collections.
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        GC.Collect();


        GC.Collect();

    }

    private void OnShutdown()
    {
        Log.Information("Application is being shutdown!");
        Log.CloseAndFlush();
        Thread.Sleep(1000);

    }
}
