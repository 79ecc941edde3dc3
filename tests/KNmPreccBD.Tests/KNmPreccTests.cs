/*
 * Exercises KNmPrecc through its public members and checks what the AppServer.Servidor host does
 * with each call. The constructor finds a free loopback port, starts the host there and points the
 * client at it, and Dispose aborts the host. Reiniciar restarts the host on the same port with a
 * newly seeded database, which is how the reconnect and inactivity tests cut a live session.
 * Nearly every test logs in first, because each server operation except ProgramLogin faults
 * without a session. The helpers turn record packets, which are byte arrays of DataTable XML, into
 * tables, and flatten tables to text for comparison.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Xunit;

namespace KNmPreccBD.Tests
{
    /// <summary>
    /// Drives KNmPrecc as the COM client does, against the stand-in server hosted on loopback
    /// with a fresh database for each test.
    /// </summary>
    public class KNmPreccTests : IDisposable
    {
        /// <summary>
        /// The client's message is expected to contain this notice when a call fails without
        /// retrying; one test matches it as a substring and once inside the full timeout text.
        /// </summary>
        const string Inactividad = "El tiempo de inactividad ha sido superado";
        readonly int puerto;
        ServiceHost host;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own client as well as
        /// its own host.
        /// </summary>
        readonly KNmPrecc precc = new KNmPrecc();

        public KNmPreccTests()
        {
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the service host can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // Iniciar replaces the static database connection, so each test starts from the seed
            // rows, such as EMPLEADOS E01 to E03.
            host = AppServer.Servidor.Iniciar(puerto);
            precc.Set_Appserver("localhost", puerto.ToString());
        }

        public void Dispose()
        {
            // Abort tears the host down at once without waiting for open sessions to close.
            host.Abort();
        }

        /// <summary>
        /// Asserts status 0 and returns pDataOUT, which the server fills with the USUARIO and
        /// NOMBRE of the matched row, e.g. {"admin", "Administrador"}.
        /// </summary>
        object[] Login(string usuario = "admin", string clave = "admin123")
        {
            object datos;
            string error;
            Assert.Equal(0, precc.ProgramLogin(new object[] { usuario, clave }, out datos, out error));
            return (object[])datos;
        }

        /// <summary>
        /// The new host builds a new database and knows no session, so the client's open channel
        /// points at a session the server no longer has, and rows or users added during the test
        /// are gone.
        /// </summary>
        void Reiniciar()
        {
            host.Abort();
            host = AppServer.Servidor.Iniciar(puerto);
        }

        /// <summary>
        /// Reads KNmPrecc's private field com by reflection to reach its WCF channel, so tests can
        /// change OperationTimeout or fault it; renaming that field breaks these tests.
        /// </summary>
        IClientChannel Canal()
        {
            return (IClientChannel)typeof(KNmPrecc).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(precc);
        }

        /// <summary>
        /// Packets are written with their schema, so ReadXml on an empty table rebuilds both the
        /// columns and the rows.
        /// </summary>
        static DataTable Tabla(object paquete)
        {
            DataTable tabla = new DataTable();
            tabla.ReadXml(new MemoryStream((byte[])paquete));
            return tabla;
        }

        /// <summary>
        /// Fetches from EMPLEADOS with no row limit; a null sql selects the whole table, as the
        /// first records test shows.
        /// </summary>
        DataTable Registros(string sql, object parametros)
        {
            int registros;
            object propietario = null;
            return Tabla(precc.AS_GetRecords("EMPLEADOS", -1, out registros, 0, sql, ref parametros, ref propietario));
        }

        /// <summary>
        /// Asserts status 0 and returns the first output value: a packet for a query, or the
        /// affected-row count for a statement without result columns.
        /// </summary>
        object Sql(params object[] entrada)
        {
            object salida;
            string error;
            Assert.Equal(0, precc.EjecutarSQL(entrada, out salida, out error));
            return ((object[])salida)[0];
        }

        DataTable Consulta(string sql)
        {
            return Tabla(Sql(sql));
        }

        [Fact]
        public void ProgramLogin_GivesUserDataOrTheServersRefusal()
        {
            // The login data is the server's USUARIO and NOMBRE for the matched user.
            Assert.Equal(new object[] { "admin", "Administrador" }, Login());

            object datos;
            string error;
            // A wrong password is not an exception: status 1 and the server's text come back
            // through the out arguments.
            Assert.Equal(1, precc.ProgramLogin(new object[] { "admin", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            // A bare string in place of an object array is rejected with a COMException.
            Assert.Throws<COMException>(() => precc.ProgramLogin("admin", out datos, out error));
        }

        [Fact]
        public void AS_GetRecords_ReturnsAtMostCountRowsAndAdaptsParams()
        {
            Login();
            int registros;
            object parametros = DBNull.Value;
            object propietario = null;
            // Count 2 trims the server's result to its first two rows.
            DataTable tabla = Tabla(precc.AS_GetRecords("EMPLEADOS", 2, out registros, 0, null, ref parametros, ref propietario));
            Assert.Equal(2, registros);
            Assert.Equal(new object[] { "E01", "E02" }, new[] { tabla.Rows[0]["CODIGO"], tabla.Rows[1]["CODIGO"] });
            // The test expects the ref Params to read "" after the call, whether it went in as
            // DBNull or as a single value.
            Assert.Equal("", parametros);

            const string sql = "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = @p0";
            // A lone value binds @p0 just as the one-element array does in the next check.
            parametros = "E02";
            Assert.Equal("Marta Ruiz", Tabla(precc.AS_GetRecords("EMPLEADOS", -1, out registros, 0, sql, ref parametros, ref propietario)).Rows[0][0]);
            Assert.Equal("", parametros);
            Assert.Equal("Pedro Díaz", Registros(sql, new object[] { "E03" }).Rows[0][0]);
        }

        [Fact]
        public void AS_ApplyUpdates_AppliesTheDeltaAndCountsFailedRows()
        {
            Login();
            DataTable tabla = Registros(null, DBNull.Value);
            // Accepting the fetched rows makes the following edits the only changes: an insert of
            // E04, an update of E01 and a delete of the third row, E03.
            tabla.AcceptChanges();
            tabla.Rows.Add("E04", "Sara Vidal", 1900.0);
            tabla.Rows[0]["SALARIO"] = 1600.0;
            tabla.Rows[2].Delete();
            int errores;
            object propietario = null;
            // A DiffGram carries each row's state and original values to the server; zero failed
            // rows is expected to give DBNull back.
            Assert.Equal(DBNull.Value, precc.AS_ApplyUpdates("EMPLEADOS", Xml(tabla.GetChanges(), XmlWriteMode.DiffGram), -1, out errores, ref propietario));
            Assert.Equal(0, errores);
            Assert.Equal("E01 1600,E02 2100,E04 1900", Texto(Consulta("SELECT CODIGO, SALARIO FROM EMPLEADOS ORDER BY CODIGO")));

            // A row changed after it was read no longer matches, and the rest still apply.
            tabla.AcceptChanges();
            Sql("UPDATE EMPLEADOS SET SALARIO = 5000 WHERE CODIGO = 'E01'");
            tabla.Rows[0]["SALARIO"] = 1700.0;
            tabla.Rows[1]["SALARIO"] = 2200.0;
            // The command builder's UPDATE compares the original column values, so E01's stale
            // SALARIO of 1600 matches no stored row, the adapter keeps a concurrency error on that
            // row, and with ContinueUpdateOnError E02 still updates; a non-null return is the
            // packet of failed rows.
            Assert.NotEqual(DBNull.Value, precc.AS_ApplyUpdates("EMPLEADOS", Xml(tabla.GetChanges(), XmlWriteMode.DiffGram), -1, out errores, ref propietario));
            Assert.Equal(1, errores);
            Assert.Equal("E01 5000,E02 2200,E04 1900", Texto(Consulta("SELECT CODIGO, SALARIO FROM EMPLEADOS ORDER BY CODIGO")));
        }

        /// <summary>
        /// DiffGram keeps row states for AS_ApplyUpdates, and WriteSchema gives the schema-bearing
        /// form that AS_RowRequest reads.
        /// </summary>
        static byte[] Xml(DataTable tabla, XmlWriteMode modo)
        {
            MemoryStream salida = new MemoryStream();
            tabla.WriteXml(salida, modo);
            return salida.ToArray();
        }

        /// <summary>
        /// Joins a row's fields with spaces and rows with commas, e.g. rows (E01, 1600) and (E02,
        /// 2100) give "E01 1600,E02 2100".
        /// </summary>
        static string Texto(DataTable tabla)
        {
            string[] filas = new string[tabla.Rows.Count];
            for (int i = 0; i < filas.Length; i++)
            {
                filas[i] = string.Join(" ", tabla.Rows[i].ItemArray);
            }
            return string.Join(",", filas);
        }

        [Fact]
        public void AS_GetProviderNames_GivesTheServersProviders()
        {
            Login();
            // Provider names are the database tables in name order, joined by commas.
            Assert.Equal("EMPLEADOS,PROGRAMAS,RMT,SALIDAS,USUARIOS", precc.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_GivesWhatTheServerReportsForTheProvider()
        {
            Login();
            object propietario = "dueño";
            // Column names come back comma-joined, and OwnerData is expected to return unchanged.
            Assert.Equal("CODIGO,NOMBRE,SALARIO", precc.AS_GetParams("EMPLEADOS", ref propietario));
            Assert.Equal("dueño", propietario);
        }

        [Fact]
        public void AS_DataRequest_SendsDBNullAsEmptyAndArraysAsTheyAre()
        {
            Login();
            // DBNull reaches the server as an empty command, which there counts the provider's
            // rows: 3, as the 64-bit integer SQLite's COUNT gives.
            Assert.Equal(3L, precc.AS_DataRequest("EMPLEADOS", DBNull.Value));
            Assert.Equal("Marta Ruiz", precc.AS_DataRequest("EMPLEADOS", new object[] { "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = 'E02'" }));
        }

        [Fact]
        public void AS_RowRequest_ReturnsTheCurrentRowOfTheSameKey()
        {
            Login();
            DataTable tabla = Registros("SELECT * FROM EMPLEADOS WHERE CODIGO = 'E02'", DBNull.Value);
            Sql("UPDATE EMPLEADOS SET NOMBRE = 'Marta Ruiz Soto' WHERE CODIGO = 'E02'");
            object propietario = null;
            // The server takes the key columns from the provider's primary key and returns the
            // stored row for that key, so the name changed after the fetch shows.
            DataTable fila = Tabla(precc.AS_RowRequest("EMPLEADOS", Xml(tabla, XmlWriteMode.WriteSchema), 0, ref propietario));
            Assert.Equal("E02 Marta Ruiz Soto 2100", Texto(fila));
        }

        [Fact]
        public void AS_Execute_ChangesTheDatabase()
        {
            Login();
            object parametros = "E03";
            object propietario = null;
            // The lone Params value binds @p0 of the command.
            precc.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET SALARIO = 2500 WHERE CODIGO = @p0", ref parametros, ref propietario);
            Assert.Equal("2500", Texto(Consulta("SELECT SALARIO FROM EMPLEADOS WHERE CODIGO = 'E03'")));
        }

        [Fact]
        public void Generic_ReturnsTheServersAnswerAndSendsDBNullAsEmpty()
        {
            Login();
            object salida;
            // Generic returns the row count but only the first row's values: three employees, the
            // first by CODIGO being Luis Gómez.
            Assert.Equal(3, precc.Generic(new object[] { "SELECT NOMBRE FROM EMPLEADOS ORDER BY CODIGO" }, out salida));
            Assert.Equal(new object[] { "Luis Gómez" }, salida);
            // DBNull becomes an empty command, which the server answers with 0 and an empty array
            // without running anything.
            Assert.Equal(0, precc.Generic(DBNull.Value, out salida));
            Assert.Empty((object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_GivesTheServersClock()
        {
            Login();
            // Both sides read DateTime.Now on this machine, so a two-minute window is enough.
            Assert.InRange(precc.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_And_ActualizarSalidas_StoreTheExitForTheSessionsUserAndCompany()
        {
            // The server writes the session's user and the company set by AsignaEmpresa into
            // SALIDAS; only the program code comes with ActualizarSalidas.
            Login("ana", "clave1");
            precc.AsignaEmpresa(new object[] { "EMP07" });
            precc.ActualizarSalidas("NM002");
            Assert.Equal("ana EMP07 NM002", Texto(Consulta("SELECT USUARIO, EMPRESA, PROGRAMA FROM SALIDAS")));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_GivesOnePathAProgram()
        {
            Login();
            object salida;
            // An unknown code gives "" in its slot, and a known one gives its stored path followed
            // by a space and the parameter string.
            precc.BuscarPathProgramaArreglo(new object[] { "NM002", "XX9" }, "-e EMP07", "A", "admin", out salida);
            Assert.Equal(new object[] { "/kactus/nomina/NM002.exe -e EMP07", "" }, salida);
        }

        [Fact]
        public void GenerarRMT_GivesTheNumberOfTheStoredRow()
        {
            Login();
            // The returned number is the last inserted rowid, which the test expects to match
            // NUMERO: 1, then 2, with the input values stored joined by "|".
            Assert.Equal(1, precc.GenerarRMT(new object[] { "A", 5 }));
            Assert.Equal(2, precc.GenerarRMT(new object[] { "B" }));
            Assert.Equal("1 A|5,2 B", Texto(Consulta("SELECT NUMERO, DATOS FROM RMT ORDER BY NUMERO")));
        }

        [Fact]
        public void EjecutarSQL_GivesRowsOrCountAndReportsSqlErrorsAsText()
        {
            Login();
            // Input values after the command bind @p0 onward: 1600.0 selects only the employee who
            // earns less.
            Assert.Equal("Luis Gómez", Texto(Tabla(Sql("SELECT NOMBRE FROM EMPLEADOS WHERE SALARIO < @p0", 1600.0))));
            object salida;
            string error;
            // A statement with no result columns returns the affected count in place of a packet:
            // E02 and E03 earn more than 1600, so 2.
            Assert.Equal(0, precc.EjecutarSQL(new object[] { "DELETE FROM EMPLEADOS WHERE SALARIO > 1600" }, out salida, out error));
            Assert.Equal(new object[] { 2 }, salida);
            // SQLite errors come back as status 1 with the message in pStError rather than as an
            // exception.
            Assert.Equal(1, precc.EjecutarSQL(new object[] { "SELECT * FROM NADA" }, out salida, out error));
            Assert.Contains("NADA", error);
        }

        [Fact]
        public void RetryingMembers_ReconnectAndReplayTheLogin()
        {
            Login();
            Reiniciar();
            // The call is expected to succeed after the restart, and the fresh database still
            // holds the seed row E03.
            Assert.Equal("Pedro Díaz", Registros("SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = @p0", "E03").Rows[0][0]);

            // A user that the restarted server does not know is refused on the replay.
            Sql("INSERT INTO USUARIOS VALUES ('tomas', 'x1', 'Tomás')");
            // Logging in as tomas makes him the user the client replays after the next restart.
            Login("tomas", "x1");
            Reiniciar();
            // The replayed login's refusal text becomes the COMException message.
            COMException ex = Assert.Throws<COMException>(() => Registros(null, DBNull.Value));
            Assert.Equal("Usuario o clave no válidos", ex.Message);
        }

        [Fact]
        public void ServerFaults_BecomeCOMExceptionsWithTheirOwnText()
        {
            // No Login here, so each server call faults with the session message.
            object salida, propietario = null, parametros = "";
            int cuenta;
            string error;
            Action[] llamadas =
            {
                () => precc.AS_ApplyUpdates("EMPLEADOS", new byte[0], -1, out cuenta, ref propietario),
                () => precc.AS_GetRecords("EMPLEADOS", -1, out cuenta, 0, "", ref parametros, ref propietario),
                () => precc.AS_DataRequest("EMPLEADOS", DBNull.Value),
                () => precc.AS_GetProviderNames(),
                () => precc.AS_GetParams("EMPLEADOS", ref propietario),
                () => precc.AS_RowRequest("EMPLEADOS", new byte[0], 0, ref propietario),
                () => precc.AS_Execute("EMPLEADOS", "", ref parametros, ref propietario),
                () => precc.Generic(DBNull.Value, out salida),
                () => precc.BuscarFechaServidor(),
                () => precc.ActualizarSalidas("NM001"),
                () => precc.BuscarPathProgramaArreglo(new object[0], "", "", "", out salida),
                () => precc.GenerarRMT(new object[0]),
                () => precc.AsignaEmpresa(new object[] { "EMP07" }),
                () => precc.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error),
            };
            foreach (Action llamada in llamadas)
            {
                // Whether a member retries or not, the test expects the server's fault text
                // unchanged as the exception message.
                Assert.Equal("No hay sesión: ejecute ProgramLogin primero", Assert.Throws<COMException>(llamada).Message);
            }
        }

        [Fact]
        public void MembersThatDoNotRetry_GiveTheInactivityNotice()
        {
            Login();
            Reiniciar();
            object salida;
            // Generic does not reconnect, so after the restart it fails with the inactivity
            // notice.
            Assert.Contains(Inactividad, Assert.Throws<COMException>(() => precc.Generic(new object[] { "SELECT 1" }, out salida)).Message);

            // A call that outlasts the channel's time-out.
            precc.Set_Appserver("localhost", puerto.ToString());
            // Set_Appserver above opened a new channel to the restarted host, so this login starts
            // a live session again.
            Login();
            // 300 ms is far shorter than counting to five million with the recursive query below,
            // so the call times out on the client side.
            Canal().OperationTimeout = TimeSpan.FromMilliseconds(300);
            string lenta = "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 5000000) SELECT COUNT(*) FROM c";
            COMException ex = Assert.Throws<COMException>(() => precc.Generic(new object[] { lenta }, out salida));
            // The expected text is the exception's type name run together with the notice and a
            // request to log in again.
            Assert.Equal("System.TimeoutException" + Inactividad + ", por favor ingrese nuevamente", ex.Message);
        }

        [Fact]
        public void Dispose_ClosesTheChannelOrAbortsAFaultedOne()
        {
            Login();
            IClientChannel canal = Canal();
            precc.Dispose();
            // Dispose on a healthy channel is expected to close it normally.
            Assert.Equal(CommunicationState.Closed, canal.State);

            // Mono's channels never fault on their own, so the test faults this one.
            precc.Set_Appserver("localhost", puerto.ToString());
            canal = Canal();
            // The channel is a transparent proxy, and the real channel sits in the proxy's private
            // field channel; CommunicationObject's non-public Fault moves that one to the Faulted
            // state.
            object proxy = RemotingServices.GetRealProxy(canal);
            object interno = proxy.GetType().GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
            typeof(CommunicationObject).GetMethod("Fault", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(interno, null);
            precc.Dispose();
            // A faulted channel cannot be closed, so Closed here means Dispose aborted it.
            Assert.Equal(CommunicationState.Closed, canal.State);
        }
    }
}
