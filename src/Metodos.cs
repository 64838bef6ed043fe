/*
 * Wraps specific stored procedures and file checks, all through one ClsConexion instance and
 * always connection string 1. The query methods return the procedure's table only when it has at
 * least one row, and null otherwise. The JSON methods each send their argument as @json and return
 * the "result" column of the first row. Any failure, whether a failed connection, an empty result
 * or a missing column, becomes null. MoveFile and vaidaArchivo touch only the file system.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
namespace Datos
{
    public class Metodos
    {
        /// <summary>
        /// Shared by every method, so they also share its single command object.
        /// </summary>
        private readonly ClsConexion cls = new ClsConexion();
        public async Task<DataTable> GeneraAltas(int codigo)
        {
            string sql = "BDD_011.[Ventas].[InformeAltasBriretix]";
            try
            {
                var dt1 = await cls.TraeDatosSinP(sql,1);
                // Indexing row 0 throws on an empty table, including the one TraeDatosSinP returns
                // when the connection fails, and the catch turns that into null, so a non-null
                // result always has rows.
                _ = dt1.Rows[0];
                return dt1;
            }
            catch (Exception )
            {
                
                return null;
            }
        }

        public async Task<DataTable> BuscaGrabacion(string idLlamada,int codigoCampaña)
        {
                // These names must match the procedure's parameters; @codigoCampana is spelled
                // without the ñ of the argument.
                SqlParameter[] param =  {
                    new SqlParameter("@idLlamada", idLlamada),
                    new SqlParameter("@codigoCampana", codigoCampaña)
                };
            string sql = "Web.dbo.BuscaGrabaciones";
            try
            {
                var dt1 = await cls.TraeDatosConP(param, sql, 1);
                _ = dt1.Rows[0];
                return dt1;
            }
            catch (Exception)
            {

                return null;
            }
        }
        /// <summary>
        /// Copies rather than moves: the source stays and an existing target file is overwritten.
        /// With rutaDestino rec and idLlamada 123 the copy lands at rec\123.mp3. Returns false only
        /// when the source is missing; copy errors are not caught.
        /// </summary>
        public bool MoveFile(string rutaOrigen, string rutaDestino,string idLlamada)
        {
            bool respuesta = false;
            string archivo = System.IO.Path.Combine(rutaDestino, idLlamada + ".mp3");
            if (System.IO.Directory.Exists(rutaDestino))
            {
                if ((System.IO.File.Exists(rutaOrigen) == true))
                {
                    System.IO.File.Copy(rutaOrigen, archivo, true);
                    respuesta = true;
                }
                else
                {
                    respuesta = false;
                }
            }
            else
            {
                // The folder is created before the source is checked, so it remains even when
                // false is returned.
                System.IO.Directory.CreateDirectory(rutaDestino);
                if ((System.IO.File.Exists(rutaOrigen) == true))
                {
                    System.IO.File.Copy(rutaOrigen, archivo, true);
                    respuesta = true;
                }
                else
                {
                    respuesta = false;
                }
            }
            return respuesta;
        }
        public string CargaWeb(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_049.WebService.CargaWeb ";
            try
            {
                // Rows[0] throws when Data returned an empty table, and Field<String> throws if
                // there is no result column but gives null for DBNull; all of these end as a null
                // return.
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Same pattern as CargaWeb, calling the CompraAuto procedure.
        /// </summary>
        public string CreateUpdateCompraAuto(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_049.WebService.CompraAuto";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same request shape as CargaWeb; only the target procedure differs.
        /// </summary>
        public string MateriaAsegurada(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_049.WebService.SetCreateUpdateMateria_Asegurada";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Identical flow to CargaWeb against SetCreateUpdatePagador_Auto.
        /// </summary>
        public string PagadorAuto(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_049.WebService.SetCreateUpdatePagador_Auto";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Follows CargaWeb too, so a null return does not tell a failed connection from a null
        /// result.
        /// </summary>
        public string PlanAuto(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_049.WebService.SetCreateUpdatePlanAuto"; 
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Equivalent to File.Exists, which returns false instead of throwing for null, empty or
        /// malformed paths and for files the process cannot access.
        /// </summary>
        public bool vaidaArchivo(string rutaOrigen)
        {
            bool respuesta = false;
            if ((System.IO.File.Exists(rutaOrigen) == true))
            {
                respuesta = true;
            }
            else
            {
                respuesta = false;
            }
            return respuesta;
        }

        public string CargaWebConosur(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            // The procedure lives in BDD_071, yet connection string 1 is used; the three-part name
            // selects the database.
            string sql = "BDD_071.WebService.CargaWebConosur ";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {

                return null;
            }
        }

        public string CargaWebClub(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            // Same as CargaWebConosur but in BDD_085.
            string sql = "BDD_085.WebService.CargaWebClub ";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Shares CargaWeb's result handling, calling ActulizaWeb in BDD_071.
        /// </summary>
        public string ActulizaWebConosur(string json)
        {
            SqlParameter[] param =  {
                    new SqlParameter("@json", json)
                };
            string sql = "BDD_071.WebService.ActulizaWeb ";
            try
            {
                var dt1 = cls.Data(param, sql, 1);
                var result = dt1.Rows[0].Field<String>("result");
                return result;
            }
            catch (Exception)
            {

                return null;
            }
        }
    }
}
