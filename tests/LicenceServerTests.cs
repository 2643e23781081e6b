/*
 * Runs the licence steps against the stub licence server started in-process. Trial request, key
 * activation and the scheduled check must report either the server's refusal or the connection
 * error when it is unreachable, and must store no licence. LicenceServer starts the stub once for
 * the class, and each test's constructor routes HTTP through it as the default proxy.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using Crm;
    using Microsoft.Crm.Sdk.Samples;
    using Microsoft.Xrm.Sdk;
    using Xunit;
    using static Organization;

    public sealed class LicenceServer
    {
        /// <summary>
        /// Calls the LicenseServer assembly's entry point on a background thread, because the
        /// program blocks in app.Run. It then polls the port up to 100 times, 100 ms apart (about
        /// 10 seconds), and returns even if the port never opens.
        /// </summary>
        public LicenceServer()
        {
            Url = "http://127.0.0.1:" + FreePort();
            MethodInfo main = Assembly.Load("LicenseServer").EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", Url, "--Logging:LogLevel:Default=Warning" } })) { IsBackground = true }.Start();
            for (int attempt = 0; attempt < 100 && !Listening(); attempt++)
            {
                Thread.Sleep(100);
            }
        }

        public string Url { get; private set; }

        /// <summary>
        /// Binding port 0 lets the operating system pick a free port. The listener is stopped at
        /// once so the port can be handed to the server, or left empty.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A successful TCP connect means the server is listening; a refused connection throws
        /// SocketException and counts as not yet.
        /// </summary>
        private bool Listening()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, new Uri(Url).Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public class LicenceServerTests : IClassFixture<LicenceServer>
    {
        private const string Product = "dynamiccrm-all-in-one-calendar";
        private static readonly Guid CallRow = new Guid("77777777-7777-7777-7777-777777777777");
        private static readonly Guid DataRow = new Guid("88888888-8888-8888-8888-888888888888");
        private static readonly Guid UserData = new Guid("66666666-6666-6666-6666-666666666666");

        public LicenceServerTests(LicenceServer server)
        {
            // HttpClient.DefaultProxy is process-wide, so any HttpClient using the default proxy
            // sends its requests to the stub, which routes on the path. xUnit builds a new
            // instance for each test, so this also undoes any earlier call to Unreachable.
            HttpClient.DefaultProxy = new WebProxy(server.Url);
        }

        /// <summary>
        /// Points the default proxy at a port that was just freed and has no listener, so
        /// connections are refused.
        /// </summary>
        private static void Unreachable()
        {
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + LicenceServer.FreePort());
        }

        /// <summary>
        /// The data row carries a stored licence, a typed key in new_tempdata and the caller in
        /// new_ids. The caller's usersettings use time zone code 110, which timezonedefinition
        /// resolves to W. Europe Standard Time.
        /// </summary>
        private static OrganizationService Licensed(params Entity[] more)
        {
            Entity[] rows =
            {
                Row("new_briritiadatacall", CallRow, "new_datatableid", DataRow.ToString()),
                Row("new_briritiadata", DataRow, "new_product", Product, "new_value", "stored-licence", "new_tempdata", "TYPED-KEY", "new_ids", Caller.ToString()),
                Row("usersettings", Caller, "systemuserid", Caller.ToString(), "dateformatstring", "dd/MM/yyyy", "localeid", 1033, "timezonecode", 110),
                Row("timezonedefinition", Guid.NewGuid(), "timezonecode", 110, "standardname", "W. Europe Standard Time"),
            };
            return With(rows.Concat(more).ToArray());
        }

        private static string RequestTrial(OrganizationService service)
        {
            service.Create(Row("new_briritiauserdata", UserData, "new_firstname", "Dana", "new_lastname", "Scheduler",
                "new_email", "dana@contoso.test", "new_domain", "contoso.test", "new_section", "calendar-sku"));
            // The user-data row supplies the domain and the SKU calendar-sku that appears in the
            // answer, and the step's UserResponse output is returned.
            return (string)Run(new LicenseAllInOneCalendar.GetLicenseKey(), service, new EntityReference("new_briritiauserdata", UserData))["UserResponse"];
        }

        private static string Activate(OrganizationService service)
        {
            return (string)Run(new AddLicense(), service, new EntityReference("new_briritiadatacall", CallRow))["DataResponse"];
        }

        [Fact]
        public void TrialRequestReportsTheRefusalAndStoresNothing()
        {
            OrganizationService service = Licensed();

            string response = RequestTrial(service);

            // The answer has nine fields: three False flags, two empties, a non-empty sixth and
            // seventh, calendar-sku and 0. The single data row and single call row show that
            // nothing was stored.
            Assert.Matches("^False,False,False,,,[^,]+,[^,]+,calendar-sku,0$", response);
            Assert.Single(service.Records("new_briritiadata"));
            Assert.Single(service.Records("new_briritiadatacall"));
        }

        [Fact]
        public void TrialRequestWithTheServerUnreachableReportsTheError()
        {
            Unreachable();
            OrganizationService service = Licensed();

            string response = RequestTrial(service);

            // No server answered here, so calendar-sku in the answer must come from the user-data
            // row itself.
            Assert.StartsWith("False,,,,,,", response);
            Assert.EndsWith(",calendar-sku,0", response);
            Assert.Single(service.Records("new_briritiadata"));
        }

        [Fact]
        public void ActivationReportsTheRefusalAndChangesNothing()
        {
            OrganizationService service = Licensed();

            string response = Activate(service);

            // The eighth field may be empty here, and new_value and new_tempdata must keep their
            // seeded values after a refused activation.
            Assert.Matches("^False,False,False,,,[^,]+,[^,]+,[^,]*,0$", response);
            Entity data = Single(service, "new_briritiadata");
            Assert.Equal("stored-licence", data["new_value"]);
            Assert.Equal("TYPED-KEY", data["new_tempdata"]);
        }

        [Fact]
        public void ActivationWithTheServerUnreachableReportsTheError()
        {
            Unreachable();

            string response = Activate(Licensed());

            Assert.StartsWith("False,,,,,,", response);
            Assert.EndsWith("," + Product + ",0", response);
        }

        [Fact]
        public void ScheduledCheckTurnsTheDefaultConfigurationOffOnRefusal()
        {
            OrganizationService service = Licensed(Row("new_briritiadefaultconfiguration", Guid.NewGuid(),
                "new_product", Product, "new_is_default_configuration_allowed", true));

            // Checker runs with no target. A refusal must switch the allowed flag off, create the
            // scheduler row and leave the stored licence as it was.
            Run(new Checker(), service, null);

            Assert.False((bool)Single(service, "new_briritiadefaultconfiguration")["new_is_default_configuration_allowed"]);
            Assert.Equal("Scheduler " + Product, Single(service, "new_briritiajobscheduler")["new_name"]);
            Assert.Equal("stored-licence", Single(service, "new_briritiadata")["new_value"]);
        }

        [Fact]
        public void ScheduledCheckWithoutTheProductRowOnlyMakesTheScheduler()
        {
            OrganizationService service = With();

            Run(new Checker(), service, null);

            // In an empty organization the scheduler row is the only row the check creates.
            Assert.Equal("new_briritiajobscheduler", Assert.Single(service.AllRecords()).LogicalName);
        }
    }
}
