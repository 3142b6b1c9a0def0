/*
 * Declares the COM-visible contract, under a fixed interface GUID, that KNmMreti implements: an
 * endpoint setter, a login that returns a status code and error text, and service calls that pass
 * variant-wrapped object arrays in and out and return status codes or a date.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmMretiBD
{
    /// <summary>
    /// Interface for KNmMreti
    /// </summary>
    [ComVisible(true)]
    [Guid("40681131-A047-4529-8E3B-B6E972E9264B")]
    public interface IKNmMreti
    {

        void Set_Appserver(string server, string service);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
