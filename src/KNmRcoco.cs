/*
 * Exposes a COM-visible object that forwards provider calls (the AS_ methods of IAppServer) and
 * business calls to a WCF channel of IRcocoWcfService, turning COM variants into object arrays on
 * the way in. Callers run Set_Appserver first, which builds the channel and records host and port,
 * then ProgramLogin, which records the login input. InicializaServer replays both steps to rebuild
 * the session after a lost connection, and some methods then retry once. Most channel errors
 * become a COMException whose text depends on the exception type, but ProgramLogin reports lost
 * connections and timeouts through its return value instead. Dispose closes the channel, or aborts
 * it if it has faulted.
 */
using Midas;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using ValreviaDiscovery;
using KNmRcocoBD.ServiceReference;

namespace KNmRcocoBD
{
    /// <summary>
    /// The fixed Guid identifies this interface to COM clients, and the member order sets its
    /// vtable layout for early-bound clients, so neither can change without breaking existing
    /// callers.
    /// </summary>
    [ComVisible(true)]
    [Guid("36AF6DEB-0A85-44B7-AC54-376AF2E9E74F")]
    public interface IKNmRcoco
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual gives COM clients a class interface usable both through IDispatch and through the
    /// vtable; the ProgId is the name they use to create the object.
    /// </summary>
    [Guid("12C3CCCE-BD7E-44FA-99F4-2538EF6F6F23"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true), ProgId("KNmRcocoBD.KNmRcoco")]
    public class KNmRcoco : IAppServer, IKNmRcoco, IDisposable
    {
        /// <summary>
        /// Stays null until Set_Appserver runs. Any call before then fails with
        /// NullReferenceException, which the catch-all clauses turn into a COMException.
        /// </summary>
        IRcocoWcfService com;
        /// <summary>
        /// Login input from the last ProgramLogin call, which InicializaServer replays. It is
        /// stored before the cast and the call, so even input whose login failed is reused.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// These receive the output and error text of a replayed login. Only g_Txterror is read, as
        /// the message of the exception raised when that login returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused when the channel is rebuilt.
        /// </summary>
        string g_host;
        string g_port;

        public KNmRcoco()
        {
        }

        /// <summary>
        /// Appended after the exception type name for timeouts and for some lost connections. For
        /// example, a timeout in AS_GetParams yields System.TimeoutException followed directly by
        /// this text, with no separator.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Builds a new channel to the recorded host and port, then replays the recorded login. A
        /// login result of 1 raises a COMException with the service's error text, which leaves the
        /// caller's catch block and cancels its retry; any other result lets the retry go ahead.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Retry pattern shared by several methods: faults are raised to COM, lost connections
            // (and, in AS_GetRecords, timeouts) get one reconnect and one retry, and anything else
            // is raised with its type name. An exception thrown by the retry inside a catch block
            // is not handled by the sibling catches, so it leaves the method as the raw .NET
            // exception.
            try
            {
                object vDS = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so COM receives a null variant rather
                // than an empty one.
                if (vDS == null) return DBNull.Value;
                return vDS;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the CommunicationException one; otherwise a fault reported by the
                // service would trigger a reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object vDS = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (vDS == null) return DBNull.Value;
                return vDS;
            }
            catch (TimeoutException ex)
            {
                // The server may already have applied the delta, so it is not sent again.
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service gets an empty string in place of null command text. A DBNull Params
            // becomes an empty string before it is wrapped.
            if (CommandText == null) CommandText = "";
            if (Params is DBNull)
                Params = "";
            object[] vrParams;
            // The contract takes object[], so an array passes through unchanged and any other
            // value is wrapped in a one-element array: Params = 5 gives {5}, and DBNull gives
            // {""}.
            if (Params is object[])
            {
                vrParams = (object[])Params;
            }
            else
            {
                vrParams = new object[1];
                vrParams[0] = Params;
            }

            try
            {
                object vDS = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vrParams, ref OwnerData);
                // The caller's Params comes back as an empty string, not as the array the service
                // returned in vrParams.
                Params = "";
                return vDS;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object vDS = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vrParams, ref OwnerData);
                Params = "";
                return vDS;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object vDS = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vrParams, ref OwnerData);
                Params = "";
                return vDS;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] vData;
            // Data must be DBNull, null or an object[]. The cast runs before the try, so any other
            // value raises InvalidCastException to the caller unwrapped. DBNull becomes {""}.
            if (!(Data is DBNull))
                vData = (object[])Data;
            else
            {
                vData = new object[1];
                vData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, vData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If InicializaServer throws, the request is not sent again.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, vData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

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
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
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
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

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
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // A lost connection is not retried here. It becomes a COMException carrying only
                // the exception message, and the command is not resent.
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
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            // Host and port are recorded before the channel is built, so InicializaServer always
            // reconnects to the most recent values.
            g_host = host;
            g_port = port;
            // The channel being replaced is released first.
            if (com != null)
                ((IClientChannel)com).Abort();
            // WCF channel objects also implement IClientChannel, which the Abort cast above and
            // Dispose rely on.
            com = new ServiceWrapper<IRcocoWcfService>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }


        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved first so that InicializaServer can replay the login later. A non-array
                // input fails the cast inside the try and is raised as a COMException carrying the
                // exception message.
                g_data_in = p_data_in;

                object[] vDataIN = (object[])p_data_in;
                object[] vDataOUT;
                int vResultado = com.ProgramLogin(vDataIN, out vDataOUT, out p_txtError);

                p_data_out = vDataOUT;

                return vResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Lost connections and timeouts are reported rather than thrown: p_data_out
                // becomes the boxed 0, p_txtError the exception message, and the result 0, which
                // InicializaServer does not treat as a failed login.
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
                // Unlike the AS_ methods, unexpected errors here carry only the message, without
                // the type name.
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {

            object[] vDataIN;
            // DBNull is sent as {""}. Other values are cast outside the try, so a non-array raises
            // InvalidCastException unwrapped.
            if (pDataIN is DBNull)
            {
                vDataIN = new object[1];
                vDataIN[0] = "";
            }
            else
                vDataIN = (object[])pDataIN;

            try
            {
                object[] vDataOUT;
                int vres = com.Generic(vDataIN, out vDataOUT);
                pDataOUT = vDataOUT;
                return vres;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect here: a lost connection is raised like a timeout, with the type
                // name and the inactivity text.
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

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
                // The business methods from here on put two spaces between the type name and the
                // text, unlike the AS_ methods.
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " +ex.Message);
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
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array pArrPrograma surfaces as a
                // COMException naming InvalidCastException; GenerarRMT and AsignaEmpresa behave
                // the same way.
                object[] vPrograma = (object[])pArrPrograma;
                object[] vDataOUT;
                com.BuscarPathProgramaArreglo(vPrograma, pStParams, pStTipUsua, pStCodUsua, out vDataOUT);
                pDataOUT = vDataOUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] vDataIN = (object[])pDataIN;
                return com.GenerarRMT(vDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] vDataIN = (object[])pDataIN;
                com.AsignaEmpresa(vDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other business operations, SQL execution gets one reconnect and one retry
        /// after a lost connection, reusing the same input array. A timeout is not retried: the
        /// server may already have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] vDataIN = (object[])pDataIN;
                object[] vDataOUT;
                int vRes = com.EjecutarSQL(vDataIN, out vDataOUT, out pStError);
                pDataOUT = vDataOUT;
                return vRes;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnecting replays the recorded login. If that login returns 1, its
                // COMException leaves the method and the statement is not sent again.
                InicializaServer();
                // The input is cast again because the variable declared in the try block is out of
                // scope here.
                object[] vDataIN = (object[])pDataIN;
                object[] vDataOUT;
                int vRes = com.EjecutarSQL(vDataIN, out vDataOUT, out pStError);
                pDataOUT = vDataOUT;
                return vRes;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// A faulted channel is aborted because calling Close on a faulted channel throws; a
        /// healthy channel is closed gracefully. com is not cleared, so calls made after Dispose
        /// still go to the closed channel.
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

    }
}
