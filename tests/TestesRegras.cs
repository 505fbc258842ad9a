/*
 * xUnit tests for the rules behind the app's jobs: which update addresses are accepted, how the
 * update file is read, download refusals, a one-shot restore, the automatic-update switch, reading
 * text from an image, and picking the newest screenshot. The update tests share the PAINTDUDE_SITE
 * environment variable. Site sets it to a local HTTP server and clears it on Dispose, and the
 * other tests clear it in finally. Site counts its requests in Lido, so a test can prove whether
 * the app contacted it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PaintDude.Testes
{
    // As regras em que os trabalhos se apoiam: atualização, restauração, leitura de texto e print.
    public class TestesRegras
    {
        // Um site de atualização só de versao.txt, nesta máquina, que conta quantas vezes foi lido.
        private sealed class Site : IDisposable
        {
            private readonly HttpListener ouvinte = new HttpListener();
            /// <summary>
            /// The body sent on every request. The server thread reads it on each request, so a
            /// test can change it between calls.
            /// </summary>
            public string Versao = "";
            /// <summary>
            /// Incremented from the server thread, so it is changed only through Interlocked.
            /// </summary>
            public int Lido;

            public Site()
            {
                // Binding to port 0 makes the system pick a free port. The port is read and
                // released so HttpListener can take it.
                var porta = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                porta.Start();
                string endereco = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
                porta.Stop();
                ouvinte.Prefixes.Add(endereco);
                ouvinte.Start();
                // Points the code under test at this server until Dispose clears the variable.
                Environment.SetEnvironmentVariable("PAINTDUDE_SITE", endereco);
                Task.Run(() =>
                {
                    while (ouvinte.IsListening)
                    {
                        try
                        {
                            // Blocks until a request arrives. After Stop it throws, the empty
                            // catch swallows that, and the loop ends once IsListening is false.
                            var c = ouvinte.GetContext();
                            Interlocked.Increment(ref Lido);
                            // Disposing the writer flushes the body and closes the output stream,
                            // which completes the response.
                            using (var s = new StreamWriter(c.Response.OutputStream)) s.Write(Versao);
                        }
                        catch { }
                    }
                });
            }

            // No Mono, Close sozinho deixa IsListening ligado e o laço acima gira sem parar.
            public void Dispose() { Environment.SetEnvironmentVariable("PAINTDUDE_SITE", null); ouvinte.Stop(); ouvinte.Close(); }
        }

        [Fact] // Só https, e só o próprio site (o de PAINTDUDE_SITE quando há).
        public void EnderecoAceitoSegueOSite()
        {
            // Same host and port as the second address, so the third call can be refused only
            // because it uses http.
            Environment.SetEnvironmentVariable("PAINTDUDE_SITE", "https://localhost:8443");
            try
            {
                Assert.True(Atualizador.EnderecoAceito("https://localhost:8443/paintdude/baixar/PaintDude.exe"));
                Assert.False(Atualizador.EnderecoAceito("https://soltevik.example/paintdude/baixar/PaintDude.exe"));
                Assert.False(Atualizador.EnderecoAceito("http://localhost:8443/PaintDude.exe"));
            }
            finally { Environment.SetEnvironmentVariable("PAINTDUDE_SITE", null); }
        }

        [Fact] // Versão mais nova dá Info; a mesma dá null; arquivo sem sentido é erro.
        public void VerificarSoAceitaVersaoMaisNova()
        {
            using (var site = new Site())
            {
                // The update file is plain key=value lines. Only the version matters here, so the
                // sha256 value is not a real hash.
                site.Versao = "versao=1.0.1\nendereco=https://x/PaintDude.exe\nsha256=ab\n";
                Assert.Equal("1.0.1", Atualizador.Verificar().Result.VersaoTexto);
                // The installed version itself is not newer, so Verificar gives null.
                site.Versao = "versao=" + Instalacao.VersaoTexto + "\nendereco=https://x/PaintDude.exe\nsha256=ab\n";
                Assert.Null(Atualizador.Verificar().Result);
                site.Versao = "<html>erro</html>";
                // Result wraps the failure in an AggregateException, so the test uses ThrowsAny.
                Assert.ThrowsAny<Exception>(() => Atualizador.Verificar().Result);
            }
        }

        [Fact] // Endereço recusado e hash diferente não viram arquivo.
        public void BaixarRecusaEnderecoEHashErrados()
        {
            var info = new Atualizador.Info { VersaoTexto = "9.9.9", Endereco = "https://outro.site/PaintDude.exe", Sha256 = "00" };
            // The host is not the accepted site, so the call fails before anything is fetched.
            Assert.ThrowsAny<InvalidOperationException>(() => Atualizador.Baixar(info).GetAwaiter().GetResult());
            string site = Environment.GetEnvironmentVariable("PAINTDUDE_SITE_TESTE");   // o site substituto que rodar.sh liga
            Environment.SetEnvironmentVariable("PAINTDUDE_SITE", site);
            try
            {
                info.Endereco = site + "/paintdude/baixar/PaintDude.exe";
                // This address is accepted, but the hash "00" cannot match the fetched bytes, so
                // the exact InvalidDataException is expected.
                Assert.Throws<InvalidDataException>(() => Atualizador.Baixar(info).GetAwaiter().GetResult());
            }
            finally { Environment.SetEnvironmentVariable("PAINTDUDE_SITE", null); }
        }

        [Fact] // O desenho guardado volta uma vez só.
        public void RestaurarDevolveUmaVez()
        {
            Restaurar.Guardar(new byte[] { 1, 2, 3 }, "bola", true, "1.0.1");
            var r = Restaurar.Pegar();
            Assert.Equal(Tuple.Create("bola", true, "1.0.1"), Tuple.Create(r.Item2, r.Item3, r.Item4));
            Assert.Equal(new byte[] { 1, 2, 3 }, r.Item1);
            // The second call finds nothing, because Pegar consumed the stored drawing.
            Assert.Null(Restaurar.Pegar());
        }

        [Fact] // Com o interruptor desligado, a procura do relógio não vai ao site.
        public void InterruptorDesligadoParaAProcuraSozinha()
        {
            using (var site = new Site())
            using (var w = new Aberta())
            {
                // ProcurarSozinho is a private instance method, so it is reached through
                // reflection.
                var procurar = typeof(Janela).GetMethod("ProcurarSozinho", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                w.Avaliar("PaintDudeDesktop.dirty()");
                w.Clicar("configuracoes");
                var caixa = w.Caixa();
                Assert.IsType<Configuracoes>(caixa);
                // Unchecks every CheckBox in the settings box on the window's thread.
                w.Na(() => { foreach (var c in caixa.Controls) if (c is System.Windows.Forms.CheckBox s) s.Checked = false; return true; });
                w.Na(() => { caixa.Close(); return true; });
                // Closing the box must already have saved the switch.
                Assert.False(Config.AtualizarSozinho);
                w.Na(() => procurar.Invoke(w.Janela, null));
                // Gives a request that should not happen time to arrive before the count is
                // checked.
                Thread.Sleep(1000);
                Assert.Equal(0, site.Lido);

                Config.AtualizarSozinho = true;
                w.Na(() => procurar.Invoke(w.Janela, null));
                // With the switch on, exactly one read of the server is expected.
                Assert.True(Ajuda.Esperar(() => site.Lido == 1, 10));
            }
        }

        [Fact] // LerTexto.Texto: duas linhas e uma coluna longe, na ordem de leitura, com tab e quebras.
        public void LerTextoNaOrdemDeLeitura()
        {
            // A 900x200 image. "Longe" shares the first row's y = 20 but sits far right at x =
            // 650.
            byte[] png = File.ReadAllBytes(Ajuda.Desenho("colunas.png", 900, 200, g =>
            {
                var fonte = new Font(FontFamily.GenericSansSerif, 22);
                g.DrawString("Primeira linha", fonte, Brushes.Black, 10, 20);
                g.DrawString("Segunda linha", fonte, Brushes.Black, 10, 60);
                g.DrawString("Longe", fonte, Brushes.Black, 650, 20);
            }));
            // Pieces on one row are joined by a tab and rows by a newline, top to bottom, so
            // "Longe" follows the first line.
            Assert.Equal("Primeira linha\tLonge\nSegunda linha", LerTexto.Texto(png));
        }

        [Fact] // O print mais novo a partir da hora pedida, com dois segundos de folga.
        public void MaisNovaPegaOPrintCerto()
        {
            Directory.CreateDirectory(LigacaoPrintDude.Pasta);
            DateTime agora = DateTime.Now;
            string Print(string nome, int segundos)
            {
                string f = Path.Combine(LigacaoPrintDude.Pasta, LigacaoPrintDude.Prefixo + nome + ".png");
                File.WriteAllText(f, "");
                // Times are set relative to agora: -10 s, -1 s and later +5 s.
                File.SetLastWriteTime(f, agora.AddSeconds(segundos));
                return f;
            }
            Print("velho", -10);
            string folga = Print("folga", -1);
            // The -1 s file falls within the two-second slack and the -10 s file does not, so
            // "folga" wins.
            Assert.Equal(folga, LigacaoPrintDude.MaisNova(agora));
            string nova = Print("nova", 5);
            Assert.Equal(nova, LigacaoPrintDude.MaisNova(agora));
            // Sixty seconds later no file is recent enough, so the result is null.
            Assert.Null(LigacaoPrintDude.MaisNova(agora.AddSeconds(60)));
        }
    }
}
