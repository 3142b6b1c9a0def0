/*
 * Runs KNmMreti calls against the AppServer service hosted inside the test process, checking
 * results and how server faults, restarts and disposal reach the caller. xUnit builds a new
 * instance for each test, so every test gets its own port, host and client. The server keeps
 * records in a static dictionary that outlives hosts and tests, so each test writes to its own
 * provider name. ReiniciarHost drops every server session but keeps those records.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using KNmMretiBD;
using Xunit;

namespace KNmMretiBD.Tests
{
    /// <summary>
    /// Drives KNmMreti against the stand-in service of stubs/AppServer, opened in-process on a
    /// free loopback port.
    /// </summary>
    public class KNmMretiTests : IDisposable
    {
        readonly int puerto;
        ServiceHost host;
        readonly KNmMreti kn = new KNmMreti();
        object ownerData;
        object salida;
        string error;

        public KNmMretiTests()
        {
            // Binding to port 0 lets the system pick a free loopback port, and the listener is
            // stopped at once so the host can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = AppServer.Program.AbrirHost(puerto);
            kn.Set_Appserver("localhost:" + puerto, "KNmMretiWCF");
        }

        public void Dispose()
        {
            host.Abort();
        }

        int Login(string usuario)
        {
            return kn.ProgramLogin(new object[] { usuario, "clave" }, out salida, out error);
        }

        void ReiniciarHost()
        {
            host.Close();
            host = AppServer.Program.AbrirHost(puerto);
        }

        void Agregar(string proveedor, string paquete)
        {
            int errores;
            // The AppServer service returns null here, so this expects KNmMreti to hand it back as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, kn.AS_ApplyUpdates(proveedor, Encoding.UTF8.GetBytes(paquete), -1, out errores, ref ownerData));
        }

        string Leer(string proveedor, ref object parametros, out int leidos)
        {
            return Encoding.UTF8.GetString((byte[])kn.AS_GetRecords(proveedor, -1, out leidos, 0, null, ref parametros, ref ownerData));
        }

        string Leer(string proveedor)
        {
            object parametros = DBNull.Value;
            int leidos;
            return Leer(proveedor, ref parametros, out leidos);
        }

        [Fact]
        public void Login_DevuelveElUsuarioOElErrorDelServidor()
        {
            Assert.Equal(0, Login("ana"));
            Assert.Equal(new object[] { "ana" }, salida);
            Assert.Equal(1, Login(""));
            Assert.Equal("Usuario o clave vacíos", error);
            // After the restart, with the failed empty-user login as the last one sent, a login as
            // "ana" is also expected to return 1.
            ReiniciarHost();
            Assert.Equal(1, Login("ana"));
        }

        [Fact]
        public void ApplyUpdates_YGetRecords_DevuelvenLosRegistros()
        {
            Login("ana");
            Agregar("Empleados", "1;Ana\n2;Luis");
            object parametros = DBNull.Value;
            int leidos;
            Assert.Equal("1;Ana\n2;Luis", Leer("Empleados", ref parametros, out leidos));
            Assert.Equal(2, leidos);
            // With DBNull.Value sent as the parameters, both records are expected unfiltered and
            // the parameters are expected back as an empty string.
            Assert.Equal("", parametros);
        }

        [Fact]
        public void GetRecords_EnviaUnValorSueltoComoUnElemento()
        {
            Login("ana");
            Agregar("Cargos", "10;Jefe\n20;Auxiliar");
            // This is a single value, not an array; the server keeps only records that contain its
            // first parameter, so only "10;Jefe" passes.
            object parametros = "Jefe";
            int leidos;
            Assert.Equal("10;Jefe", Leer("Cargos", ref parametros, out leidos));
            Assert.Equal(1, leidos);
        }

        [Fact]
        public void OperacionesAS_PasanAlServicio()
        {
            Login("ana");
            object parametros = null;
            kn.AS_Execute("Ciudades", "BOGOTA", ref parametros, ref ownerData);
            Assert.Equal("BOGOTA", Leer("Ciudades"));
            Assert.Contains("Ciudades", ((string)kn.AS_GetProviderNames()).Split(','));
            // The server answers with the provider's record count, here the one line that
            // AS_Execute added; this holds only because no other test writes to Ciudades.
            Assert.Equal(1, kn.AS_GetParams("Ciudades", ref ownerData));
            Assert.Equal("a,b", kn.AS_DataRequest("Ciudades", new object[] { "a", "b" }));
            Assert.Equal("", kn.AS_DataRequest("Ciudades", DBNull.Value));
            // A plain string is expected to throw InvalidCastException itself, not a COMException.
            Assert.Throws<InvalidCastException>(() => kn.AS_DataRequest("Ciudades", "a"));
            Assert.Equal("fila", kn.AS_RowRequest("Ciudades", "fila", 0, ref ownerData));
        }

        [Fact]
        public void LlamadasDeUtilidad_PasanAlServicio()
        {
            Login("ana");
            Assert.Equal(2, kn.Generic(new object[] { "x", "y" }, out salida));
            Assert.Equal(new object[] { "x", "y" }, salida);
            Assert.InRange(kn.BuscarFechaServidor(), DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
            kn.ActualizarSalidas("NM001");
            Assert.Contains("NM001", Leer("Salidas"));
            kn.BuscarPathProgramaArreglo(new object[] { "NM001" }, "", "", "", out salida);
            Assert.Equal(new object[] { "NM001.exe" }, salida);
            Assert.Equal(3, kn.GenerarRMT(new object[] { 1, 2, 3 }));
            // Here the wrong argument type is expected as a COMException whose message names
            // InvalidCastException.
            COMException rmt = Assert.Throws<COMException>(() => kn.GenerarRMT("a"));
            Assert.Contains("InvalidCastException", rmt.Message);
        }

        [Fact]
        public void AsignaEmpresa_SeparaLosRegistros()
        {
            Login("ana");
            Agregar("Sedes", "Norte");
            // The server keys records by company and provider, so once the company changes from
            // the empty default to EMP2, Sedes has no records and reading it fails with a message
            // that names it.
            kn.AsignaEmpresa(new object[] { "EMP2" });
            COMException ex = Assert.Throws<COMException>(() => Leer("Sedes"));
            Assert.Contains("Sedes", ex.Message);
        }

        [Fact]
        public void EjecutarSQL_DevuelveLosDatosOElError()
        {
            Login("ana");
            Assert.Equal(0, kn.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1" }, salida);
            Assert.Equal(1, kn.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.Equal("La sentencia SQL está vacía", error);
        }

        [Fact]
        public void TrasUnaCaida_SeReconectaConElLoginGuardado()
        {
            Login("ana");
            Agregar("Bancos", "BBVA");
            ReiniciarHost();
            // The restart cleared the login on the server, and a call made without one fails
            // there, so a result of 0 means KNmMreti sent the stored login to the new session.
            Assert.Equal(0, kn.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            ReiniciarHost();
            Assert.Equal("BBVA", Leer("Bancos"));
        }

        [Fact]
        public void Reconexion_ConLoginFallido_LanzaElErrorDelServidor()
        {
            Login("");
            ReiniciarHost();
            // The replayed login fails on the new session, and the server's error text is expected
            // as the whole message.
            COMException ex = Assert.Throws<COMException>(() => kn.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal("Usuario o clave vacíos", ex.Message);
        }

        [Fact]
        public void FallasDelServidor_LleganComoCOMException()
        {
            // With no login, the server's fault text names ProgramLogin and is expected to arrive
            // inside a COMException.
            Assert.Contains("ProgramLogin", Assert.Throws<COMException>(() => kn.BuscarFechaServidor()).Message);
            Login("ana");
            Assert.Contains("Vacio", Assert.Throws<COMException>(() => Leer("Vacio")).Message);
        }

        [Fact]
        public void SinSetAppserver_LanzaCOMException()
        {
            Assert.Throws<COMException>(() => new KNmMreti().BuscarFechaServidor());
        }

        [Fact]
        public void TrasDispose_LaLlamadaFalla()
        {
            Login("ana");
            kn.Dispose();
            Assert.Throws<COMException>(() => kn.BuscarFechaServidor());
        }
    }
}
