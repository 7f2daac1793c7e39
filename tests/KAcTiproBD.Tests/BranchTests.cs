using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KAcTiproBD.Tests
{
    /// <summary>The conversions, error mapping and reconnect that the jobs rest on.</summary>
    public class BranchTests : IClassFixture<AppServer>
    {
        /// <summary>
        /// The assertions compare this text whole or inside a regex, so it must match KAcTipro's
        /// message exactly.
        /// </summary>
        const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        readonly AppServer server;

        public BranchTests(AppServer server)
        {
            this.server = server;
        }

        [Fact]
        public void AFaultReachesTheCallerWithItsOwnMessage()
        {
            using KAcTipro client = JobTests.Connect(server);
            object parameters = DBNull.Value;
            object ownerData = null;
            COMException fault = Assert.Throws<COMException>(() => client.AS_GetRecords("", 1, out int recsOut, 0, "SELECT 1", ref parameters, ref ownerData));
            Assert.Equal("AS_GetRecords: ProviderName is empty", fault.Message);

            using KAcTipro anonymous = new KAcTipro();
            // A client that never logs in gets a session of its own, so even GenerarRMT is refused
            // with the not-logged-in fault.
            anonymous.Set_Appserver("localhost", server.Port);
            fault = Assert.Throws<COMException>(() => anonymous.GenerarRMT(new object[] { 1 }));
            Assert.Equal("GenerarRMT: the session has not logged in", fault.Message);
        }

        [Fact]
        public void AS_GetRecordsConvertsCommandTextAndParams()
        {
            using KAcTipro client = JobTests.Connect(server);
            object ownerData = null;
            object parameters = DBNull.Value;
            object[] records = (object[])client.AS_GetRecords("dsp", 1, out int recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal("", records[3]);
            Assert.Equal(new object[] { "" }, records[4]);

            // A single non-array Params value is expected to be wrapped, so 5 becomes {5}.
            parameters = 5;
            records = (object[])client.AS_GetRecords("dsp", 1, out recsOut, 0, "SELECT 1", ref parameters, ref ownerData);
            Assert.Equal(new object[] { 5 }, records[4]);
        }

        [Fact]
        public void AS_DataRequestAndGenericSendDBNullAsOneEmptyString()
        {
            using KAcTipro client = JobTests.Connect(server);
            Assert.Equal(new object[] { "" }, client.AS_DataRequest("dsp", DBNull.Value));
            Assert.Equal(1, client.Generic(DBNull.Value, out object data_out));
            Assert.Equal(new object[] { "" }, data_out);
            // Unlike Params of AS_GetRecords, a plain scalar here is not wrapped and is expected
            // to fail with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => client.AS_DataRequest("dsp", 5));
        }

        /// <summary>Logs in to the server, then ends it and starts a new one on the same port.</summary>
        static KAcTipro LoseTheServer(AppServer lost, string user = "ana")
        {
            // Stop kills the process and Start runs a new one on the same Port. The client's
            // channel then points at a live server that holds no session or login for it.
            KAcTipro client = JobTests.Connect(lost, user);
            lost.Stop();
            lost.Start();
            return client;
        }

        [Fact]
        public void AfterALostServerTheRetriedCallsLogInAgain()
        {
            using AppServer lost = new AppServer();
            using KAcTipro client = LoseTheServer(lost, "reconnected");
            object parameters = new object[] { 1, 2 };
            object ownerData = null;
            client.AS_GetRecords("dsp", 1, out int recsOut, 0, "SELECT 1", ref parameters, ref ownerData);
            Assert.Equal(2, recsOut);
            Assert.True(lost.Printed("ProgramLogin {reconnected, clave}"));

            using KAcTipro sql = LoseTheServer(lost);
            // EjecutarSQL is also retried after logging in again, and it returns 0 with the
            // statement echoed.
            Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT 2" }, out object data_out, out string error));
            Assert.Equal(new object[] { "SELECT 2" }, data_out);
        }

        [Fact]
        public void AfterALostServerTheOtherCallsThrowWithoutRetry()
        {
            using AppServer lost = new AppServer();
            object parameters = null;
            object ownerData = null;
            KAcTipro execute = LoseTheServer(lost);
            // AS_Execute is not retried, and its message must carry neither the inactivity text
            // nor a System type prefix.
            COMException error = Assert.Throws<COMException>(() => execute.AS_Execute("dsp", "SELECT 1", ref parameters, ref ownerData));
            Assert.DoesNotContain(Inactivity, error.Message);
            Assert.DoesNotMatch("^System", error.Message);

            KAcTipro date = LoseTheServer(lost);
            error = Assert.Throws<COMException>(() => date.BuscarFechaServidor());
            // BuscarFechaServidor is expected to report a ServiceModel exception type name, two
            // spaces, then the inactivity text.
            Assert.Matches(@"^System\.ServiceModel\.\w+Exception  " + Inactivity + "$", error.Message);

            KAcTipro generic = LoseTheServer(lost);
            error = Assert.Throws<COMException>(() => generic.Generic(new object[] { 1 }, out object data_out));
            // Generic is expected to report the same parts with no separator between them.
            Assert.Matches(@"^System\.ServiceModel\.\w+Exception" + Inactivity + "$", error.Message);
        }

        /// <summary>
        /// Makes the call time out after two seconds on a stopped server of its own, which
        /// continues two seconds later and then runs the request that it had received.
        /// </summary>
        static COMException TimeOut(Action<KAcTipro> call)
        {
            using AppServer slow = new AppServer();
            using KAcTipro client = JobTests.Connect(slow);
            ((IContextChannel)typeof(KAcTipro).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).OperationTimeout = TimeSpan.FromSeconds(2);
            slow.Signal("STOP");
            // The call blocks until it times out, so it runs on another task. Sleeping 4 seconds
            // here lets it time out before CONT resumes the server.
            Task<COMException> timedOut = Task.Run(() => Assert.Throws<COMException>(() => call(client)));
            Thread.Sleep(4000);
            slow.Signal("CONT");
            // Result waits for the task and returns the COMException that Assert.Throws captured.
            return timedOut.Result;
        }

        [Fact]
        public void ATimedOutUpdateOrStatementIsNotSentAgain()
        {
            object ownerData = null;
            COMException error = TimeOut(client => client.AS_ApplyUpdates("dsp", new object[] { 1 }, -1, out int errors, ref ownerData));
            // Only the message text is checked: AS_ApplyUpdates has no separator, while
            // EjecutarSQL below has two spaces.
            Assert.Equal("System.TimeoutException" + Inactivity, error.Message);

            error = TimeOut(client => client.EjecutarSQL(new object[] { "DELETE FROM EMPLEADOS" }, out object data_out, out string text));
            Assert.Equal("System.TimeoutException  " + Inactivity, error.Message);
        }

        [Fact]
        public void AFailedLoginIsReportedWhenTheRetryLogsInAgain()
        {
            using AppServer lost = new AppServer();
            using KAcTipro client = LoseTheServer(lost, "");
            object parameters = null;
            object ownerData = null;
            // The first login used an empty user, so the login inside the retry fails too, and its
            // error text is expected as the COMException message.
            COMException error = Assert.Throws<COMException>(() => client.AS_GetRecords("dsp", 1, out int recsOut, 0, "SELECT 1", ref parameters, ref ownerData));
            Assert.Equal("ProgramLogin: the user is empty", error.Message);
        }

        [Fact]
        public void WithNoServerProgramLoginReturnsZeroAndDisposeAbortsTheFaultedChannel()
        {
            KAcTipro client = new KAcTipro();
            client.Set_Appserver("localhost", AppServer.FreePort());
            // With nothing listening on a free port, ProgramLogin is still expected to return 0,
            // with 0 in data_out and a non-empty error, so a 0 result alone does not show a login.
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out object data_out, out string error));
            Assert.Equal(0, data_out);
            Assert.False(string.IsNullOrEmpty(error));
            // Dispose is expected not to throw on the faulted channel.
            client.Dispose();
        }
    }
}
