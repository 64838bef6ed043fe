// Stand-in for the SQL Server that Datos calls, for machines that have none. Not a database
// server: it speaks only the part of TDS that System.Data.SqlClient 4.8.6 uses to log in (no TLS)
// and to call stored procedures, and hands each procedure, as procedimientos.sql states it, to
// SQLite, which does the work. Any catalog and any login are accepted; values go back as text.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// The constructor fills SQLite from procedimientos.sql. Iniciar then accepts clients in the
    /// background, and each connection is served on its own task. That task answers prelogin, login
    /// and RPC messages in the order they arrive, and each RPC runs on a fresh SQLite connection.
    /// </summary>
    public class Servidor
    {
        private static readonly byte[] Colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly string cadena;

        /// <summary>Opens or creates the SQLite file and states the tables and procedures in it.</summary>
        public Servidor(string rutaDb)
        {
            cadena = new SqliteConnectionStringBuilder { DataSource = rutaDb }.ToString();
            using var con = Abrir();
            using var cmd = con.CreateCommand();
            using var sql = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("procedimientos.sql")!);
            cmd.CommandText = sql.ReadToEnd();
            cmd.ExecuteNonQuery();
        }

        /// <summary>Listens on 127.0.0.1 (port 0 takes a free one) and returns the port.</summary>
        public int Iniciar(int puerto)
        {
            var escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var cliente = await escucha.AcceptTcpClientAsync();
                    _ = Task.Run(() => Atender(cliente));
                }
            });
            return ((IPEndPoint)escucha.LocalEndpoint).Port;
        }

        private SqliteConnection Abrir()
        {
            var con = new SqliteConnection(cadena);
            con.Open();
            return con;
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                var red = cliente.GetStream();
                try
                {
                    while (true)
                    {
                        var (tipo, datos) = Leer(red);
                        if (tipo == 0x12)
                            // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT.
                            Enviar(red, new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
                        else if (tipo == 0x10)
                            Enviar(red, Respuesta(w =>
                            {
                                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Colacion); t.Write((byte)0); });
                                Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Texto(t, "SqlServer"); t.Write(new byte[] { 16, 0, 0, 0 }); });
                                Done(w, 0xFD, 0, 0);
                            }));
                        else if (tipo == 0x03)
                        {
                            byte[] respuesta;
                            try
                            {
                                respuesta = Rpc(datos);
                            }
                            catch (Exception e)
                            {
                                respuesta = Respuesta(w =>
                                {
                                    Token(w, 0xAA, t =>
                                    {
                                        // Every failure is sent as error 50000, state 1, class 16,
                                        // carrying the exception's message. SQL Server instead
                                        // sends each error's own number and class.
                                        t.Write(50000); t.Write((byte)1); t.Write((byte)16);
                                        t.Write((ushort)e.Message.Length); t.Write(Encoding.Unicode.GetBytes(e.Message));
                                        Texto(t, "SqlServer"); Texto(t, ""); t.Write(1);
                                    });
                                    Done(w, 0xFE, 2, 0);
                                });
                            }
                            Enviar(red, respuesta);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>Runs one RPC request: its procedure's statement with the parameters as sent.</summary>
        private byte[] Rpc(byte[] datos)
        {
            var r = new BinaryReader(new MemoryStream(datos));
            r.ReadBytes(r.ReadInt32() - 4);
            string nombre = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
            r.ReadUInt16();
            using var con = Abrir();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT sentencia FROM Procedimientos WHERE nombre = @nombre";
            cmd.Parameters.AddWithValue("@nombre", nombre.Replace("[", "").Replace("]", "").Trim());
            cmd.CommandText = cmd.ExecuteScalar() as string ?? throw new InvalidOperationException($"Could not find stored procedure '{nombre}'.");
            cmd.Parameters.Clear();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parametro = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                // The status flags are read and dropped, so OUTPUT parameters never come back. SQL
                // Server would return them in RETURNVALUE tokens.
                r.ReadByte();
                cmd.Parameters.AddWithValue(parametro, Valor(r));
            }
            using var lector = cmd.ExecuteReader();
            return Respuesta(w =>
            {
                long filas = 0;
                if (lector.FieldCount > 0)
                {
                    w.Write((byte)0x81);
                    w.Write((ushort)lector.FieldCount);
                    for (int i = 0; i < lector.FieldCount; i++)
                    {
                        // Every column is described as nvarchar(4000), whatever SQLite holds. SQL
                        // Server describes each column by its own type.
                        w.Write(0); w.Write((ushort)1); w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Colacion);
                        Texto(w, lector.GetName(i));
                    }
                    for (; lector.Read(); filas++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < lector.FieldCount; i++)
                        {
                            if (lector.IsDBNull(i))
                            {
                                w.Write((ushort)0xFFFF);
                                continue;
                            }
                            byte[] valor = Encoding.Unicode.GetBytes(Convert.ToString(lector.GetValue(i), CultureInfo.InvariantCulture)!);
                            w.Write((ushort)valor.Length);
                            w.Write(valor);
                        }
                    }
                }
                Done(w, 0xFF, 0x10, filas);
                // The return status is always 0 here. SQL Server would send the value the
                // procedure returns.
                w.Write((byte)0x79); w.Write(0);
                Done(w, 0xFE, 0, 0);
            });
        }

        /// <summary>Reads one parameter's type and value: nvarchar (also as PLP) or INTN.</summary>
        private static object Valor(BinaryReader r)
        {
            byte tipo = r.ReadByte();
            if (tipo == 0x26)
            {
                r.ReadByte();
                return r.ReadByte() switch { 0 => DBNull.Value, 4 => r.ReadInt32(), 8 => r.ReadInt64(), _ => throw new NotSupportedException("int length") };
            }
            if (tipo != 0xE7)
                throw new NotSupportedException($"parameter type 0x{tipo:X2}");
            int max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                int largo = r.ReadUInt16();
                return largo == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(largo));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var texto = new MemoryStream();
            for (int trozo; (trozo = r.ReadInt32()) != 0;)
                texto.Write(r.ReadBytes(trozo));
            return Encoding.Unicode.GetString(texto.ToArray());
        }

        /// <summary>Reads one message, which may span several packets.</summary>
        private static (byte, byte[]) Leer(Stream red)
        {
            var datos = new MemoryStream();
            var cabecera = new byte[8];
            do
            {
                red.ReadExactly(cabecera);
                var paquete = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
                red.ReadExactly(paquete);
                datos.Write(paquete);
            } while ((cabecera[1] & 1) == 0);
            return (cabecera[0], datos.ToArray());
        }

        /// <summary>Sends one reply message in packets of at most 4096 bytes.</summary>
        private static void Enviar(Stream red, byte[] datos)
        {
            int i = 0;
            byte id = 1;
            do
            {
                int largo = Math.Min(4088, datos.Length - i);
                bool fin = i + largo == datos.Length;
                red.Write(new byte[] { 4, (byte)(fin ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, id++, 0 });
                red.Write(datos, i, largo);
                i += largo;
            } while (i < datos.Length);
        }

        private static byte[] Respuesta(Action<BinaryWriter> escribir)
        {
            var datos = new MemoryStream();
            escribir(new BinaryWriter(datos));
            return datos.ToArray();
        }

        /// <summary>A token with a USHORT length before its body.</summary>
        private static void Token(BinaryWriter w, byte tipo, Action<BinaryWriter> cuerpo)
        {
            byte[] datos = Respuesta(cuerpo);
            w.Write(tipo);
            w.Write((ushort)datos.Length);
            w.Write(datos);
        }

        private static void Done(BinaryWriter w, byte tipo, ushort estado, long filas)
        {
            w.Write(tipo); w.Write(estado); w.Write((ushort)0); w.Write(filas);
        }

        /// <summary>B_VARCHAR: a BYTE count of chars, then UTF-16LE.</summary>
        private static void Texto(BinaryWriter w, string texto)
        {
            w.Write((byte)texto.Length);
            w.Write(Encoding.Unicode.GetBytes(texto));
        }
    }
}
