using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using Microsoft.Owin.Hosting;
using SqlServerStandIn;
using Xunit;
using ZKAccessPush.Core;

namespace ZKAccessPush.Tests
{
    /// <summary>
    /// Starts the repository, the SQL Server stand-in and the web server as MainServiceBase.OnStart
    /// does, over fresh stamps and output files and known mapping files in the test output folder,
    /// the folder the tests run in.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string RowsFile = "dbo-rows.txt";

        private readonly TdsServer sqlServer;
        private readonly IDisposable webApp;
        private readonly HttpClient client;

        public static void Main()
        {
        }

        public ServiceFixture()
        {
            // The test host has no entry assembly, and FileManager keeps its queue beside it; running
            // this exe's empty Main makes it the entry assembly.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(ServiceFixture).Assembly.Location);

            File.Delete("DeviceStampInfo.json");
            File.Delete("attendance.txt");
            File.Delete("attendance-mirror.txt");
            File.Delete(RowsFile);
            File.WriteAllText("DeviceMapping.json", "{ \"DEV1\": \"NORTHGATE-ENTRANCE\", \"DB1\": \"SOUTHGATE-LOADING-DOCK\" }");
            File.WriteAllText("SlaveDeviceAttendanceStateMapping.json", "{ \"SLAVE1\": \"3\" }");
            File.WriteAllText("AttendanceStampPerDevice.json", "{ \"IGN1\": \"Ignore\", \"USE1\": \"Use\" }");

            // The stand-in comes up after Repository has first tried to connect, as a database that
            // starts after the service.
            Repository.Instance();
            var sqlAddress = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["SQL_SERVER"]).DataSource;
            sqlServer = new TdsServer(int.Parse(sqlAddress.Split(',')[1]), RowsFile);

            var url = ConfigurationManager.AppSettings["WEB_SERVER_ADDRESS"];
            webApp = WebApp.Start<Startup>(url);
            client = new HttpClient { BaseAddress = new Uri(url) };
        }

        public string Get(string path)
        {
            return client.GetStringAsync(path).Result;
        }

        public string Post(string path, string body)
        {
            var response = client.PostAsync(path, new StringContent(body)).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            client.Dispose();
            webApp.Dispose();
            sqlServer.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
