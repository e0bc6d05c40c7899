/*
 * A single-window installer that downloads a JSON manifest from a server, streams the executable
 * it describes into a temp file with a progress bar, and checks that file's size and SHA-256
 * against the manifest. It then copies the file into the user's local application data folder and
 * starts it. Main picks the server, and the window starts the install as soon as it is shown. The
 * same method runs again for each retry. The flags _trabajando and _cerrar, together with the
 * cancellation source, tie the Cancel button, window closing and the install's finally block
 * together.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObneTro
{
    internal static class Programa
    {
        internal const string ServidorPorDefecto = "https://descargas.example";

        [STAThread]
        static void Main(string[] args)
        {
            // The OR adds TLS 1.2 to whatever protocols are already enabled rather than replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string servidor = ServidorPorDefecto;
            // The last matching argument wins; "--servidor=" is 11 characters, so Substring(11)
            // keeps the URL, and a trailing slash is trimmed because request paths start with "/".
            foreach (string argumento in args)
                if (argumento.StartsWith("--servidor=", StringComparison.OrdinalIgnoreCase))
                    servidor = argumento.Substring(11).TrimEnd('/');

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana(servidor));
        }
    }

    sealed class Ventana : Form
    {
        static readonly Color Marino = Color.FromArgb(18, 35, 58);
        static readonly Color Naranja = Color.FromArgb(226, 105, 31);
        readonly string _servidor;
        readonly Label _estado = new Label();
        readonly ProgressBar _barra = new ProgressBar();
        readonly Button _boton = new Button();
        readonly Button _cancelar = new Button();
        CancellationTokenSource _corte;
        bool _trabajando;
        bool _cerrar;

        public Ventana(string servidor)
        {
            _servidor = servidor;
            Text = "Instalar DaltaZa Escritorio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 270);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Marino };
            var icono = new Panel { Left = 24, Top = 22, Width = 40, Height = 40, BackColor = Marino };
            icono.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var marca = new SolidBrush(Naranja)) e.Graphics.FillEllipse(marca, 9, 9, 22, 22);
                using (var marco = new Pen(Color.FromArgb(58, 78, 110), 2f))
                    e.Graphics.DrawRectangle(marco, 1, 1, 37, 37);
            };
            var titulo = new Label { Text = "DaltaZa Escritorio", ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 15f), AutoSize = true, Left = 78, Top = 18 };
            var bajada = new Label { Text = "Ventas, stock, caja y más, en tu PC", ForeColor = Color.FromArgb(174, 187, 211),
                AutoSize = true, Left = 80, Top = 50 };
            cabecera.Controls.AddRange(new Control[] { icono, titulo, bajada });

            _estado.SetBounds(24, 104, 472, 54);
            _estado.Text = "Se instala para tu usuario, sin pedir permisos de administrador. Hace falta internet.";

            _barra.SetBounds(24, 164, 472, 18);
            _barra.Minimum = 0; _barra.Maximum = 1000;

            _boton.SetBounds(316, 212, 180, 36);
            _boton.Text = "Instalar"; _boton.BackColor = Naranja; _boton.ForeColor = Color.White;
            _boton.FlatStyle = FlatStyle.Flat; _boton.FlatAppearance.BorderSize = 0;
            _boton.Font = new Font("Segoe UI Semibold", 10.5f);
            // The _trabajando guard in InstalarAsync ignores clicks while an install is already
            // running.
            _boton.Click += async (s, e) => await InstalarAsync();

            _cancelar.SetBounds(24, 212, 110, 36);
            _cancelar.Text = "Cancelar";
            _cancelar.Click += (s, e) =>
            {
                // While working, this only signals cancellation; the install reports it and
                // re-enables the button for a retry.
                if (_trabajando) _corte?.Cancel(); else Close();
            };

            Controls.AddRange(new Control[] { cabecera, _estado, _barra, _boton, _cancelar });

            AcceptButton = _boton;
            // The install starts without a click; the button only serves retries after a failure
            // or cancel.
            Shown += async (s, e) => await InstalarAsync();
            // Closing mid-install cancels the download instead of leaving it running. When the
            // install does not end on the spot, the window stays open until finally has removed
            // the temp file, and closes then: once it closes, Main's message loop ends.
            FormClosing += (s, e) =>
            {
                if (_trabajando) _corte?.Cancel();
                // Setting _cerrar makes the finally block in InstalarAsync call Close once cleanup
                // is done.
                if (_trabajando) e.Cancel = _cerrar = true;
            };
        }

        /// <summary>
        /// Per-user location, which is why no administrator rights are needed.
        /// </summary>
        static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "DaltaZa Escritorio");
        static string Destino => Path.Combine(Carpeta, "DaltaZaEscritorio.exe");

        /// <summary>
        /// Re-entrant calls return at once. On success the window closes; on a caught failure or
        /// cancel the status shows the reason and the button becomes "Reintentar".
        /// </summary>
        async Task InstalarAsync()
        {
            if (_trabajando)
            {
                return;
            }
            _trabajando = true;
            _boton.Enabled = false;
            _corte = new CancellationTokenSource();
            // Eight hex characters of a fresh GUID keep concurrent or leftover temp files from
            // colliding.
            string temporal = Path.Combine(Path.GetTempPath(),
                "DaltaZaEscritorio-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("ObneTro/1.0");
                    Estado("Buscando la última versión…");
                    string manifiesto = await http.GetStringAsync(_servidor + "/app/escritorio.json");
                    string version = Campo(manifiesto, "version");
                    string sha256 = Campo(manifiesto, "sha256");
                    string ruta = Campo(manifiesto, "url");
                    long tamano;
                    // A SHA-256 hex digest is exactly 64 characters; "tamano" is read with the
                    // digits-only pattern so TryParse sees just the number.
                    if (version == null || sha256 == null || sha256.Length != 64 ||
                        !long.TryParse(Campo(manifiesto, "tamano", true), out tamano))
                        throw new InvalidOperationException(
                            "Todavía no hay una versión del programa para bajar. Probá en un rato.");

                    // For example, 15,728,640 bytes shows as "15 MB".
                    Estado("Bajando DaltaZa Escritorio " + version + " (" +
                           (tamano / 1048576.0).ToString("0.#") + " MB)…");
                    // ResponseHeadersRead returns before the body arrives, so the body is streamed
                    // below instead of being buffered in memory.
                    using (var respuesta = await http.GetAsync(_servidor + (ruta ?? "/app/escritorio.exe"),
                        HttpCompletionOption.ResponseHeadersRead, _corte.Token))
                    {
                        respuesta.EnsureSuccessStatusCode();
                        using (var origen = await respuesta.Content.ReadAsStreamAsync())
                        using (var archivo = File.Create(temporal))
                        {
                            var buf = new byte[81920];
                            long total = 0;
                            for (int n; (n = await origen.ReadAsync(buf, 0, buf.Length, _corte.Token)) > 0;)
                            {
                                await archivo.WriteAsync(buf, 0, n, _corte.Token);
                                total += n;
                                // Progress is scaled to 0..1000; with tamano 2,000,000 and 500,000
                                // bytes read, the bar shows 250. Max(1, …) avoids dividing by zero
                                // and Min caps the value if more bytes arrive than announced.
                                _barra.Value = (int)Math.Min(_barra.Maximum, total * _barra.Maximum / Math.Max(1, tamano));
                            }
                        }
                    }

                    Estado("Controlando que llegó entero…");
                    // Both the exact length and the hash must match; the comparison ignores case,
                    // so uppercase digests in the manifest also pass.
                    if (new FileInfo(temporal).Length != tamano ||
                        !string.Equals(Sha256(temporal), sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "El programa no llegó entero (se cortó la descarga). Tocá «Reintentar».");

                    // The running program would hold its executable open and make the copy fail.
                    // Choosing Cancel here is reported like any other cancellation.
                    while (Process.GetProcessesByName("DaltaZaEscritorio").Length > 0)
                    {
                        if (MessageBox.Show(this, "DaltaZa Escritorio está abierto. Cerralo y tocá «Reintentar».",
                                "DaltaZa Escritorio", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information)
                            != DialogResult.Retry)
                            throw new OperationCanceledException();
                    }

                    Estado("Instalando…");
                    Directory.CreateDirectory(Carpeta);
                    // Overwrites an existing install in place.
                    File.Copy(temporal, Destino, true);
                    Estado("¡Listo! Abriendo DaltaZa Escritorio…");
                    _barra.Value = _barra.Maximum;
                    var arrancar = new ProcessStartInfo(Destino, "--crear-accesos")
                    { UseShellExecute = false, WorkingDirectory = Carpeta };
                    Process.Start(arrancar);
                    // Keeps the finished status visible for 1.2 s. Clearing _trabajando first lets
                    // FormClosing allow the close and skips the retry reset in finally.
                    await Task.Delay(1200);
                    _trabajando = false;
                    Close();
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient's timeout surfaces as TaskCanceledException, which derives from
                // OperationCanceledException, so a timeout is reported here too.
                Estado("Se canceló. Tocá «Reintentar» para seguir.");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException ||
                                       ex is UnauthorizedAccessException || ex is InvalidOperationException ||
                                       ex is WebException)
            {
                // Network errors get a fixed message; the other listed types show their own
                // message, which for the InvalidOperationException thrown above is already
                // user-facing text.
                Estado(ex is HttpRequestException || ex is WebException
                    ? "No hay conexión con DaltaZa. Revisá internet y tocá «Reintentar»."
                    : ex.Message);
            }
            finally
            {
                // Runs on every path, including success, so the downloaded copy never outlives the
                // install attempt unless deletion itself fails.
                try { if (File.Exists(temporal)) File.Delete(temporal); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // This is still true only when the install did not finish, which leaves the button
                // ready for a retry, or closes the window if the user asked to close it.
                if (_trabajando)
                {
                    _trabajando = false;
                    _boton.Enabled = true;
                    _boton.Text = "Reintentar";
                    if (_cerrar) Close();
                }
            }
        }

        void Estado(string texto) => _estado.Text = texto;

        /// <summary>
        /// This is a regex lookup rather than a JSON parser, and it returns the first match for the
        /// key or null. Strings may contain escaped characters, and only "\/" is unescaped. For
        /// example, "url": "\/app\/x.exe" yields /app/x.exe.
        /// </summary>
        static string Campo(string json, string nombre, bool numero = false)
        {
            var patron = "\"" + nombre + "\"\\s*:\\s*" + (numero ? "([0-9]+)" : "\"((?:[^\"\\\\]|\\\\.)*)\"");
            var m = Regex.Match(json, patron);
            return m.Success ? m.Groups[1].Value.Replace("\\/", "/") : null;
        }

        /// <summary>
        /// Returns the lowercase hex digest without separators, the 64-character form the manifest
        /// check expects.
        /// </summary>
        static string Sha256(string archivo)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(archivo))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
