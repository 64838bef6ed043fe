using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Datos;
using Xunit;

namespace Datos.Tests
{
    [Collection("Servidor")]
    public class BaseDatosTests
    {
        private readonly ServidorFixture servidor;

        public BaseDatosTests(ServidorFixture servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>Connections held open to the stand-in; a call that fails must hand its own back.</summary>
        private static int Abiertas()
        {
            int puerto = int.Parse(Environment.GetEnvironmentVariable("DATOS_SERVIDOR").Split(',')[1]);
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == puerto && c.State == TcpState.Established);
        }

        [Fact]
        public async Task GeneraAltas_DevuelveLasAltasONull()
        {
            // Altas is shared with other runs, so it is emptied first. GeneraAltas must then give
            // null rather than an empty table.
            servidor.Sql("DELETE FROM Altas");
            Assert.Null(await new Metodos().GeneraAltas(0));
            servidor.Sql("INSERT INTO Altas (nombre, fecha) VALUES ('Ana', '2026-12-01'), ('Luis', '2026-12-02')");
            var altas = await new Metodos().GeneraAltas(0);
            Assert.Equal(2, altas.Rows.Count);
            Assert.Equal("Luis", altas.Rows[1]["nombre"]);
        }

        [Fact]
        public async Task BuscaGrabacion_CoincideLlamadaYCampana()
        {
            // Only the row matching both call and campaign is expected back, and campaign 9
            // matches none, so that lookup gives null.
            servidor.Sql("INSERT INTO Grabaciones VALUES ('L1', 7, '/g/a.mp3'), ('L1', 8, '/g/b.mp3')");
            var grabaciones = await new Metodos().BuscaGrabacion("L1", 7);
            Assert.Equal(1, grabaciones.Rows.Count);
            Assert.Equal("/g/a.mp3", grabaciones.Rows[0]["ruta"]);
            Assert.Null(await new Metodos().BuscaGrabacion("L1", 9));
        }

        [Fact]
        public void CargadoresJson_GuardanSuJsonBajoSuProcedimiento()
        {
            var m = new Metodos();
            var cargadores = new (Func<string, string> cargar, string procedimiento)[]
            {
                (m.CargaWeb, "BDD_049.WebService.CargaWeb"),
                (m.CreateUpdateCompraAuto, "BDD_049.WebService.CompraAuto"),
                (m.MateriaAsegurada, "BDD_049.WebService.SetCreateUpdateMateria_Asegurada"),
                (m.PagadorAuto, "BDD_049.WebService.SetCreateUpdatePagador_Auto"),
                (m.PlanAuto, "BDD_049.WebService.SetCreateUpdatePlanAuto"),
                (m.CargaWebConosur, "BDD_071.WebService.CargaWebConosur"),
                (m.CargaWebClub, "BDD_085.WebService.CargaWebClub"),
                (m.ActulizaWebConosur, "BDD_071.WebService.ActulizaWeb"),
            };
            foreach (var (cargar, procedimiento) in cargadores)
            {
                // Putting the procedure name in the JSON makes every loader's text unique, so the
                // row found below can only be its own.
                string json = "{\"cliente\":\"" + procedimiento + "\"}";
                string id = cargar(json);
                // The returned string is the Cargas row id, and that row must hold both the JSON
                // sent and the loader's procedure name.
                Assert.Equal(procedimiento, servidor.Sql("SELECT procedimiento FROM Cargas WHERE id = @p0 AND json = @p1", long.Parse(id), json));
            }
            int abiertas = Abiertas();
            // A load the server rejects gives null. Doing it twice and comparing Abiertas shows
            // that each failure hands its connection back.
            Assert.Null(m.CargaWeb("{"));
            Assert.Null(m.CargaWeb("{"));
            Assert.Equal(abiertas, Abiertas());
        }

        [Fact]
        public async Task ClsConexion_CorreEnLaConexionElegida()
        {
            var cls = new ClsConexion();
            // The last argument chooses the connection; with 1 and 2 the calls reach the shared
            // file.
            await cls.Ejecutar("BDD_049.WebService.CompraAuto", new[] { new SqlParameter("@json", "{\"ejecutar\":1}") }, 1);
            Assert.Equal(1L, servidor.Sql("SELECT count(*) FROM Cargas WHERE json = '{\"ejecutar\":1}'"));

            servidor.Sql("INSERT INTO Grabaciones VALUES ('C2', 3, '/g/c.mp3')");
            // Builds new parameter objects for each call, so no command is handed parameters
            // another command already held.
            SqlParameter[] Parametros() => new[] { new SqlParameter("@idLlamada", "C2"), new SqlParameter("@codigoCampana", 3) };
            var tabla = await cls.TraeDatosConP(Parametros(), "Web.dbo.BuscaGrabaciones", 2);
            Assert.Equal("/g/c.mp3", tabla.Rows[0]["ruta"]);

            int abiertas = Abiertas();
            for (int i = 0; i < 2; i++)
            {
                await Assert.ThrowsAsync<SqlException>(() => cls.Ejecutar("BDD_049.WebService.CompraAuto", new[] { new SqlParameter("@json", "{") }, 1));
                await Assert.ThrowsAsync<SqlException>(() => cls.TraeDatosSinP("NoExiste", 1));
                await Assert.ThrowsAsync<SqlException>(() => cls.TraeDatosConP(Parametros(), "NoExiste", 1));
            }
            Assert.Equal(abiertas, Abiertas());

            // With connection 3 the same lookup finds no rows. Ejecutar there throws
            // InvalidOperationException, and the next line checks that nothing reached Cargas.
            Assert.Empty((await cls.TraeDatosConP(Parametros(), "Web.dbo.BuscaGrabaciones", 3)).Rows);
            await Assert.ThrowsAsync<InvalidOperationException>(() => cls.Ejecutar("BDD_049.WebService.CompraAuto", new[] { new SqlParameter("@json", "{\"ejecutar\":3}") }, 3));
            Assert.Equal(0L, servidor.Sql("SELECT count(*) FROM Cargas WHERE json = '{\"ejecutar\":3}'"));
        }
    }
}
