// Stand-in for the remote application server, not that server. Records are text lines kept in
// memory by company and provider; data packets travel as UTF-8 bytes, one record a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using KNmMretiBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// One instance a session: it keeps the session's login and company.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmMretiWCF : IKactusServiceContract
    {
        static readonly Dictionary<string, List<string>> registros = new Dictionary<string, List<string>>();
        bool conectado;
        string empresa = "";

        /// <summary>
        /// Prints the call and refuses it when the session has not logged in.
        /// </summary>
        void Recibir(string operacion, params object[] entradas)
        {
            Console.WriteLine(operacion + " " + string.Join(" ", entradas));
            if (!conectado)
            {
                throw new FaultException("La sesión no ha iniciado: " + operacion + " requiere ProgramLogin");
            }
        }

        /// <summary>
        /// The provider's records in the session's company, created empty when missing.
        /// </summary>
        List<string> Registros(string proveedor)
        {
            List<string> lista;
            if (!registros.TryGetValue(empresa + "|" + proveedor, out lista))
            {
                registros[empresa + "|" + proveedor] = lista = new List<string>();
            }
            return lista;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Recibir("AS_ApplyUpdates", ProviderName);
            string[] lineas = Encoding.UTF8.GetString((byte[])Delta).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            lock (registros)
            {
                Registros(ProviderName).AddRange(lineas);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string filtro = Params != null && Params.Length > 0 ? Convert.ToString(Params[0]) : "";
            Recibir("AS_GetRecords", ProviderName, Count, filtro);
            string[] lista;
            lock (registros)
            {
                lista = Registros(ProviderName).ToArray();
            }
            if (lista.Length == 0)
            {
                throw new FaultException("El proveedor " + ProviderName + " no tiene registros");
            }
            lista = lista.Where(r => r.Contains(filtro)).ToArray();
            if (Count >= 0)
            {
                lista = lista.Take(Count).ToArray();
            }
            RecsOut = lista.Length;
            return Encoding.UTF8.GetBytes(string.Join("\n", lista));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Recibir("AS_DataRequest", ProviderName);
            return string.Join(",", Data);
        }

        public object AS_GetProviderNames()
        {
            Recibir("AS_GetProviderNames");
            lock (registros)
            {
                return string.Join(",", registros.Where(r => r.Key.StartsWith(empresa + "|") && r.Value.Count > 0).Select(r => r.Key.Substring(empresa.Length + 1)));
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Recibir("AS_GetParams", ProviderName);
            lock (registros)
            {
                return Registros(ProviderName).Count;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Recibir("AS_RowRequest", ProviderName, Row);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Recibir("AS_Execute", ProviderName, CommandText);
            lock (registros)
            {
                Registros(ProviderName).Add(CommandText);
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuario = Convert.ToString(pDataIN[0]);
            Console.WriteLine("ProgramLogin " + usuario);
            conectado = usuario != "" && Convert.ToString(pDataIN[1]) != "";
            pDataOUT = conectado ? new object[] { usuario } : new object[0];
            pStError = conectado ? "" : "Usuario o clave vacíos";
            return conectado ? 0 : 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Recibir("Generic", pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Recibir("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Recibir("ActualizarSalidas", pStCodProg);
            lock (registros)
            {
                Registros("Salidas").Add(pStCodProg);
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Recibir("BuscarPathProgramaArreglo", pArrPrograma);
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Recibir("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Recibir("AsignaEmpresa", pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Recibir("EjecutarSQL", pDataIN);
            bool vacio = Convert.ToString(pDataIN[0]) == "";
            pDataOUT = vacio ? new object[0] : pDataIN;
            pStError = vacio ? "La sentencia SQL está vacía" : "";
            return vacio ? 1 : 0;
        }
    }
}
