/*
 * Runs one client session from the command line: logs in to the server at HOST and PORT as USER
 * with PASSWORD, prints the server's date, then prints every record of PROVIDER, one row per line
 * with its fields joined by " | ". A refused login prints the error text and exits with its
 * nonzero status.
 */
using System;
using System.Data;
using System.IO;
using KNmPreccBD;

namespace Example
{
    /// <summary>
    /// Plays the COM client: Example HOST PORT USER PASSWORD PROVIDER
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            KNmPrecc precc = new KNmPrecc();
            precc.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int estado = precc.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + estado);
            if (estado != 0)
            {
                Console.WriteLine(error);
                precc.Dispose();
                return estado;
            }
            Console.WriteLine("BuscarFechaServidor: " + precc.BuscarFechaServidor());
            int registros;
            object parametros = DBNull.Value;
            object propietario = null;
            // Count -1 asks for every row, and the result comes back as the bytes of DataTable
            // XML.
            byte[] paquete = (byte[])precc.AS_GetRecords(args[4], -1, out registros, 0, null, ref parametros, ref propietario);
            DataTable tabla = new DataTable();
            tabla.ReadXml(new MemoryStream(paquete));
            foreach (DataRow fila in tabla.Rows)
            {
                Console.WriteLine(string.Join(" | ", fila.ItemArray));
            }
            precc.Dispose();
            return 0;
        }
    }
}
