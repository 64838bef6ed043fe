using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SqlServer;
using Xunit;

namespace Datos.Tests
{
    /// <summary>Starts the SQL Server stand-in on a free port with a new SQLite file and points
    /// DATOS_SERVIDOR at it; Sql puts fixtures straight into that file.</summary>
    public class ServidorFixture
    {
        private readonly string rutaDb = Path.Combine(Directory.CreateTempSubdirectory().FullName, "datos.db");

        public ServidorFixture()
        {
            int puerto = new Servidor(rutaDb).Iniciar(0);
            Environment.SetEnvironmentVariable("DATOS_SERVIDOR", "127.0.0.1," + puerto);
        }

        public object Sql(string sql, params object[] valores)
        {
            using var con = new SqliteConnection("Data Source=" + rutaDb);
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            return cmd.ExecuteScalar();
        }
    }

    [CollectionDefinition("Servidor")]
    public class ServidorColeccion : ICollectionFixture<ServidorFixture> { }
}
