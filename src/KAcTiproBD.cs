/*
 * Exposes a WCF service client to COM callers. Each public method passes its arguments to the
 * channel held in com, turns DBNull placeholders and variant arrays into object[] where needed,
 * and rethrows service errors as COMException. Set_Appserver has to run first, because it builds
 * the channel and stores the two values it was given, and ProgramLogin then records its login
 * data. After a CommunicationException, several calls use InicializaServer to replay both steps
 * with the stored values on a fresh channel, then retry once. Dispose closes the channel, or
 * aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KAcTiproBD
{
    /// <summary>
    /// COM registration: AutoDual creates a dual class interface, so every public method here,
    /// including the AS_ members that IKAcTipro does not declare, can be reached by early-bound and
    /// late-bound clients. The ProgId lets a client create the object by name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("E6DD459D-E9CD-4AA2-852D-8FA5BB80908E")]
    [ProgId("KAcTiproBD.KAcTipro")]
    public class KAcTipro : IKAcTipro, Midas.IAppServer, IDisposable
    {

        /// <summary>
        /// Typed WCF channel that every call goes through. It is only assigned in Set_Appserver, so
        /// until that runs it is null, and the NullReferenceException ends up in a catch
        /// (Exception) block and is rethrown as COMException.
        /// </summary>
        private ServiceReference.IKAcTiproWCF com;

        /// <summary>
        /// Text appended after the exception type name when a timeout or communication error is
        /// reported. Some methods join the two directly and others put two spaces between them, for
        /// example "System.TimeoutException  " followed by this text.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Login input saved by ProgramLogin so that InicializaServer can send the same login again
        /// after a reconnect.
        /// </summary>
        object g_data_in = null;
        /// <summary>
        /// Output of the replayed login in InicializaServer. Nothing else reads it.
        /// </summary>
        object g_data_out = null;
        /// <summary>
        /// Error text from the replayed login. It becomes the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror = null;

        /// <summary>
        /// Endpoint values saved by Set_Appserver so that InicializaServer can build an identical
        /// channel again.
        /// </summary>
        string g_valueA = null;
        string g_valueB = null;

        /// <summary>
        /// Rebuilds the connection in two steps that must run in order: Set_Appserver aborts the
        /// old channel and puts a new one in com, then ProgramLogin authenticates on that new
        /// channel with the saved data. Callers retry their service call only after this returns.
        /// </summary>
        private void InicializaServer()
        {
            //Server instancia e inicició otra vez
            Set_Appserver(g_valueA, g_valueB);
            // A result of 1 from the login counts as failure here, and the server's error text
            // becomes the exception message, so the caller's retry never runs.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Forwards a dataset delta. On a communication error it reconnects, logs in again and
        /// retries once. An exception from the retry is not caught here and leaves the method as it
        /// is, not as a COMException. A timeout is not retried, as the server may already have
        /// applied the delta.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException has to be caught before CommunicationException because it derives
            // from it, so service faults are never retried. TimeoutException is a separate type,
            // which is why it gets its own handler.
            try
            {
                object varApplyUpdates = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // When the service returns null, the caller gets DBNull.Value instead, which COM
                // interop passes as a VT_NULL variant.
                if (varApplyUpdates == null)
                {
                    return DBNull.Value;
                }
                return varApplyUpdates;
            }
            catch (FaultException ex)
            {
                // Service faults keep only the server's message, with no type name in front.
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Reconnects and logs in, then sends the same ProviderName, Delta and MaxErrors
                // again on the new channel.
                this.InicializaServer();
                object varApplyUpdates = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (varApplyUpdates == null)
                {
                    return DBNull.Value;
                }
                return varApplyUpdates;
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments before the call. A null CommandText becomes "". Params that
        /// is DBNull becomes "" and is then wrapped, giving { "" }. An object[] is passed through
        /// unchanged, and any other single value v becomes { v }. Unlike the other AS_ calls, this
        /// one also reconnects and retries after a timeout.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }

            object[] arreglo;

            // The second test is always true once the first one holds, because DBNull is not an
            // array. The branch is therefore decided by the first test alone.
            if (Params is object[] && !(Params is DBNull))
            {
                arreglo = (object[])Params;
            }
            else
            {
                arreglo = new object[1];
                arreglo[0] = Params;
            }

            try
            {
                // arreglo is passed by ref, so whatever parameter array the service returns
                // replaces only this local variable.
                object varGetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arreglo, ref OwnerData);
                // After a successful call the caller's Params is always set to "", so parameter
                // values returned by the service never reach the COM caller.
                Params = "";
                return varGetRecords;
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                this.InicializaServer();
                object varGetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arreglo, ref OwnerData);
                Params = "";
                return varGetRecords;
            }
            catch (TimeoutException ex)
            {
                // A timeout is handled like a communication error here: reconnect, log in, then
                // one more try with the same normalised arguments.
                this.InicializaServer();
                object varGetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arreglo, ref OwnerData);
                Params = "";
                return varGetRecords;
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. DBNull becomes the one-element array { "" }. The
        /// cast sits before the try, so a Data of another type leaves as InvalidCastException
        /// rather than COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arreglo;
            if (!(Data is DBNull))
            {
                arreglo = (object[])Data;
            }
            else
            {
                arreglo = new object[1];
                arreglo[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arreglo);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // One retry on the rebuilt channel. An exception thrown by the retry is not caught
                // here.
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, arreglo);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Takes no arguments. It follows the same pattern: faults keep only their message, a
        /// communication error triggers one reconnect and retry, and timeouts and other errors
        /// become COMException.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed straight to the service by ref both times, so the caller sees
        /// whatever value the last successful call returned.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and RequestType reach the service unchanged. Error handling matches AS_GetParams,
        /// with one reconnect and retry after a communication error.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Nothing here reconnects or retries. A communication error becomes a COMException that
        /// carries only the exception's own message, not the fixed Message text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Stores the arguments before building the channel so a later reconnect uses the same
        /// endpoint values. The channel that the new one replaces is aborted.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // The wrapper is built before the old channel is aborted. If its constructor throws,
            // com still points to the old channel, but g_valueA and g_valueB already hold the new
            // values.
            KactusDiscovery.ServiceWrapper<ServiceReference.IKAcTiproWCF> oServiceWrapper = new KactusDiscovery.ServiceWrapper<ServiceReference.IKAcTiproWCF>(valueA, valueB);
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // From here on, every method uses the new channel.
            com = oServiceWrapper.Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Stores p_data_in before any cast or call, so the value is kept for InicializaServer even
        /// when this login fails. A communication error or timeout does not throw: it returns 0,
        /// sets p_data_out to 0 and puts the exception message in p_txtError.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                // p_data_in must be an object[]. Any other type throws InvalidCastException, which
                // the last handler turns into a COMException with the message only.
                object[] Datalogin = (object[])p_data_in;
                object[] DataLoginOut;
                int mintExito = com.ProgramLogin(Datalogin, out DataLoginOut, out p_txtError);

                // Sends the service's output array back to the caller as an object.
                p_data_out = DataLoginOut;
                return mintExito;
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // On this path p_data_out is a boxed integer 0, not an array, so callers cannot
                // assume an array shape without checking the return value and p_txtError.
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
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input becomes { "" }, and anything else must be an object[]. The cast happens
        /// outside the try, so a wrong type is not wrapped in COMException. There is no retry:
        /// every error is rethrown.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataINTemp;
            if (pDataIN is DBNull)
            {
                pDataINTemp = new object[1];
                pDataINTemp[0] = "";
            }
            else
            {
                pDataINTemp = (object[])pDataIN;
            }

            try
            {
                object[] pDataOUTTemp;
                int mintExito = com.Generic(pDataINTemp, out pDataOUTTemp);
                pDataOUT = pDataOUTTemp;
                return mintExito;
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime directly. There is no retry, and error text uses a
        /// two-space separator between the type name and the message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// A plain forwarding call with no reconnect. Communication errors and timeouts both report
        /// the fixed Message text.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // This cast is inside the try, so a non-array argument becomes a COMException
                // whose text starts with System.InvalidCastException.
                object[] pArrProgramaTemp = (object[])pArrPrograma;
                object[] pDataOUTTemp;
                com.BuscarPathProgramaArreglo(pArrProgramaTemp, pStParams, pStTipUsua, pStCodUsua, out pDataOUTTemp);
                // The out value is assigned only when the call succeeds. Every failure path throws
                // instead.
                pDataOUT = pDataOUTTemp;
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // pDataIN must be an object[]. The integer result from the service is returned
                // unchanged.
                object[] pDataINTemp = (object[])pDataIN;
                return com.GenerarRMT(pDataINTemp);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The input is cast and forwarded as is. Nothing comes back apart from exceptions,
                // which are wrapped like the neighbouring methods with the two-space separator.
                object[] pDataINTemp = (object[])pDataIN;
                com.AsignaEmpresa(pDataINTemp);
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// After a communication error the retry casts pDataIN again and calls the service once on
        /// the rebuilt channel. An exception from that call is not caught. A timeout is not retried,
        /// as the server may already have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataINTemp = (object[])pDataIN;
                object[] pDataOUTTemp;
                int mintExito = com.EjecutarSQL(pDataINTemp, out pDataOUTTemp, out pStError);
                pDataOUT = pDataOUTTemp;
                return mintExito;
            }
            catch (FaultException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                this.InicializaServer();
                // Casts pDataIN again because the variable from the try block is not in scope
                // inside the catch. The same array is sent on the rebuilt channel.
                object[] pDataINTemp = (object[])pDataIN;
                object[] pDataOUTTemp;
                int mintExito = com.EjecutarSQL(pDataINTemp, out pDataOUTTemp, out pStError);
                pDataOUT = pDataOUTTemp;
                return mintExito;
            }
            catch (TimeoutException ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new global::System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// A faulted channel is aborted because Close on a faulted WCF channel throws. Any other
        /// state gets a graceful Close. com is not set to null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #endregion
    }
    /// <summary>
    /// COM interface listing the nine non-AS methods of KAcTipro. Its Guid fixes the interface
    /// identity for COM clients.
    /// </summary>
    [ComVisible(true), Guid("A1171ECB-05B1-4DA7-9564-45FB1D2510D7")]
    public interface IKAcTipro
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel that all of them
        /// use.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Its input is kept and replayed whenever a call reconnects.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        /// <summary>
        /// Retries once after a communication error but never after a timeout.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
