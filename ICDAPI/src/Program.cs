/*
 * Starts the web API as a generic host and handles a fatal failure. Main prints a console banner
 * and then builds and runs the host. The host uses Serilog, configures Kestrel and the Startup
 * class, and can run as a Windows service or under systemd. When configuring Serilog, the instance
 * id from the environment is put into each file sink path before the logger reads the
 * configuration. If building or running throws, the exception goes to a crash file and to Serilog,
 * and is then rethrown; the finally block flushes Serilog.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ICDAPI
{
    public class Program
    {
        static void Main(string[] args)
        {
            // The banner is printed before the host is built, so it appears even when startup
            // fails.
            ASCIIArtMessageToConsole();
            try
            {
                CreateWebHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                // The same variable decides the crash log folder here and fills the log paths in
                // the Serilog setup. When it is unset or empty, the crash file goes to the temp
                // folder.
                string computerName = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
                string crashLogFileName = null;
                if (string.IsNullOrEmpty(computerName))
                {
                    //logical if cannot to get the computer name i will put in temp folder
                    crashLogFileName = System.IO.Path.GetTempPath() + "/crash.log";
                }
                else
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        crashLogFileName = "/home/LogFiles/crash-" + computerName + ".log";
                    }
                    else
                    {
                        crashLogFileName = "d:\\home\\LogFiles\\crash-" + computerName + ".log";
                    }
                }

                Console.WriteLine("Application crash!. Crash log file name:" + crashLogFileName);
                // This StreamWriter constructor overwrites an existing file, so each crash
                // replaces the last entry for that instance.
                StreamWriter stream = new StreamWriter(crashLogFileName);
                // Writes the time of day on a 12-hour clock with no date, then the message and the
                // full exception text.
                stream.WriteLine(DateTime.Now.ToString("hh:mm:ss") + ex.Message + " " + ex.ToString());
                stream.Flush();
                stream.Dispose();
                Log.Fatal(ex, "Unhandled exception");
                // Rethrows after logging, so the process still ends with the original exception;
                // the finally block runs first and flushes Serilog.
                throw;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
        private static IHostBuilder CreateWebHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((builderContext, appConfiguration) =>
                {
                })
                .UseSerilog((hostingContext, loggerConfiguration) =>
                {
                    // The delimiter is ":" by default and "__" on Linux. The key pattern below is
                    // built with it.
                    string websiteId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
                    //LINUX file path nameing conversion
                    string delim = ":";
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        delim = "__";
                    }
                    // Finds the "Serilog{delim}WriteTo{delim}N{delim}Name" keys whose value is
                    // "File" and maps each to its path key. For example "Serilog:WriteTo:0:Name"
                    // becomes "Serilog:WriteTo:0:Args:path". The pattern allows one digit, so
                    // sinks at index 10 or above are not matched.
                    var fileElements = hostingContext.Configuration.AsEnumerable()
                        .Where(s => Regex.Match(s.Key, $"Serilog{delim}WriteTo{delim}[0-9]{delim}Name").Success)
                        .Where(s => s.Value == "File").Select(s => s.Key
                            .Replace("Name", $"Args{delim}path")); //loging extracts the file log path here
                    // When the variable is missing, the paths keep the literal
                    // "{WEBSITE_INSTANCE_ID}" text.
                    if (websiteId != null)
                    {
                        foreach (string file in fileElements)
                        {
                            // Uses at most the first 10 characters of the id. For
                            // "abcdef123456789" the placeholder becomes "abcdef1234"; a shorter id
                            // is used whole.
                            hostingContext.Configuration[file] = hostingContext.Configuration[file]
                                .Replace("{WEBSITE_INSTANCE_ID}", websiteId.Substring(0, Math.Min(10, websiteId.Length)));
                        }
                    }
                    // Reads the configuration only after the paths are rewritten, so the file
                    // sinks see the final paths.
                    loggerConfiguration
                        .ReadFrom.Configuration(hostingContext.Configuration);
                })                
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Lets request and response bodies be read and written synchronously; Kestrel
                    // rejects that by default.
                    webBuilder.ConfigureKestrel(serverOptions =>
                    {
                        serverOptions.AllowSynchronousIO = true; //hack-fix: https://stackoverflow.com/questions/56138267/net-core-api-error-the-server-was-unable-to-process-the-request-due-to-an-inte?noredirect=1#comment113859497_56138267
                    });
                    // Gives hosted services up to 30 seconds to stop on shutdown.
                    webBuilder.UseStartup<Startup>()
                        .SuppressStatusMessages(true)
                        .UseShutdownTimeout(TimeSpan.FromSeconds(30));
                })
                .UseWindowsService()
                .UseSystemd(); //continues running on failure, linux equivalent of Windows Services
        }
        private static void ASCIIArtMessageToConsole()
        {
            Console.WriteLine();
            Console.WriteLine("____________________________________________________________________________");
            Console.WriteLine();
            Console.WriteLine("  ooooo   .oooooo.  oooooooooo.               .o.       ooooooooo.   ooooo  ");
            Console.WriteLine("   888   d8P    Y8b  888     Y8b             .888.       888    Y88.  888   ");
            Console.WriteLine("   888  888          888      888           .8 888.      888   .d88   888   ");
            Console.WriteLine("   888  888          888      888          .8   888.     888ooo88P    888   ");
            Console.WriteLine("   888  888          888      888  88888  .88ooo8888.    888          888   ");
            Console.WriteLine("   888   88b    ooo  888     d88         .8       888.   888          888   ");
            Console.WriteLine("  o888o   Y8bood8P  o888bood8P          o88o     o8888o o888o        o888o  ");
            Console.WriteLine();
            Console.ForegroundColor = System.ConsoleColor.Blue;
            Console.WriteLine("                       https://portal.example/icdapi                        ");
            Console.ResetColor();
            Console.WriteLine("____________________________________________________________________________");
            Console.WriteLine();
        }

        /// <summary>
        /// Swaps the console foreground and background colors; calling it again restores them.
        /// </summary>
        private static void RevConsoleColors()
        {
            var currCol = Console.ForegroundColor;
            Console.ForegroundColor = Console.BackgroundColor;
            Console.BackgroundColor = currCol;
        }
    }
}
