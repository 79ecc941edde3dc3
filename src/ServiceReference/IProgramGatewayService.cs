/*
 * Client-side WCF contract for the gateway service; KNmPrecc calls it through a channel.
 * SessionMode.Required means the binding must support sessions, so each new channel starts a new
 * session, and KNmPrecc logs in again after building one. The endpoint configuration must refer to
 * the contract by its ConfigurationName. Each Action and ReplyAction ties a method to its request
 * and reply message names under the contract namespace.
 */
namespace KNmPreccBD.ServiceReference {
    using System;
    
    
    /// <summary>
    /// Changes here are lost if the reference is regenerated. The Action string, not the method
    /// name, selects the server operation, so a method can be renamed as long as its Action stays
    /// the same.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmPreccWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IProgramGatewayService {
        
        /// <summary>
        /// ServiceKnownType(object[]) lets the serializer accept object arrays in the parameters
        /// declared as object, such as Delta and OwnerData.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmPreccWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is ref object[] here, while KNmPrecc exposes it as ref object, so the wrapper
        /// puts single values into a one-element array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmPreccWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is typed object[] on the wire, so the wrapper converts DBNull into a one-element
        /// array before calling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmPreccWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmPreccWCF/AS_GetProviderNamesResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetProviderNames();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_GetParams", ReplyAction="http://kactus/IKNmPreccWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmPreccWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        /// <summary>
        /// Ref parameters are sent in the request and read back from the reply, so the server can
        /// change Params and OwnerData.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AS_Execute", ReplyAction="http://kactus/IKNmPreccWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// pDataOUT and pStError are filled from the reply. KNmPrecc's reconnect checks the int
        /// result for 1.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/ProgramLogin", ReplyAction="http://kactus/IKNmPreccWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/Generic", ReplyAction="http://kactus/IKNmPreccWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// This operation and ActualizarSalidas are the only ones without ServiceKnownType, because
        /// neither has an object-typed parameter or result.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmPreccWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmPreccWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmPreccWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/GenerarRMT", ReplyAction="http://kactus/IKNmPreccWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmPreccWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// Same shape as ProgramLogin: an input array, an output array, an error string and an int
        /// result that KNmPrecc passes back unchanged.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPreccWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmPreccWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
