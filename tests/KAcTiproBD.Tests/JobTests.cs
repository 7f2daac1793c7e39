using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KAcTiproBD.Tests
{
    /// <summary>One test a job of KAcTipro, called as the COM client calls it.</summary>
    public class JobTests : IClassFixture<AppServer>
    {
        readonly AppServer server;

        public JobTests(AppServer server)
        {
            this.server = server;
        }

        internal static KAcTipro Connect(AppServer server, string user = "ana")
        {
            KAcTipro client = new KAcTipro();
            client.Set_Appserver("localhost", server.Port);
            // The login result and error are dropped, so a failed login shows only when a later
            // call is refused.
            client.ProgramLogin(new object[] { user, "clave" }, out object user_out, out string error);
            return client;
        }

        [Fact]
        public void ProgramLoginReturnsTheUserOrTheReason()
        {
            using KAcTipro client = new KAcTipro();
            client.Set_Appserver("localhost", server.Port);

            // A good login returns 0 with the user echoed in a one-element array. An empty user on
            // the same client returns 1 with the reason in error.
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out object data_out, out string error));
            Assert.Equal(new object[] { "ana" }, data_out);
            Assert.Equal(1, client.ProgramLogin(new object[] { "", "clave" }, out data_out, out error));
            Assert.Equal("ProgramLogin: the user is empty", error);
        }

        [Fact]
        public void Generic()
        {
            using KAcTipro client = Connect(server);
            Assert.Equal(2, client.Generic(new object[] { "ACCION", 7 }, out object data_out));
            Assert.Equal(new object[] { "ACCION", 7 }, data_out);
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            using KAcTipro client = Connect(server);
            DateTime date = client.BuscarFechaServidor();
            // The server's clock is compared loosely, within a minute either way, since both
            // processes run on localhost.
            Assert.InRange(date, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasAndAsignaEmpresaReachTheServer()
        {
            using KAcTipro client = Connect(server);
            client.ActualizarSalidas("PRG-SALIDAS");
            client.AsignaEmpresa(new object[] { "EMP-01", 2026 });
            // Printed waits up to 20 seconds for a logged line with this start, and the array is
            // formatted as {EMP-01, 2026}.
            Assert.True(server.Printed("ActualizarSalidas PRG-SALIDAS"));
            Assert.True(server.Printed("AsignaEmpresa {EMP-01, 2026}"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo()
        {
            using KAcTipro client = Connect(server);
            client.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "P", "ADM", "ana", out object paths);
            Assert.Equal(new object[] { "NOM001", "NOM002", "P", "ADM", "ana" }, paths);
        }

        [Fact]
        public void GenerarRMT()
        {
            using KAcTipro client = Connect(server);
            Assert.Equal(3, client.GenerarRMT(new object[] { "RMT", 1, 2 }));
        }

        [Fact]
        public void EjecutarSQL()
        {
            object[] sql = { "UPDATE EMPLEADOS SET ESTADO = :1", "A" };
            using KAcTipro client = Connect(server);
            Assert.Equal(0, client.EjecutarSQL(sql, out object data_out, out string error));
            // The result is 0, and the statement array comes back unchanged.
            Assert.Equal(sql, data_out);
        }

        [Fact]
        public void AS_ApplyUpdatesTurnsTheNullReplyIntoDBNull()
        {
            object ownerData = null;
            using KAcTipro client = Connect(server);
            object result = client.AS_ApplyUpdates("dspEmpleados", new object[] { 1, "delta" }, -1, out int errors, ref ownerData);
            Assert.Same(DBNull.Value, result);
            Assert.Equal(0, errors);
            Assert.Equal(new object[] { 1, "delta" }, ownerData);
        }

        [Fact]
        public void AS_GetRecordsSendsTheParamsAndClearsThem()
        {
            object parameters = new object[] { "2026", 5 };
            object ownerData = "owner";
            using KAcTipro client = Connect(server);
            object records = client.AS_GetRecords("dspEmpleados", -1, out int recsOut, 1, "SELECT 1", ref parameters, ref ownerData);
            // RecsOut is the Params length, 2, and the reply nests Params as sent. Afterwards the
            // caller's parameters variable is expected to hold an empty string.
            Assert.Equal(new object[] { "dspEmpleados", -1, 1, "SELECT 1", new object[] { "2026", 5 } }, records);
            Assert.Equal(2, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_DataRequest()
        {
            using KAcTipro client = Connect(server);
            Assert.Equal(new object[] { "A", 2 }, client.AS_DataRequest("dspEmpleados", new object[] { "A", 2 }));
        }

        [Fact]
        public void AS_GetProviderNamesListsTheProvidersOfTheSession()
        {
            using KAcTipro client = Connect(server);
            client.AS_DataRequest("dspNomina", new object[] { 1 });
            client.AS_DataRequest("dspCargos", new object[] { 1 });
            // Each distinct provider named in this session is recorded once, in the order of first
            // use, and the names are joined by commas.
            Assert.Equal("dspNomina,dspCargos", client.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams()
        {
            object ownerData = new object[] { "X", 1 };
            using KAcTipro client = Connect(server);
            // OwnerData goes out by ref and comes back inside the echoed reply.
            Assert.Equal(new object[] { "dspEmpleados", new object[] { "X", 1 } }, client.AS_GetParams("dspEmpleados", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest()
        {
            object ownerData = null;
            using KAcTipro client = Connect(server);
            // Row and RequestType come back as a two-item array.
            Assert.Equal(new object[] { new object[] { 10, "B" }, 3 }, client.AS_RowRequest("dspEmpleados", new object[] { 10, "B" }, 3, ref ownerData));
        }

        [Fact]
        public void AS_Execute()
        {
            object parameters = new object[] { "A", 1 };
            object ownerData = null;
            using KAcTipro client = Connect(server);
            client.AS_Execute("dspEmpleados", "DELETE FROM T", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "DELETE FROM T", new object[] { "A", 1 } }, parameters);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            KAcTipro client = Connect(server);
            client.Dispose();
            // After Dispose, any call is expected to throw COMException.
            Assert.Throws<COMException>(() => client.GenerarRMT(new object[] { 1 }));
        }
    }
}
