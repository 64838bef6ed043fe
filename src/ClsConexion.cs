/*
 * Runs SQL Server stored procedures on one of two databases picked by a number, either for their
 * side effects or to load their first result set into a DataTable. Every public method follows the
 * same path. conectar opens a new connection built by CadenaConexion, and the shared command is
 * cleared, pointed at that connection and given the procedure name and parameters. The procedure
 * then runs, and desconectar closes the connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Datos
{
    public class ClsConexion
    {
        /// <summary>
        /// Replaced by each conectar call; desconectar closes whichever connection was assigned
        /// last.
        /// </summary>
        private SqlConnection con;
        /// <summary>
        /// One command serves every call, so each method clears its parameters first; otherwise the
        /// previous procedure's parameters would be sent again, and a SqlParameter still held by
        /// another collection cannot be added.
        /// </summary>
        private SqlCommand cmd = new SqlCommand();
        /// <summary>
        /// x picks the connection string (1 or 2). If the connection cannot be opened, the
        /// procedure is not run and the task fails with InvalidOperationException.
        /// </summary>
        public async Task Ejecutar(string query, SqlParameter[] parameters, int x)
        {
            if (conectar(x))
            {
                try
                {
                    cmd.Parameters.Clear();
                    cmd.Connection = con;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = query;
                    cmd.Parameters.AddRange(parameters);
                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    // Runs even when the procedure throws, so the connection is closed and the
                    // exception still reaches the caller.
                    desconectar();
                }
            }
            else
            {
                throw new InvalidOperationException("No se pudo abrir la conexión " + x);
            }
        }
        /// <summary>
        /// Unlike Ejecutar, a connection that cannot be opened is not an error here: the method
        /// returns an empty table with no columns.
        /// </summary>
        public async Task<DataTable> TraeDatosSinP(string sql,int x)
        {
            DataTable Tabla = new DataTable();


            if (conectar(x))
            {
                try
                {
                    cmd.Parameters.Clear();
                    cmd.Connection = con;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = sql;
                    // Load takes the first result set; the reader is disposed before the finally
                    // block closes the connection.
                    using (SqlDataReader lector = await cmd.ExecuteReaderAsync())
                    {
                        Tabla.Load(lector);
                    }
                }
                finally
                {
                    desconectar();
                }
            }
            return Tabla;
        }

        public async Task<DataTable> TraeDatosConP(SqlParameter[] parameters, string sql,int x)
        {
            DataTable Tabla = new DataTable();
            if (conectar(x))
            {
                try
                {
                    cmd.Parameters.Clear();
                    cmd.Connection = con;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddRange(parameters);
                    using (SqlDataReader lector = await cmd.ExecuteReaderAsync())
                    {
                        Tabla.Load(lector);
                    }
                }
                finally
                {
                    desconectar();
                }
            }
            return Tabla;
        }

        /// <summary>
        /// Blocking counterpart of TraeDatosConP, used by the synchronous methods of Metodos; it
        /// too returns an empty table when conectar fails.
        /// </summary>
        public DataTable Data(SqlParameter[] parameters, string sql,int x)
        {
            DataTable Tabla = new DataTable();
            if (conectar(x))
            {
                try
                {
                    cmd.Parameters.Clear();
                    cmd.Connection = con;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddRange(parameters);
                    using (SqlDataReader lector = cmd.ExecuteReader())
                    {
                        Tabla.Load(lector);
                    }
                }
                finally
                {
                    desconectar();
                }
            }
            return Tabla;
        }
        /// <summary>
        /// Maps 1 to catalog BDD_GENERAL and 2 to WEB, on the server named by the DATOS_SERVIDOR
        /// environment variable or a built-in default. Any other IdBase yields an empty string, so
        /// Open throws and conectar reports false.
        /// </summary>
        private string CadenaConexion(int IdBase)
        {
            string StringConn = "";
            string Servidor = Environment.GetEnvironmentVariable("DATOS_SERVIDOR") ?? "203.0.113.10";
            switch (IdBase)
            {
                case 1:
                    StringConn = "Data Source=" + Servidor + ";Initial Catalog=BDD_GENERAL;Persist Security Info=True;User ID=<db-user>;Password=<db-password>";
                    break;
                
                case 2:
                    StringConn = "Data Source=" + Servidor + ";Initial Catalog=WEB;Persist Security Info=True;User ID=<db-user>;Password=<db-password>";
                    break;
            }
            return StringConn;
        }
        /// <summary>
        /// Any exception from building or opening the connection is discarded; callers see only
        /// false.
        /// </summary>
        private bool conectar(int x)
        {
            try
            {
                con = new SqlConnection(CadenaConexion(x));
                con.Open();
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }
        /// <summary>
        /// Closes only an open connection and ignores every exception, including the null reference
        /// when con was never assigned.
        /// </summary>
        private void desconectar()
        {
            try
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            catch (Exception)
            {
                
            }
        }
    }
}
