/*
 * Declares the WCF service contract that KNmRcoco calls through its channel, with one
 * request-reply operation per provider or business call, each bound to a fixed SOAP action. Values
 * that COM passes as variants are typed here as object or object[], and the known-type attributes
 * let object slots carry arrays through serialization. The contract requires a session, so all
 * calls on one channel share a server session; this is why the wrapper replays the login whenever
 * it builds a new channel.
 */
namespace KNmRcocoBD.ServiceReference {
    /// <summary>
    /// An endpoint in configuration refers to this contract by ConfigurationName.
    /// SessionMode.Required makes channel creation fail on any binding that cannot carry a session.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://valrevia", ConfigurationName="ServiceReference.IKNmRcocoWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IRcocoWcfService {
        
        /// <summary>
        /// Each Action and ReplyAction must match the server's values exactly. Each is built from
        /// the contract namespace, the name IKNmRcocoWCF and the operation name, with Response
        /// added for the reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_ApplyUpdates", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is object[] here, while IAppServer passes an object, which is why the wrapper
        /// wraps single values before calling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_GetRecords", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is typed as an array, so the wrapper sends {""} in place of DBNull, which is not an
        /// object[].
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_DataRequest", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_GetProviderNames", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_GetProviderNamesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetProviderNames();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_GetParams", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_RowRequest", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AS_Execute", ReplyAction="http://valrevia/IKNmRcocoWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// Returns the login result that InicializaServer compares with 1.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/ProgramLogin", ReplyAction="http://valrevia/IKNmRcocoWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/Generic", ReplyAction="http://valrevia/IKNmRcocoWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// No known-type attribute here or on ActualizarSalidas, since these carry only DateTime
        /// and string values.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/BuscarFechaServidor", ReplyAction="http://valrevia/IKNmRcocoWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/ActualizarSalidas", ReplyAction="http://valrevia/IKNmRcocoWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/BuscarPathProgramaArreglo", ReplyAction="http://valrevia/IKNmRcocoWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/GenerarRMT", ReplyAction="http://valrevia/IKNmRcocoWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/AsignaEmpresa", ReplyAction="http://valrevia/IKNmRcocoWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// Same shape as ProgramLogin: a result code plus an output array and error text.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://valrevia/IKNmRcocoWCF/EjecutarSQL", ReplyAction="http://valrevia/IKNmRcocoWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
