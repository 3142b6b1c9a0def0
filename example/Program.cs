/*
 * Runs one client session against the application server: logs in with the user and password from
 * the command line or defaults, and exits with 1 when the login returns 1. It then stores two
 * employee records, reads them back and prints them, along with the provider list, the server's
 * date and the result of an SQL call. A single KNmMreti object is used through both interfaces,
 * and every AS_ call comes after the login.
 */
using System;
using System.Text;
using KNmMretiBD;
using Midas;

namespace Example
{
    /// <summary>
    /// Plays the COM client's part: the AS_ operations through IAppServer, the others through
    /// IKNmMreti.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            KNmMreti kn = new KNmMreti();
            IKNmMreti cliente = kn;
            IAppServer appServer = kn;
            cliente.Set_Appserver(args.Length > 0 ? args[0] : "localhost:8523", "KNmMretiWCF");
            object datosOut;
            string error;
            object[] login = { args.Length > 1 ? args[1] : "usuario", args.Length > 2 ? args[2] : "clave" };
            if (cliente.ProgramLogin(login, out datosOut, out error) == 1)
            {
                Console.WriteLine("Error de login: " + error);
                return 1;
            }

            object ownerData = null;
            int errores;
            // The delta is UTF-8 text with one record per line, which the AppServer service splits
            // on line breaks.
            appServer.AS_ApplyUpdates("Empleados", Encoding.UTF8.GetBytes("1;Ana Pérez\n2;Luis Gómez"), -1, out errores, ref ownerData);
            int leidos;
            object parametros = DBNull.Value;
            byte[] paquete = (byte[])appServer.AS_GetRecords("Empleados", -1, out leidos, 0, "", ref parametros, ref ownerData);
            Console.WriteLine("Registros (" + leidos + "):");
            Console.WriteLine(Encoding.UTF8.GetString(paquete));
            Console.WriteLine("Proveedores: " + appServer.AS_GetProviderNames());
            Console.WriteLine("Fecha del servidor: " + cliente.BuscarFechaServidor());
            int opcion = cliente.EjecutarSQL(new object[] { "SELECT * FROM EMPLEADOS" }, out datosOut, out error);
            Console.WriteLine("EjecutarSQL: " + opcion + " " + string.Join(",", (object[])datosOut) + error);
            kn.Dispose();
            return 0;
        }
    }
}
