/*
 * Runs as a Windows service that hosts an OWIN web server and a polling process owned by the
 * Repository singleton. The constructor sets up the global Serilog logger. OnStart reads the
 * server address from app settings, starts the web app, then starts polling. OnStop disposes the
 * web app and ends polling, and OnShutdown reuses OnStop. Errors during start and stop are logged
 * as fatal, not rethrown.
 */
using Serilog;
using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceProcess;
using ZKAccessPush.Core;
using Microsoft.Owin.Hosting;

namespace ZKAccessPush.ServiceApp
{
    internal class MainServiceBase : ServiceBase
    {
        private IDisposable webApp;
        private IContainer components;

        public MainServiceBase()
        {
            InitializeComponent();
            // This is configured before any Log call, so the initializing message is kept; each
            // log file is capped at 10 MB and 31 files are retained.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                    .WriteTo.LiterateConsole(outputTemplate: "[{Timestamp:HH:mm:ss} {Level}] {Message}{NewLine}{Exception}")
                    .WriteTo.RollingFile(Repository.Instance().LogPath,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760L,
                        retainedFileCountLimit: 31)
                        .CreateLogger();

            Log.Information("ZKAccessPush.ServiceApp is initializing.");
        }

        protected override void OnStart(string[] args)
        {
            string webAppUrl = "";
            try
            {
                Log.Information("ZKAccessPush.ServiceApp is starting.");

                webAppUrl = ConfigurationManager.AppSettings["WEB_SERVER_ADDRESS"];
                // The returned handle keeps the server listening until OnStop disposes it.
                webApp = WebApp.Start<Startup>(webAppUrl);
                Log.Information($"Server {webAppUrl} is up and running.");

                // Polling is reached only if the web server started; a failure above skips
                // polling, and the caught exception lets OnStart return normally.
                Repository.Instance().StartPolling();
                Log.Information($"Server {webAppUrl} polling process started.");
            }
            catch (Exception exc)
            {
                Log.Fatal(exc, "ZKAccessPush.ServiceApp error.");
            }
        }

        protected override void OnStop()
        {
            try
            {
                // The null check and reset let OnStop run again, as from OnShutdown, without
                // disposing twice.
                if (webApp != null)
                {
                    webApp.Dispose();
                    webApp = null;
                }

                Repository.Instance().EndPolling();
                Log.Information("Server polling process ended.");
            }
            catch (Exception exc)
            {
                Log.Fatal(exc, "ZKAccessPush.ServiceApp error.");
            }
        }

        protected override void OnPause()
        {
        }

        protected override void OnContinue()
        {
        }

        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ZKAccessPush.ServiceApp";
        }
    }
}
