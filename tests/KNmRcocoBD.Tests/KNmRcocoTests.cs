using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmRcocoBD;
using RcocoServer;
using Xunit;

namespace KNmRcocoBD.Tests
{
    /// <summary>
    /// The stand-in server, started in-process on a free port for the tests of one class.
    /// </summary>
    public class ServidorFixture : IDisposable
    {
        public readonly string Puerto;
        public readonly Servidor Servidor;

        public ServidorFixture()
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // at once so that Servidor can bind the same number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            Servidor = new Servidor(int.Parse(Puerto));
            Servidor.Iniciar();
        }

        public void Dispose()
        {
            // Closes the listener and every session still open once the class's tests are done.
            Servidor.Detener();
        }
    }

    /// <summary>
    /// xUnit builds one ServidorFixture for this class and hands the same instance to each test's
    /// constructor, so every test talks to the same server and database.
    /// </summary>
    public class KNmRcocoTests : IClassFixture<ServidorFixture>
    {
        readonly ServidorFixture fixture;

        public KNmRcocoTests(ServidorFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The client points at the fixture's server but is not logged in, and the server's session
        /// rejects every call except ProgramLogin until a login succeeds.
        /// </summary>
        KNmRcoco NuevoCliente()
        {
            KNmRcoco cliente = new KNmRcoco();
            cliente.Set_Appserver("localhost", fixture.Puerto);
            return cliente;
        }

        KNmRcoco Conectar()
        {
            KNmRcoco cliente = NuevoCliente();
            object vDatos;
            string vError;
            // Logging in stores the user in the ServicioRcoco that the server keeps for this
            // connection, and VerificarSesion checks that user on every later call.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "USER" }, out vDatos, out vError));
            return cliente;
        }

        static object[] Sql(KNmRcoco cliente, params object[] pDataIN)
        {
            object vDatos;
            string vError;
            Assert.Equal(0, cliente.EjecutarSQL(pDataIN, out vDatos, out vError));
            return (object[])vDatos;
        }

        [Fact]
        public void LlamadaSinSetAppserverEsComException()
        {
            KNmRcoco cliente = new KNmRcoco();
            // With no Set_Appserver there is no server to reach, and the test expects that to
            // surface as a COMException rather than as an exception of another type.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }

        [Fact]
        public void ProgramLoginDevuelveElUsuario()
        {
            KNmRcoco cliente = NuevoCliente();
            object vDatos;
            string vError;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "USER" }, out vDatos, out vError));
            // The server echoes the accepted user back as a one-element array, along with an empty
            // error string.
            Assert.Equal(new object[] { "USER" }, vDatos);
            Assert.Equal("", vError);
        }

        [Fact]
        public void ProgramLoginRechazaUsuarioVacioYDatosQueNoSonArreglo()
        {
            KNmRcoco cliente = NuevoCliente();
            object vDatos;
            string vError;
            // The server itself refuses an empty user, giving result 1 and its message in vError
            // rather than an exception.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "" }, out vDatos, out vError));
            Assert.Equal("Usuario no informado", vError);
            // The test expects a plain string in place of the array to fail with a COMException.
            Assert.Throws<COMException>(() => cliente.ProgramLogin("USER", out vDatos, out vError));
        }

        [Fact]
        public void EjecutarSQLCreaLlenaYConsulta()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE sql_t (codigo INTEGER, nombre TEXT)");
            Sql(cliente, "INSERT INTO sql_t VALUES (@p1, @p2)", 1, "Ana");
            // The int 1 comes back as 1L because SQLite returns INTEGER columns as long.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, Sql(cliente, "SELECT * FROM sql_t"));
            object vDatos;
            string vError;
            // EjecutarSQL does not throw on a SQLite error: it returns 1, with SQLite's message in
            // vError and an empty row array in vDatos.
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT * FROM no_existe" }, out vDatos, out vError));
            Assert.Contains("no such table", vError);
            Assert.Empty((object[])vDatos);
        }

        [Fact]
        public void AS_GetRecordsLeeLaTabla()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE records_t (codigo INTEGER)");
            Sql(cliente, "INSERT INTO records_t VALUES (1), (2)");
            int vFilas;
            object vParams = DBNull.Value;
            object vOwner = null;
            // The server reads the whole table only when CommandText is an empty string, so this
            // passes only if the client sends null as "". Count -1 means no row limit.
            object vRegistros = cliente.AS_GetRecords("records_t", -1, out vFilas, 0, null, ref vParams, ref vOwner);
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, vRegistros);
            Assert.Equal(2, vFilas);
            // The DBNull sent as Params is expected back as an empty string.
            Assert.Equal("", vParams);
        }

        [Fact]
        public void AS_GetRecordsEnviaParamsComoArreglo()
        {
            KNmRcoco cliente = Conectar();
            int vFilas;
            object vOwner = null;
            object vParams = DBNull.Value;
            // Trace: DBNull goes out as the one-element array {""}, so @p1 binds an empty string
            // and the single row is {""}. ProviderName plays no part, because CommandText is
            // given.
            Assert.Equal(new object[] { new object[] { "" } }, cliente.AS_GetRecords("", -1, out vFilas, 0, "SELECT @p1", ref vParams, ref vOwner));
            vParams = 5;
            // A scalar 5 goes out as {5}, and SQLite returns it as 5L.
            Assert.Equal(new object[] { new object[] { 5L } }, cliente.AS_GetRecords("", -1, out vFilas, 0, "SELECT @p1", ref vParams, ref vOwner));
            // In both calls vParams reads "" afterwards.
            Assert.Equal("", vParams);
        }

        [Fact]
        public void AS_ApplyUpdatesInsertaYCuentaErrores()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE updates_t (codigo INTEGER)");
            int vErrores;
            object vOwner = null;
            // With no failed rows the server returns null, which the client is expected to hand
            // back as DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("updates_t", new object[] { new object[] { 1 } }, -1, out vErrores, ref vOwner));
            Assert.Equal(0, vErrores);
            // Trace: {2} is inserted, but {3, 4} makes SQLite fail because the table has one
            // column, so one error is counted and returned. MaxErrors -1 plays no part in the
            // server.
            object vResultado = cliente.AS_ApplyUpdates("updates_t", new object[] { new object[] { 2 }, new object[] { 3, 4 } }, -1, out vErrores, ref vOwner);
            Assert.Equal(1, vErrores);
            Assert.Single((object[])vResultado);
            // Each row is inserted by its own statement, so the failure of {3, 4} leaves {2} and
            // the earlier {1} in place.
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, Sql(cliente, "SELECT * FROM updates_t"));
        }

        [Fact]
        public void AS_GetProviderNamesListaLasTablas()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE providers_t (codigo INTEGER)");
            // Contains rather than Equal, because the shared database also holds salidas and the
            // other tests' tables.
            Assert.Contains("providers_t", (object[])cliente.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParamsDevuelveLasColumnas()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE params_t (codigo INTEGER, nombre TEXT)");
            object vOwner = null;
            Assert.Equal(new object[] { "codigo", "nombre" }, cliente.AS_GetParams("params_t", ref vOwner));
        }

        [Fact]
        public void AS_RowRequestDevuelveLaFila()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE row_t (nombre TEXT)");
            Sql(cliente, "INSERT INTO row_t VALUES ('Ana'), ('Luis')");
            object vOwner = null;
            // Row is matched against rowid. In a new table the two inserted rows get rowids 1 and
            // 2, so 2 picks 'Luis'.
            Assert.Equal(new object[] { "Luis" }, cliente.AS_RowRequest("row_t", 2, 0, ref vOwner));
        }

        [Fact]
        public void AS_DataRequestDevuelveLosDatos()
        {
            KNmRcoco cliente = Conectar();
            // The data is echoed without touching SQLite, so the int 1 stays an int here.
            Assert.Equal(new object[] { "a", 1 }, cliente.AS_DataRequest("", new object[] { "a", 1 }));
        }

        [Fact]
        public void GenericDevuelveLosDatosYSuLargo()
        {
            KNmRcoco cliente = Conectar();
            object vDatos;
            Assert.Equal(2, cliente.Generic(new object[] { "a", 1 }, out vDatos));
            Assert.Equal(new object[] { "a", 1 }, vDatos);
        }

        [Fact]
        public void AS_DataRequestYGenericEnvianDBNullComoVacio()
        {
            KNmRcoco cliente = Conectar();
            // DBNull is expected to travel as the one-element array {""}, which both calls echo
            // back; Generic returns that array's length, 1.
            Assert.Equal(new object[] { "" }, cliente.AS_DataRequest("", DBNull.Value));
            object vDatos;
            Assert.Equal(1, cliente.Generic(DBNull.Value, out vDatos));
            Assert.Equal(new object[] { "" }, vDatos);
        }

        [Fact]
        public void AS_ExecuteEjecutaElComando()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE execute_t (codigo INTEGER)");
            // The server wraps a scalar Params into {7} and binds it as @p1.
            object vParams = 7;
            object vOwner = null;
            cliente.AS_Execute("execute_t", "INSERT INTO execute_t VALUES (@p1)", ref vParams, ref vOwner);
            Assert.Equal(new object[] { new object[] { 7L } }, Sql(cliente, "SELECT * FROM execute_t"));
        }

        [Fact]
        public void BuscarFechaServidorDevuelveLaFechaDelServidor()
        {
            KNmRcoco cliente = Conectar();
            // Server and test run in one process on one clock, so a window of one minute each way
            // is enough.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasRegistraElPrograma()
        {
            KNmRcoco cliente = Conectar();
            cliente.ActualizarSalidas("PRG01");
            // The salidas table is created when the database opens, and Single holds because no
            // other test records PRG01.
            Assert.Single(Sql(cliente, "SELECT * FROM salidas WHERE programa = @p1", "PRG01"));
        }

        [Fact]
        public void BuscarPathProgramaArregloDevuelveLosProgramas()
        {
            KNmRcoco cliente = Conectar();
            object vDatos;
            // The server returns the program array unchanged and does not use the other arguments.
            cliente.BuscarPathProgramaArreglo(new object[] { "PRG01", "PRG02" }, "", "A", "USER", out vDatos);
            Assert.Equal(new object[] { "PRG01", "PRG02" }, vDatos);
        }

        [Fact]
        public void GenerarRMTDevuelveElLargo()
        {
            KNmRcoco cliente = Conectar();
            // GenerarRMT answers with the array's length, 3 here.
            Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AsignaEmpresaAceptaLaEmpresa()
        {
            KNmRcoco cliente = Conectar();
            // The test passes as long as no fault comes back for a non-empty company.
            cliente.AsignaEmpresa(new object[] { "EMP01" });
        }

        [Fact]
        public void FallosDelServidorLleganComoComException()
        {
            KNmRcoco cliente = NuevoCliente();
            // Server faults arrive as a COMException whose Message is the fault's text; before any
            // login, every call fails this way.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
            object vDatos;
            string vError;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "USER" }, out vDatos, out vError));
            // After login the call reaches AsignaEmpresa, which faults on an empty company.
            Assert.Equal("Empresa no informada", Assert.Throws<COMException>(() => cliente.AsignaEmpresa(new object[] { "" })).Message);
        }

        [Fact]
        public void ConexionPerdidaReconectaSoloDondeElCodigoLoDice()
        {
            KNmRcoco reintenta = Conectar();
            KNmRcoco noReintenta = Conectar();
            // Detener closes both clients' connections, and Iniciar listens again on the same
            // port; each new connection gets a fresh ServicioRcoco with no user.
            fixture.Servidor.Detener();
            fixture.Servidor.Iniciar();
            int vFilas;
            object vParams = DBNull.Value;
            object vOwner = null;
            // This can only succeed if the client opens a new connection and logs in again before
            // sending the call, since the fresh session rejects anything that comes before
            // ProgramLogin.
            Assert.Equal(new object[] { new object[] { 1L } }, reintenta.AS_GetRecords("", -1, out vFilas, 0, "SELECT 1", ref vParams, ref vOwner));
            object vDatos;
            // Generic is expected not to reconnect, so it fails on its closed connection with a
            // COMException that carries this text.
            COMException ex = Assert.Throws<COMException>(() => noReintenta.Generic(new object[] { 1 }, out vDatos));
            Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
        }

        /// <summary>
        /// Makes the client's current channel give up after 200 ms, as if the server were slow.
        /// </summary>
        static void AcortarEspera(KNmRcoco cliente)
        {
            // The private field com is read afresh on each call, so the limit applies to whichever
            // channel the client holds at that moment.
            object com = typeof(KNmRcoco).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ((IContextChannel)com).OperationTimeout = TimeSpan.FromMilliseconds(200);
        }

        [Fact]
        public void TiempoAgotadoNoRepiteLoQueElServidorYaEjecuto()
        {
            KNmRcoco cliente = Conectar();
            Sql(cliente, "CREATE TABLE lento_t (codigo INTEGER)");
            // Each insert keeps the server busy well past the shortened wait.
            Sql(cliente, "CREATE TRIGGER lento_tr AFTER INSERT ON lento_t BEGIN SELECT max(x) FROM (WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 5000000) SELECT x FROM c); END");
            // Only this client's current channel gets the 200 ms limit; the setup calls above ran
            // with the normal wait.
            AcortarEspera(cliente);
            object vDatos;
            string vError;
            // The insert runs longer than 200 ms, so the call throws, yet the server still
            // finishes the insert.
            Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "INSERT INTO lento_t VALUES (1)" }, out vDatos, out vError));
            // A count of 1 shows the timed-out insert ran once and was not sent again; a second
            // attempt would have given 2.
            Assert.Equal(new object[] { new object[] { 1L } }, Sql(cliente, "SELECT count(*) FROM lento_t"));
            // The limit is set again so that the next call also gives up after 200 ms, whichever
            // channel the client now uses.
            AcortarEspera(cliente);
            int vErrores;
            object vOwner = null;
            Assert.Throws<COMException>(() => cliente.AS_ApplyUpdates("lento_t", new object[] { new object[] { 2 } }, -1, out vErrores, ref vOwner));
            // A count of 2 shows the timed-out AS_ApplyUpdates added its row once and was not
            // repeated either.
            Assert.Equal(new object[] { new object[] { 2L } }, Sql(cliente, "SELECT count(*) FROM lento_t"));
        }

        [Fact]
        public void DisposeCierraElCanal()
        {
            KNmRcoco cliente = Conectar();
            cliente.Dispose();
            // After Dispose, the test expects any further call to fail with a COMException.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }
    }
}
