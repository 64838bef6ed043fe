/*
 * Checks Metodos' file helpers against real files in a fresh temporary folder. MoveFile must copy
 * a file into a new folder under a given name with the .mp3 extension, and vaidaArchivo must tell
 * files apart from folders.
 */
using System.IO;
using Datos;
using Xunit;

namespace Datos.Tests
{
    public class ArchivoTests
    {
        private readonly string carpeta = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void MoveFile_CopiaDentroDeLaCarpetaNueva()
        {
            string origen = Path.Combine(carpeta, "a.wav");
            File.WriteAllBytes(origen, new byte[] { 1, 2, 3 });
            string destino = Path.Combine(carpeta, "dest");

            Assert.True(new Metodos().MoveFile(origen, destino, "123"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(destino, "123.mp3")));
            // The source is still there, so MoveFile copies rather than moves.
            Assert.True(File.Exists(origen));

            string otro = Path.Combine(carpeta, "otro");
            Assert.False(new Metodos().MoveFile(Path.Combine(carpeta, "falta.wav"), otro, "1"));
            // A missing source returns false, yet the destination folder is still created.
            Assert.True(Directory.Exists(otro));
        }

        [Fact]
        public void VaidaArchivo_SoloArchivosExistentes()
        {
            string archivo = Path.Combine(carpeta, "x.txt");
            File.WriteAllText(archivo, "x");
            Assert.True(new Metodos().vaidaArchivo(archivo));
            Assert.False(new Metodos().vaidaArchivo(carpeta));
        }
    }
}
