// Stand-in for the application server, which can't be had here: it serves the project's own
// contract over net.tcp from an in-memory SQLite database made from seed.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using KNmPreccBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IProgramGatewayService
    {
        private static SqliteConnection db;
        private string usuario = null;
        private string empresa = null;

        public static void Main(string[] args)
        {
            ServiceHost host = Iniciar(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Console.WriteLine(host.Description.Endpoints[0].Address);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Makes a fresh database and opens the service on the given port.
        /// </summary>
        public static ServiceHost Iniciar(int puerto)
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (StreamReader seed = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("seed.sql")))
            {
                Comando(seed.ReadToEnd()).ExecuteNonQuery();
            }
            ServiceHost host = new ServiceHost(typeof(Servidor));
            host.AddServiceEndpoint(typeof(IProgramGatewayService), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + puerto + "/" + typeof(IProgramGatewayService).Name);
            host.Open();
            return host;
        }

        private static SqliteCommand Comando(string sql, IEnumerable<object> valores = null)
        {
            SqliteCommand comando = new SqliteCommand(sql, db);
            int i = 0;
            foreach (object valor in valores ?? new object[0])
            {
                comando.Parameters.AddWithValue("@p" + i++, valor);
            }
            return comando;
        }

        /// <summary>
        /// Values that bind parameters: one value or an array, without null, DBNull and "".
        /// </summary>
        private static object[] Valores(object valores)
        {
            return (valores as object[] ?? new object[] { valores }).Where(v => v != null && !(v is DBNull) && !"".Equals(v)).ToArray();
        }

        /// <summary>
        /// Runs a query and keeps at most max rows (-1: all).
        /// </summary>
        private static DataTable Consulta(string sql, IEnumerable<object> valores, int max = -1)
        {
            DataTable tabla = new DataTable("Datos");
            using (SqliteDataReader lector = Comando(sql, valores).ExecuteReader())
            {
                tabla.Load(lector);
            }
            while (max >= 0 && tabla.Rows.Count > max)
            {
                tabla.Rows.RemoveAt(max);
            }
            return tabla;
        }

        /// <summary>
        /// A record set travels as the UTF-8 XML of a DataTable with its schema.
        /// </summary>
        private static byte[] Paquete(DataTable tabla)
        {
            using (MemoryStream salida = new MemoryStream())
            {
                tabla.WriteXml(salida, XmlWriteMode.WriteSchema);
                return salida.ToArray();
            }
        }

        private static object[] Fila(DataRow fila)
        {
            return fila.ItemArray.Select(v => v is DBNull ? null : v).ToArray();
        }

        /// <summary>
        /// A provider is a table of the database.
        /// </summary>
        private static string Tabla(string nombre)
        {
            if (Consulta("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p0", new object[] { nombre }).Rows.Count == 0)
            {
                throw new FaultException("Proveedor desconocido: " + nombre);
            }
            return nombre;
        }

        /// <summary>
        /// The provider's columns and primary key, with no rows.
        /// </summary>
        private static DataTable Esquema(string nombre)
        {
            DataTable esquema = new DataTable("Datos");
            using (SqliteDataAdapter adaptador = new SqliteDataAdapter("SELECT * FROM " + Tabla(nombre), db))
            {
                adaptador.FillSchema(esquema, SchemaType.Source);
            }
            return esquema;
        }

        private void Sesion()
        {
            if (usuario == null)
            {
                throw new FaultException("No hay sesión: ejecute ProgramLogin primero");
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            DataTable cambios = Esquema(ProviderName);
            using (SqliteDataAdapter adaptador = new SqliteDataAdapter("SELECT * FROM " + ProviderName, db))
            using (new SqliteCommandBuilder(adaptador))
            {
                cambios.ReadXml(new MemoryStream((byte[])Delta));
                adaptador.ContinueUpdateOnError = true;
                adaptador.Update(cambios);
            }
            DataTable errores = cambios.Clone();
            foreach (DataRow fila in cambios.GetErrors())
            {
                errores.ImportRow(fila);
            }
            ErrorCount = errores.Rows.Count;
            return ErrorCount == 0 ? null : Paquete(errores);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            string sql = CommandText;
            if (sql == "")
            {
                sql = "SELECT * FROM " + Tabla(ProviderName);
            }
            DataTable tabla = Consulta(sql, Valores(Params), Count);
            RecsOut = tabla.Rows.Count;
            return Paquete(tabla);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            string sql = (string)Data[0];
            if (sql == "")
            {
                sql = "SELECT COUNT(*) FROM " + Tabla(ProviderName);
            }
            return Comando(sql).ExecuteScalar();
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return string.Join(",", Consulta("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name", null)
                .Rows.Cast<DataRow>().Select(f => f[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            return string.Join(",", Esquema(ProviderName).Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            DataColumn[] clave = Esquema(ProviderName).PrimaryKey;
            DataTable pedida = new DataTable();
            pedida.ReadXml(new MemoryStream((byte[])Row));
            string filtro = string.Join(" AND ", clave.Select((c, i) => c.ColumnName + " = @p" + i));
            return Paquete(Consulta("SELECT * FROM " + ProviderName + " WHERE " + filtro, clave.Select(c => pedida.Rows[0][c.ColumnName])));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            Comando(CommandText, Valores(Params)).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            DataTable encontrado = Consulta("SELECT USUARIO, NOMBRE FROM USUARIOS WHERE USUARIO = @p0 AND CLAVE = @p1", pDataIN.Take(2));
            if (encontrado.Rows.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            usuario = (string)encontrado.Rows[0][0];
            pDataOUT = Fila(encontrado.Rows[0]);
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = new object[0];
            string sql = (string)pDataIN[0];
            if (sql == "")
            {
                return 0;
            }
            DataTable tabla = Consulta(sql, null);
            if (tabla.Rows.Count > 0)
            {
                pDataOUT = Fila(tabla.Rows[0]);
            }
            return tabla.Rows.Count;
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            Comando("INSERT INTO SALIDAS (USUARIO, EMPRESA, PROGRAMA, FECHA) VALUES (@p0, @p1, @p2, @p3)",
                new object[] { usuario, empresa, pStCodProg, DateTime.Now }).ExecuteNonQuery();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pArrPrograma.Select(codigo =>
            {
                object ruta = Comando("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p0", new object[] { codigo }).ExecuteScalar();
                return (object)(ruta == null ? "" : ruta + " " + pStParams);
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            Comando("INSERT INTO RMT (DATOS) VALUES (@p0)", new object[] { string.Join("|", pDataIN) }).ExecuteNonQuery();
            return Convert.ToInt32(Comando("SELECT last_insert_rowid()").ExecuteScalar());
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            pStError = "";
            try
            {
                using (SqliteDataReader lector = Comando(Convert.ToString(pDataIN[0]), pDataIN.Skip(1)).ExecuteReader())
                {
                    if (lector.FieldCount == 0)
                    {
                        pDataOUT = new object[] { lector.RecordsAffected };
                        return 0;
                    }
                    DataTable tabla = new DataTable("Datos");
                    tabla.Load(lector);
                    pDataOUT = new object[] { Paquete(tabla) };
                    return 0;
                }
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
