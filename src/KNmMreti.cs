/*
 * Exposes a WCF service channel to COM clients. Each call, including the IAppServer data-provider
 * calls, is forwarded to the channel after a COM variant argument is turned into an object array
 * where the contract needs one. Set_Appserver opens the channel and ProgramLogin records the login
 * payload; both are kept in fields so InicializaServer can rebuild the channel and log in again.
 * AS_ApplyUpdates, AS_GetRecords and EjecutarSQL reconnect and repeat the call after a
 * communication failure or a timeout. AS_DataRequest, AS_GetProviderNames, AS_GetParams and
 * AS_RowRequest repeat only after a communication failure. Other failures reach the COM caller as
 * a COMException, and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;

namespace KNmMretiBD
{
    /// <summary>
    /// KNmMreti component
    /// </summary>
    [ComVisible(true)]
    [Guid("C157B993-B2EC-478A-A0C4-E0D09D278FF2")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmMretiBD.KNmMreti")]
    public class KNmMreti : IKNmMreti, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the service, null until Set_Appserver runs. An earlier call fails with a
        /// NullReferenceException, which the general catch turns into a COMException whose text
        /// starts with System.NullReferenceException.
        /// </summary>
        KNmMretiBD.ServiceReference.IKactusServiceContract com;

        /// <summary>
        /// Session-expiry text that methods without a retry append to the exception type name on a
        /// timeout and, in several of them, on a communication failure. Some join the two with two
        /// spaces and others with no separator, giving for example System.TimeoutException directly
        /// followed by this text.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// These fields hold the last endpoint and login payload, which InicializaServer replays.
        /// g_data_out and g_Txterror only receive the outputs of that replayed login, and the error
        /// text becomes the COMException message when the replay fails.
        /// </summary>
        object g_data_in = null;
        object g_data_out = null;
        string g_Txterror = null;
        string g_server = null;
        string g_service = null;

        /// <summary>
        /// Does not connect. COM creates the object through this constructor, and Set_Appserver has
        /// to follow before any service call.
        /// </summary>
        public KNmMreti()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the saved server and service, then repeats the saved login.
        /// ProgramLogin turns a dropped connection or a timeout into return code 1, so those cases
        /// surface here as a COMException carrying the error text, just as a rejected login does,
        /// and the caller's retry never runs. Any other code lets the retry go ahead.
        /// </summary>
        private void InicializaServer()
        {

            this.Set_Appserver(g_server, g_service);
            int opcionIni = this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (opcionIni == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public  object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must stay first.
            // Otherwise a service-side fault would trigger a reconnect and a second apply instead
            // of reaching the caller.
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop hands to the client
                // as a null variant.
                return result == null ? DBNull.Value : result;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The repeated call sits outside any try, so if it also fails, its exception
                // reaches the COM caller as it is rather than as a COMException.
                InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return result == null ? DBNull.Value : result;
            }
            catch (TimeoutException ex)
            {
                // TimeoutException is not a CommunicationException, so it needs its own catch to
                // get the same reconnect and repeat.
                InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return result == null ? DBNull.Value : result;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as its full type name directly followed by its
                // message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // COM callers may pass no text or a DBNull, so both are normalised. A DBNull Params
            // becomes a single element: Params = DBNull gives objArrayIN = { "" }. An existing
            // object array is passed through unchanged.
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";
            object[] objArrayIN;
            if (Params is object[])
            {
                objArrayIN = (object[])Params;
            }
            else
            {
                objArrayIN = new object[] { Params };
            }
            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArrayIN, ref OwnerData);
                // On every successful path, Params goes back to the caller as an empty string, so
                // any values the service writes into objArrayIN are not handed back.
                Params = "";
                return result;
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArrayIN, ref OwnerData);
                Params = "";
                return result;
            }
            catch (System.TimeoutException ex)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArrayIN, ref OwnerData);
                Params = "";
                return result;
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objArrayIN;
            // The cast happens outside the try, so a Data value that is neither DBNull nor an
            // object array raises an InvalidCastException directly instead of a COMException.
            if (!(Data is System.DBNull))
                objArrayIN = (object[])Data;
            else
                objArrayIN = new object[] { "" };
            try
            {
                return com.AS_DataRequest(ProviderName, objArrayIN);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objArrayIN);
            }
            catch (System.TimeoutException ex)
            {
                // Timeouts are not retried here. The caller gets the type name followed by the
                // session-expiry text.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                // Unlike the other provider calls, a communication failure here is not retried,
                // and the channel's own message is passed on.
                throw new COMException(ex.Message);
            }

            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Must be called before any other member. Each call aborts and replaces the channel and
        /// keeps the values so a reconnect can reuse them.
        /// </summary>
        public void Set_Appserver(string server, string service)
        {
            g_server = server;
            g_service = service;
            if (com != null)
            {
                ((System.ServiceModel.IClientChannel)com).Abort();
            }
            // The new channel comes from the wrapper's Channel property. Dispose and this method
            // cast it to IClientChannel, so a channel that does not implement that interface would
            // fail those casts.
            com = new ServiceWrapper<KNmMretiBD.ServiceReference.IKactusServiceContract>(server, service).Channel;
        }

        /// <summary>
        /// Saves the login payload before the call so a later reconnect can repeat it, even if this
        /// attempt fails. A connection drop or timeout does not throw here. It returns the failure
        /// code 1 with the exception text in p_txtError and 0 in p_data_out.
        /// </summary>
        public  int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The payload is saved before the cast, so even an argument that fails the cast
                // replaces what a later reconnect will send.
                g_data_in = p_data_in;
                object[] objArrayIN = (object[])p_data_in;
                object[] objArrayOUT;
                // The return code from the service is passed through unchanged. InicializaServer
                // treats 1 as a failed login.
                int opcion = com.ProgramLogin(objArrayIN, out objArrayOUT, out p_txtError);
                p_data_out = objArrayOUT;
                return opcion;
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // On this path p_data_out carries the integer 0 instead of an array, so callers
                // must check the return code before reading it.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (System.TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public  int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objArrayIN;
            // DBNull input is sent as a one-element array holding an empty string. This conversion
            // and cast run before the try, so a wrong argument type escapes as an
            // InvalidCastException.
            if (pDataIN is System.DBNull) objArrayIN = new object[] { "" }; else objArrayIN = (object[])pDataIN;
            try
            {
                object[] objArrayOUT;
                int opcion = com.Generic(objArrayIN, out objArrayOUT);
                pDataOUT = objArrayOUT;
                return opcion;
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                // Generic never reconnects. Communication failures and timeouts both report the
                // type name followed by the session-expiry text.
                throw new COMException(ex.GetType().FullName + Message);
            }

            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public  DateTime BuscarFechaServidor()
        {
            try
            {
                // Neither this method nor the ones that follow up to EjecutarSQL reconnect. In
                // each of them, communication failures and timeouts give the type name, two spaces
                // and the session-expiry text.
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public  void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public  void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The array cast is inside the try, so a wrong argument type becomes a
                // COMException naming InvalidCastException.
                object[] objArrayIN = (object[])pArrPrograma;
                object[] objArrayOUT;
                com.BuscarPathProgramaArreglo(objArrayIN, pStParams, pStTipUsua, pStCodUsua, out objArrayOUT);
                pDataOUT = objArrayOUT;
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                object[] objArrayIN = (object[])pDataIN;
                return com.GenerarRMT(objArrayIN);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                object[] objArrayIN = (object[])pDataIN;
                com.AsignaEmpresa(objArrayIN);
            }
            catch (System.ServiceModel.FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] objArrayIN = (object[])pDataIN;
                object[] objArrayOUT;
                // On success, pStError is filled by the service. On the retry paths below, it
                // comes from the repeated call.
                int opcion = com.EjecutarSQL(objArrayIN, out objArrayOUT, out pStError);
                pDataOUT = objArrayOUT;
                return opcion;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Reconnects and runs the statement once more. The array is cast again because the
                // variables declared in the try block are out of scope in this catch. A failure of
                // the repeated call is not wrapped in a COMException.
                InicializaServer();
                object[] objArrayIN = (object[])pDataIN;
                object[] objArrayOUT;
                int opcion = com.EjecutarSQL(objArrayIN, out objArrayOUT, out pStError);
                pDataOUT = objArrayOUT;
                return opcion;
            }
            catch (System.TimeoutException ex)
            {
                InicializaServer();
                object[] objArrayIN = (object[])pDataIN;
                object[] objArrayOUT;
                int opcion = com.EjecutarSQL(objArrayIN, out objArrayOUT, out pStError);
                pDataOUT = objArrayOUT;
                return opcion;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        public void Dispose()
        {
            if (this.com != null)
            {
                // Calling Close on a faulted WCF channel throws, so a faulted channel is aborted
                // and any other channel is closed gracefully.
                if (((System.ServiceModel.IClientChannel)this.com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)this.com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)this.com).Close();
                }
            }
        }
    }
}
