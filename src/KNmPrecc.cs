/*
 * Exposes a remote WCF gateway service to COM clients. Each public method casts its variant
 * arguments to the arrays the contract expects, calls the shared channel com, and turns WCF errors
 * into COMException. Set_Appserver builds the channel and records host and port, and ProgramLogin
 * records its input, so InicializaServer can rebuild the session and replay the login. Some
 * methods retry once after a CommunicationException or TimeoutException, while others only report
 * those errors with the fixed Message text. FaultException derives from CommunicationException and
 * is caught first, so a server-side fault never triggers a reconnect.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Data.SqlClient;
using System.ServiceModel.Channels;
using KactusDiscovery;

namespace KNmPreccBD
{
    /// <summary>
    /// COM clients create this object through its class GUID and ProgId. AutoDual exposes the class
    /// members to both late-bound and early-bound COM callers.
    /// </summary>
    [Guid("CAEB84B4-E561-4A0B-8A63-00877E9E662E")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmPreccBD.KNmPrecc")]
    public class KNmPrecc : IKNmPrecc, IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception type name when a communication or timeout error is reported
        /// rather than retried; in those cases it replaces the exception's own message.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Session channel proxy shared by every call. It is also an IClientChannel, and
        /// Set_Appserver and Dispose rely on that when they abort or close it.
        /// </summary>
        private ServiceReference.IProgramGatewayService com = null;
        /// <summary>
        /// Last login input, kept by ProgramLogin even when that login fails, and sent again by
        /// InicializaServer.
        /// </summary>
        private object g_data_in = null;
        /// <summary>
        /// Receive the output and error text of the replayed login. Only g_Txterror is read, as the
        /// COM error text when the replay returns 1.
        /// </summary>
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Endpoint parts saved by Set_Appserver so that InicializaServer can rebuild the channel
        /// on the same endpoint.
        /// </summary>
        private string g_host = null;
        private string g_port = null;

        public KNmPrecc()
        { }

        /// <summary>
        /// Reconnects after a dropped session: rebuilds the channel from the stored values and
        /// replays the last login input. It needs Set_Appserver and ProgramLogin to have run once.
        /// Otherwise g_host, g_port and g_data_in are still null.
        /// </summary>
        private void InicializaServer()
        {
            // Aborts the broken channel and opens a new session on the stored endpoint.
            Set_Appserver(g_host, g_port);
            // Only a return of 1 counts as a failed relogin. ProgramLogin returns 0 when its own
            // call hits a communication or timeout error, so that case does not throw here and the
            // caller goes on to its retry.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Must be called before any other member, because every call goes through com, which stays
        /// null until here. Calling it again aborts the old channel and replaces it.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // Only the wrapper's Channel is kept; the wrapper object itself is not stored.
            com = new ServiceWrapper<ServiceReference.IProgramGatewayService>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        #region IAppServer Members

        /// <summary>
        /// Sends a change packet to the named provider. ErrorCount and OwnerData come back from
        /// whichever call finally returns normally.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object obj_aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller receives a Null variant
                // rather than an empty one.
                if (obj_aux == null)
                { return System.DBNull.Value; }
                else
                { return obj_aux; }
            }
            catch (FaultException ex)
            {
                // Faults carry the server's own error text, so only that message is passed on.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A dropped session gets one relogin and one retry. Both run inside the catch
                // block, so an exception from either leaves the method without being converted to
                // a COMException.
                InicializaServer();
                object obj_aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj_aux == null)
                { return System.DBNull.Value; }
                else
                { return obj_aux; }
            }
            catch (TimeoutException ex)
            {
                // Unlike most AS_ methods, a timeout here is also retried after reconnecting.
                InicializaServer();
                object obj_aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj_aux == null)
                { return System.DBNull.Value; }
                else
                { return obj_aux; }
            }
            catch (Exception ex)
            {
                // Any other error, such as a null com before Set_Appserver, is reported with its
                // type name joined directly to the message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Fetches records from the provider. Params is normalised to an object array first,
        /// because the contract takes ref object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // A Null variant is replaced by an empty string, which the next step wraps, so DBNull
            // reaches the service as a one-element array holding "".
            if (Params is System.DBNull)
            {
                Params = "";
            }

            object[] objeto;

            // Example: an object[] of two values is passed unchanged; a single value 5 becomes
            // {5}; a null Params becomes a one-element array holding null.
            if (Params is object[] && !(Params is System.DBNull))
            {
                objeto = (object[])Params;
            }
            else
            {
                objeto = new object[1];
                objeto[0] = Params;
            }

            try
            {
                object obj_aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objeto, ref OwnerData);
                // After each call returns, Params is reset to an empty string, so the parameter
                // values the service returns in objeto are not handed back to the COM caller.
                Params = "";
                return obj_aux;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The retry reuses the same objeto and OwnerData after the relogin.
                InicializaServer();
                object obj_aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objeto, ref OwnerData);
                Params = "";
                return obj_aux;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object obj_aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objeto, ref OwnerData);
                Params = "";
                return obj_aux;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends custom data to the provider and returns its reply.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objeto;

            // Anything other than DBNull must already be an object array. A different type throws
            // InvalidCastException here, outside the try, and reaches the caller unwrapped. A null
            // value passes the cast and is sent as null.
            if (!(Data is System.DBNull))
            {
                objeto = (object[])Data;
            }
            else
            {
                objeto = new object[1];
                objeto[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, objeto);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objeto);
            }
            catch (TimeoutException ex)
            {
                // Timeouts are not retried here; they are reported with the fixed Message text.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the provider names. Only a communication error triggers the relogin and retry; a
        /// timeout is reported.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and OwnerData go to the service unchanged; no DBNull conversion is made here.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The only AS_ method with no reconnect: a communication error becomes a COMException
        /// carrying only the exception message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Logs in on the current channel and passes the service's int result through unchanged;
        /// InicializaServer reads 1 as failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the call, so a later reconnect replays this input whether or not
                // the login succeeds.
                g_data_in = p_data_in;
                object[] objeto_out;

                // A p_data_in that is not an object array throws InvalidCastException, and the
                // last catch turns it into a COMException with its message only.
                int ret = com.ProgramLogin((object[]) p_data_in, out objeto_out, out p_txtError);
                p_data_out = objeto_out;

                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication and timeout errors are not thrown. The caller gets 0, a boxed int
                // 0 as output and the exception message as the error text.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Forwards a request array and returns the service's int result, with the service's output
        /// array in pDataOUT.
        /// </summary>
        public int Generic( object pDataIN, out object pDataOUT)
        {
            object[] objeto_in;

            // DBNull becomes a one-element array holding "". Any other non-array value throws
            // InvalidCastException before the try and reaches the caller unwrapped.
            if (pDataIN is System.DBNull)
            {
                objeto_in = new object[1];
                objeto_in[0] = "";
            }
            else
            {
                objeto_in = (object[])pDataIN;
            }

            try
            {
                object[] objeto_out;

                int ret = com.Generic(objeto_in, out objeto_out);
                pDataOUT = objeto_out;

                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect here: a dropped session is reported with the type name and the
                // fixed Message text.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IKNmPrecc Members

        /// <summary>
        /// Returns the date and time the service reports. In this region, EjecutarSQL alone
        /// retries; the other methods join errors to the type name with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma is cast inside the try, so a wrong type is reported as a COMException that
        /// names InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] objeto_out;

                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out objeto_out);
                pDataOUT = objeto_out;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the request array and returns the service's int result unchanged.
        /// </summary>
        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing comes back from this call; a failure shows only as a COMException.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The int result and pStError come straight from the service's EjecutarSQL operation.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                object[] objeto_out;

                int ret = com.EjecutarSQL((object[]) pDataIN, out objeto_out, out pStError);
                pDataOUT = objeto_out;

                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // One reconnect and one retry are made; any failure in them is not translated to a
                // COM error.
                InicializaServer();
                object[] objeto_out;

                int ret = com.EjecutarSQL((object[])pDataIN, out objeto_out, out pStError);
                pDataOUT = objeto_out;

                return ret;
            }
            catch (TimeoutException ex)
            {
                // Timeouts get the same single reconnect and retry as communication errors.
                InicializaServer();
                object[] objeto_out;

                int ret = com.EjecutarSQL((object[])pDataIN, out objeto_out, out pStError);
                pDataOUT = objeto_out;

                return ret;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// A faulted WCF channel throws on Close, so it is aborted instead. Channels replaced
        /// by Set_Appserver were already aborted there.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();                        
                }
            }
        }

        #endregion
    }
}
