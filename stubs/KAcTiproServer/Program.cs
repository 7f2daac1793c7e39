// Stand-in for the application server, which is a separate program with its own database. It
// serves the library's contract on net.tcp under Mono and answers from what it receives, so that
// every job of KAcTipro can run here: mono KAcTiproServer.exe PORT
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using KAcTiproBD.ServiceReference;

namespace KAcTiproServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Server : IKAcTiproWCF
    {
        string user;
        readonly List<string> providers = new List<string>();

        static string Show(object value)
        {
            object[] items = value as object[];
            return items == null ? Convert.ToString(value) : "{" + string.Join(", ", Array.ConvertAll(items, Show)) + "}";
        }

        static void Print(string operation, params object[] arguments)
        {
            Console.WriteLine(operation + " " + string.Join(" ", Array.ConvertAll(arguments, Show)));
        }

        /// <summary>Prints the call, then refuses it when this session has not logged in.</summary>
        void Received(string operation, params object[] arguments)
        {
            Print(operation, arguments);
            if (user == null)
            {
                throw new FaultException(operation + ": the session has not logged in");
            }
        }

        void ReceivedProvider(string operation, string providerName, params object[] arguments)
        {
            Received(operation, arguments);
            if (string.IsNullOrEmpty(providerName))
            {
                throw new FaultException(operation + ": ProviderName is empty");
            }
            if (!providers.Contains(providerName))
            {
                providers.Add(providerName);
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Print("ProgramLogin", (object)pDataIN);
            string name = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : null;
            pDataOUT = null;
            if (string.IsNullOrEmpty(name))
            {
                pStError = "ProgramLogin: the user is empty";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { name };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ReceivedProvider("AS_ApplyUpdates", ProviderName, ProviderName, Delta, MaxErrors, OwnerData);
            ErrorCount = 0;
            OwnerData = Delta;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            ReceivedProvider("AS_GetRecords", ProviderName, ProviderName, Count, Options, CommandText, Params, OwnerData);
            RecsOut = Params.Length;
            return new object[] { ProviderName, Count, Options, CommandText, Params };
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ReceivedProvider("AS_DataRequest", ProviderName, ProviderName, Data);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Received("AS_GetProviderNames");
            return string.Join(",", providers);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            ReceivedProvider("AS_GetParams", ProviderName, ProviderName, OwnerData);
            return new object[] { ProviderName, OwnerData };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            ReceivedProvider("AS_RowRequest", ProviderName, ProviderName, Row, RequestType, OwnerData);
            return new object[] { Row, RequestType };
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ReceivedProvider("AS_Execute", ProviderName, ProviderName, CommandText, Params, OwnerData);
            Params = new object[] { CommandText, Params };
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Received("Generic", (object)pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Received("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Received("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Received("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            List<object> paths = new List<object>(pArrPrograma);
            paths.AddRange(new object[] { pStParams, pStTipUsua, pStCodUsua });
            pDataOUT = paths.ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Received("GenerarRMT", (object)pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Received("AsignaEmpresa", (object)pDataIN);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Received("EjecutarSQL", (object)pDataIN);
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(Convert.ToString(pDataIN[0])))
            {
                pStError = "EjecutarSQL: the SQL text is empty";
                return 1;
            }
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }

    /// <summary>
    /// Mono's WCF adds [ServiceKnownType] only to async operations, so an object[] inside an object
    /// would not serialize. This serializer knows object[] on every operation.
    /// </summary>
    class ArrayKnownSerializerBehavior : DataContractSerializerOperationBehavior
    {
        public ArrayKnownSerializerBehavior(OperationDescription operation) : base(operation)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(object[]) });
        }
    }

    /// <summary>
    /// Mono's WCF sends the fault of a FaultException with no RelatesTo header, so the client never
    /// matches it to its request, and it cannot write the fault code of FaultException(string). This
    /// builds a Sender fault with the exception's message and the request's message id.
    /// </summary>
    class FaultReplyBehavior : IServiceBehavior, IErrorHandler
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            fault = Message.CreateMessage(version, MessageFault.CreateFault(new FaultCode("Sender"), error.Message), "http://www.w3.org/2005/08/addressing/soap/fault");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string address = "net.tcp://localhost:" + args[0] + "/IKAcTiproWCF";
            ServiceHost host = new ServiceHost(typeof(Server));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKAcTiproWCF), new NetTcpBinding(SecurityMode.None), address);
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ArrayKnownSerializerBehavior(operation));
            }
            host.Description.Behaviors.Add(new FaultReplyBehavior());
            host.Open();
            Console.WriteLine("Listening on " + address);
            while (Console.ReadLine() != null)
            {
            }
            host.Close();
        }
    }
}
