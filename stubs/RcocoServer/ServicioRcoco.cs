// Stand-in for the application server: one instance per session, computing every answer from
// its input and from one in-memory SQLite database that lives as long as the process.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Data.Sqlite;
using KNmRcocoBD.ServiceReference;

namespace RcocoServer
{
    public class ServicioRcoco : IRcocoWcfService
    {
        static readonly SqliteConnection BaseDatos = AbrirBaseDatos();

        string usuario;
        string empresa;

        static SqliteConnection AbrirBaseDatos()
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            using (SqliteCommand comando = new SqliteCommand("CREATE TABLE salidas (programa TEXT, fecha TEXT)", conexion))
            {
                comando.ExecuteNonQuery();
            }
            return conexion;
        }

        /// <summary>
        /// Runs sql with valores bound as @p1, @p2, ... and returns the rows, each an object[] with
        /// nulls for DBNull.
        /// </summary>
        static List<object> Consultar(string sql, IList<object> valores)
        {
            lock (BaseDatos)
            {
                using (SqliteCommand comando = new SqliteCommand(sql, BaseDatos))
                {
                    for (int i = 0; i < valores.Count; i++)
                    {
                        comando.Parameters.AddWithValue("@p" + (i + 1), valores[i] ?? DBNull.Value);
                    }
                    List<object> filas = new List<object>();
                    using (SqliteDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] fila = new object[reader.FieldCount];
                            for (int i = 0; i < fila.Length; i++)
                            {
                                fila[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            filas.Add(fila);
                        }
                    }
                    return filas;
                }
            }
        }

        static string Tabla(string ProviderName)
        {
            return "\"" + ProviderName.Replace("\"", "\"\"") + "\"";
        }

        void VerificarSesion()
        {
            if (usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            VerificarSesion();
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                string[] marcas = new string[fila.Length];
                for (int i = 0; i < fila.Length; i++)
                {
                    marcas[i] = "@p" + (i + 1);
                }
                try
                {
                    Consultar("INSERT INTO " + Tabla(ProviderName) + " VALUES (" + string.Join(", ", marcas) + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            VerificarSesion();
            List<object> filas = Consultar(CommandText == "" ? "SELECT * FROM " + Tabla(ProviderName) : CommandText, Params);
            if (Count != -1 && filas.Count > Count)
            {
                filas.RemoveRange(Count, filas.Count - Count);
            }
            RecsOut = filas.Count;
            return filas.ToArray();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            VerificarSesion();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            VerificarSesion();
            return Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]).ConvertAll(fila => ((object[])fila)[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            VerificarSesion();
            return Consultar("SELECT name FROM pragma_table_info(@p1)", new object[] { ProviderName }).ConvertAll(fila => ((object[])fila)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            VerificarSesion();
            List<object> filas = Consultar("SELECT * FROM " + Tabla(ProviderName) + " WHERE rowid = @p1", new object[] { Row });
            return filas.Count == 0 ? null : filas[0];
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            VerificarSesion();
            Consultar(CommandText, Params as object[] ?? new object[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string vUsuario = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(vUsuario))
            {
                pDataOUT = new object[0];
                pStError = "Usuario no informado";
                return 1;
            }
            usuario = vUsuario;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            VerificarSesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            VerificarSesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            VerificarSesion();
            Consultar("INSERT INTO salidas VALUES (@p1, @p2)", new object[] { pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            VerificarSesion();
            pDataOUT = pArrPrograma;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            VerificarSesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            VerificarSesion();
            string vEmpresa = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(vEmpresa))
            {
                throw new FaultException("Empresa no informada");
            }
            empresa = vEmpresa;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            VerificarSesion();
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], new ArraySegment<object>(pDataIN, 1, pDataIN.Length - 1)).ToArray();
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
