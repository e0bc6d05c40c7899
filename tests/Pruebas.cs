/*
 * Runs the installer end to end against a local HTTP server, which a bash script starts for each
 * test. The server publishes a copy of the desktop executable and a JSON manifest that each test
 * rewrites. The constructor points XDG_DATA_HOME at a fresh temp folder, starts the server on a
 * free port and waits until it accepts TCP connections; Dispose kills it and deletes the folder.
 * Tests either launch the installer executable as a process or show its window in this process,
 * then poll the window's controls through Esperar. Parallel runs are off because each test sets
 * process-wide state: the environment variable and the synchronization context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneTro.Pruebas
{
    public sealed class Pruebas : IDisposable
    {
        const string SinSha = "0000000000000000000000000000000000000000000000000000000000000000";
        static readonly string Aca = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Escritorio = Path.Combine(Aca, "DaltaZaEscritorio.exe");
        /// <summary>
        /// Size and lowercase hex SHA-256 of the executable beside the tests, so manifests can
        /// describe the published file exactly.
        /// </summary>
        static readonly long Tamano = new FileInfo(Escritorio).Length;
        static readonly string Sha256 = BitConverter.ToString(
            SHA256.Create().ComputeHash(File.ReadAllBytes(Escritorio))).Replace("-", "").ToLowerInvariant();

        // Each test gets a temporary folder for XDG_DATA_HOME, and the stand-in server publishing the
        // stand-in DaltaZa Escritorio from another one.
        readonly string _raiz = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "ObneTro-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly int _puerto = PuertoLibre();
        readonly Process _proceso;

        string Servidor => "http://127.0.0.1:" + _puerto;
        string Publicado => Path.Combine(_raiz, "servidor", "app");
        /// <summary>
        /// Where the program is expected to be installed: the Programs subfolder of XDG_DATA_HOME,
        /// which the constructor sets to _raiz.
        /// </summary>
        string Instalado => Path.Combine(_raiz, "Programs", "DaltaZa Escritorio");

        public Pruebas()
        {
            // Set first so that both the window shown in this process and the installer launched
            // as a child resolve the install folder under _raiz.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _raiz);
            var stubs = new DirectoryInfo(Aca);
            while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs"))) stubs = stubs.Parent;
            // Script arguments: output folder, port, version 1.0.0 and the executable to publish.
            _proceso = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" {2} 1.0.0 \"{3}\"",
                Path.Combine(stubs.FullName, "stubs", "servidor.sh"), Path.Combine(_raiz, "servidor"),
                _puerto, Escritorio)) { UseShellExecute = false, RedirectStandardError = true });
            // Reads stderr asynchronously so the script cannot stall on a full pipe.
            _proceso.BeginErrorReadLine();
            // Blocks until the port accepts a connection, so no test talks to a server that is not
            // listening yet.
            Esperar(() => { try { new TcpClient("127.0.0.1", _puerto).Close(); return true; }
                            catch (SocketException) { return false; } });
        }

        public void Dispose()
        {
            // WaitForExit makes sure the server is gone before its folder is deleted.
            _proceso.Kill();
            _proceso.WaitForExit();
            Directory.Delete(_raiz, true);
        }

        [Fact]
        public void ElProgramaInstalaArrancaElEscritorioYSeCierra()
        {
            // Port 1 is expected to refuse connections, so the installer must move on to the next
            // --servidor, which carries a trailing slash.
            var inicio = new ProcessStartInfo(Path.Combine(Aca, "ObneTro.exe"),
                "--servidor=http://127.0.0.1:1 --servidor=" + Servidor + "/") { UseShellExecute = false };
            using (var programa = Process.Start(inicio))
                Assert.True(programa.WaitForExit(60000));
            // The installed copy must be byte-identical to the published one.
            Assert.Equal(File.ReadAllBytes(Escritorio), File.ReadAllBytes(Path.Combine(Instalado, "DaltaZaEscritorio.exe")));
            // The program writes argumentos.txt in its working folder, so finding it here shows it
            // was started from the install folder; the installer may exit first, hence the
            // polling.
            Esperar(() => File.Exists(Path.Combine(Instalado, "argumentos.txt")));
            // --crear-accesos must be the only argument passed.
            Assert.Equal("--crear-accesos", File.ReadAllText(Path.Combine(Instalado, "argumentos.txt")));
        }

        /// <summary>
        /// The manifests lack a version, carry a two-character sha256, or give a negative size;
        /// each must give the same message.
        /// </summary>
        [Theory]
        [InlineData("{\"sha256\": \"" + SinSha + "\", \"tamano\": 1}")]
        [InlineData("{\"version\": \"1.0.0\", \"sha256\": \"00\", \"tamano\": 1}")]
        [InlineData("{\"version\": \"1.0.0\", \"sha256\": \"" + SinSha + "\", \"tamano\": -1}")]
        public void UnManifiestoQueNoSirveNoInstalaNada(string manifiesto)
        {
            Manifiesto(manifiesto);
            using (var ventana = Mostrar(Servidor))
                Assert.Equal("Todavía no hay una versión del programa para bajar. Probá en un rato.", Fallo(ventana));
            // The install folder must not even be created.
            Assert.False(Directory.Exists(Instalado));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnArchivoQueNoCoincideNoQuedaEnTemporales(bool otroTamano)
        {
            // true: correct digest with the size one byte too big; false: correct size with a
            // different digest. Both must be reported as a broken download.
            Manifiesto("{\"version\": \"1.0.0\", \"sha256\": \"" + (otroTamano ? Sha256 : SinSha) +
                "\", \"tamano\": " + (otroTamano ? Tamano + 1 : Tamano) + "}");
            // Snapshot of the temporary downloads, compared afterwards to show that the rejected
            // file was removed.
            var antes = Directory.GetFiles(Path.GetTempPath(), "DaltaZaEscritorio-*.exe");
            using (var ventana = Mostrar(Servidor))
                Assert.Equal("El programa no llegó entero (se cortó la descarga). Tocá «Reintentar».", Fallo(ventana));
            Assert.Equal(antes, Directory.GetFiles(Path.GetTempPath(), "DaltaZaEscritorio-*.exe"));
        }

        [Fact]
        public void SinServidorAvisaQueNoHayConexion()
        {
            // Nothing listens on a port freed by PuertoLibre, so the connection fails.
            using (var ventana = Mostrar("http://127.0.0.1:" + PuertoLibre()))
                Assert.Equal("No hay conexión con DaltaZa. Revisá internet y tocá «Reintentar».", Fallo(ventana));
        }

        [Fact]
        public void ReintentarDespuesDeUnFalloInstalaDesdeLaRutaPorDefectoYCierra()
        {
            string bueno = "{\"version\": \"1.0.0\", \"sha256\": \"" + Sha256 + "\", \"tamano\": " + Tamano;
            // The first attempt asks for a file that is not published, so it fails.
            Manifiesto(bueno + ", \"url\": \"/app/falta.exe\"}");
            using (var ventana = Mostrar(Servidor))
            {
                Fallo(ventana);
                // Without url the installer must fall back to its default path.
                Manifiesto(bueno + "}");
                Boton(ventana, "Reintentar").PerformClick();
                // A successful install closes the window.
                Esperar(() => ventana.IsDisposed);
            }
            Assert.Equal(File.ReadAllBytes(Escritorio), File.ReadAllBytes(Path.Combine(Instalado, "DaltaZaEscritorio.exe")));
        }

        [Fact]
        public void CancelarCortaLaInstalacionYDespuesCierraLaVentana()
        {
            // A sparse file of 1 GB keeps the download running until the test cancels it.
            using (var grande = File.Create(Path.Combine(Publicado, "grande.exe"))) grande.SetLength(1L << 30);
            Manifiesto("{\"version\": \"1.0.0\", \"sha256\": \"" +
                SinSha + "\", \"tamano\": 1073741824, \"url\": \"/app/grande.exe\"}");
            using (var ventana = Mostrar(Servidor))
            {
                // Waits until bytes arrive, so that the cancel hits a running download.
                Esperar(() => ventana.Controls.OfType<ProgressBar>().Single().Value > 0);
                Boton(ventana, "Cancelar").PerformClick();
                Assert.Equal("Se canceló. Tocá «Reintentar» para seguir.", Fallo(ventana));
                // After a failure, the same button closes the window.
                Boton(ventana, "Cancelar").PerformClick();
                Esperar(() => ventana.IsDisposed);
            }
        }

        void Manifiesto(string json) => File.WriteAllText(Path.Combine(Publicado, "escritorio.json"), json);

        static Ventana Mostrar(string servidor)
        {
            // Continuations from the window's async work are posted back to this thread and only
            // run when Esperar calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var ventana = new Ventana(servidor);
            ventana.Show();
            return ventana;
        }

        // Waits for an enabled «Reintentar» and returns the text shown above the bar.
        static string Fallo(Ventana ventana)
        {
            Esperar(() => ventana.Controls.OfType<Button>().Any(b => b.Text == "Reintentar" && b.Enabled));
            // Single requires the window to have exactly one label.
            return ventana.Controls.OfType<Label>().Single().Text;
        }

        static Button Boton(Ventana ventana, string texto) =>
            ventana.Controls.OfType<Button>().Single(b => b.Text == texto);

        static void Esperar(Func<bool> condicion)
        {
            // Each wait is capped at one minute; the failing Assert ends the test.
            var limite = DateTime.UtcNow.AddMinutes(1);
            while (!condicion())
            {
                Assert.True(DateTime.UtcNow < limite, "Se agotó la espera.");
                // Lets queued UI work run; without it, work posted to this thread could never
                // change the condition.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        static int PuertoLibre()
        {
            // Port 0 lets the OS pick a free port, which is released at Stop so the caller can
            // bind it.
            var oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return puerto;
        }
    }
}
