/*
 * COM-visible contract, pinned by a fixed interface GUID, for the calls KNmPrecc forwards to the
 * remote gateway service besides the IAppServer data-provider calls. Set_Appserver must come
 * first, because it creates the channel every other call uses.
 */
using System;
using System.Runtime.InteropServices;


namespace KNmPreccBD
{
    [Guid("041D8BF2-2EF2-447F-A973-AAAB7CC1CF91")]
    [ComVisible(true)]
    public interface IKNmPrecc
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out object pDataOUT, out String pStError);
    }
}
