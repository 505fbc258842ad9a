/*
 * Checks what can be checked on the current machine and writes one result line per check to a text
 * file in the temp folder. It returns 0 when nothing failed and 1 otherwise. The checks cover the
 * resources embedded in the executable, the download-address filter, line rebuilding for copied
 * text, real Windows OCR on a freshly drawn image, and extraction of the editor and loader
 * followed by a WebView2 version query. A local helper counts failures and records each line.
 * Exceptions in the OCR and extraction blocks are recorded as failures, so the remaining checks
 * and the final report still happen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace PaintDude {
    /// <summary>Confere tudo que dá para conferir NESTA máquina e grava o
    /// resultado em PaintDude-teste.txt, na pasta temporária.</summary>
    static class Teste {
        public static int Rodar() {
            StringBuilder saida = new StringBuilder();
            int falhas = 0;
            // The helper captures the output builder and the failure counter. Each call adds
            // exactly one line, starting with "ok " or "FALHA ".
            void Conferir(bool ok, string texto) {
                if (!ok) falhas++;
                saida.AppendLine((ok ? "ok " : "FALHA ") + texto);
            }

            string[] pecas = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            // Backslashes are turned into forward slashes before comparing, so the name matches
            // whichever separator was used when the resource was embedded.
            Conferir(pecas.Any(n => n.Replace('\\', '/') == "web/index.html"), "editor (web/index.html) dentro do .exe");
            Conferir(pecas.Any(n => n.Replace('\\', '/') == "web/desktop.mjs"), "ponte (web/desktop.mjs) dentro do .exe");
            Conferir(!pecas.Any(n => n.Replace('\\', '/').StartsWith("web/testes/")), "testes do editor fora do .exe");
            string[] fundo = { "web/fundo/isnet-general-use-int8.onnx", "web/fundo/ort.wasm.min.mjs",
                "web/fundo/ort-wasm-simd-threaded.wasm", "web/fundo/LICENCA-ISNET-Apache-2.0.txt",
                "web/fundo/LICENCA-ONNXRUNTIME-MIT.txt", "web/fundo/CREDITOS.txt" };
            foreach (string peca in fundo)
                Conferir(pecas.Any(n => n.Replace('\\', '/') == peca), peca + " dentro do .exe (recorte de fundo)");
            // These names are compared exactly, with no slash normalization, so they must be
            // embedded with forward slashes.
            foreach (string peca in new[] { "dll/Microsoft.Web.WebView2.Core.dll", "dll/Microsoft.Web.WebView2.WinForms.dll",
                "native/x64/WebView2Loader.dll", "native/x86/WebView2Loader.dll", "native/arm64/WebView2Loader.dll" })
                Conferir(pecas.Contains(peca), peca + " dentro do .exe");

            Conferir(Atualizador.EnderecoAceito("https://soltevik.example/paintdude/baixar/PaintDude.exe"), "aceita baixar do site");
            Conferir(!Atualizador.EnderecoAceito("http://soltevik.example/paintdude/baixar/PaintDude.exe"), "recusa http sem s");
            Conferir(!Atualizador.EnderecoAceito("https://outro.site/PaintDude.exe"), "recusa outro site");

            // A ordem da leitura (esq→dir, cima→baixo), linhas viradas em espaço
            // e linhas inteiras separadas por tab — puro, sem ver a tela.
            LerTexto.Pedaco[] palavras = {
                new LerTexto.Pedaco("mundo", new RectangleF(70, 10, 80, 20)),
                new LerTexto.Pedaco("Olá", new RectangleF(10, 12, 50, 20)),
                new LerTexto.Pedaco("10:30", new RectangleF(400, 11, 60, 20)),
                new LerTexto.Pedaco("fim", new RectangleF(10, 40, 40, 20)),
                new LerTexto.Pedaco("longe", new RectangleF(10, 120, 70, 20)),
            };
            // The expected text encodes the layout. Tops at y 10, 11 and 12 count as one line,
            // sorted by x into "Olá mundo". The gap from x 150 to x 400 expects a tab before
            // "10:30". Going from y 40 to y 120 expects an empty line before "longe".
            Conferir(LerTexto.Juntar(palavras) == "Olá mundo\t10:30\nfim\n\nlonge",
                "Copiar texto: ordem, TAB e linha em branco");

            // O leitor DE VERDADE (OCR do Windows), num texto feito na hora.
            try {
                byte[] png;
                // The ARGB format keeps an alpha channel, so the cleared background is still
                // transparent in the saved PNG.
                using (Bitmap desenho = new Bitmap(700, 260, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                    using (Graphics g = Graphics.FromImage(desenho))
                    using (Font fonte = new Font("Segoe UI", 22)) {
                        g.Clear(Color.Transparent); // transparente — de propósito
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        using (SolidBrush azul = new SolidBrush(Color.FromArgb(25, 25, 50))) {
                            g.DrawString("Olá, PaintDude!", fonte, azul, 20, 20);
                            g.DrawString("Preço: R$ 12,50", fonte, azul, 20, 70);
                        }
                    }
                    using (MemoryStream ms = new MemoryStream()) {
                        desenho.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        png = ms.ToArray();
                    }
                }
                // Reading .Result blocks until the OCR finishes. Any failure arrives wrapped in an
                // AggregateException, which the catch below unwraps.
                string lido = Task.Run(() => LerTexto.Texto(png)).Result;
                // If no OCR language was reported, "?" is printed instead.
                saida.AppendLine("leitor de texto do Windows (" + (LerTexto.Lingua ?? "?") + "):\n---\n" + lido + "\n---");
                // Both pieces must be found. "12,50" has to keep the comma exactly as it was
                // drawn.
                Conferir(lido.Contains("PaintDude") && lido.Contains("12,50"), "Copiar texto: leu o texto sobre fundo transparente");
            } catch (Exception ex) {
                // Only one level of wrapping is removed, so the message is the one thrown by the
                // reader itself.
                Exception raiz = ex is AggregateException ae ? ae.InnerException : ex;
                Conferir(false, "Copiar texto: " + raiz.Message
                    + (raiz.Message == "noLanguage" ? " (o Windows não tem leitor de texto instalado)" : ""));
            }

            // Extrai e carrega o motor a partir do .exe — revela DLL faltando.
            try {
                // Of the returned pair, the first item is the editor folder and the second is the
                // loader folder, as the two checks below use them.
                var pastas = Instalacao.ExtrairPecas();
                Conferir(File.Exists(Path.Combine(pastas.Item1, "index.html")), "editor extraído em " + pastas.Item1);
                Conferir(File.Exists(Path.Combine(pastas.Item2, "WebView2Loader.dll")), "carregador extraído em " + pastas.Item2);
                saida.AppendLine("WebView2 do Windows: " + VersaoDoWebView(pastas.Item2));
            } catch (Exception ex) {
                Conferir(false, "extrair/carregar: " + ex.Message);
            }

            saida.AppendLine("PaintDude " + Instalacao.VersaoTexto + (falhas == 0 ? " — TUDO OK" : $" — {falhas} FALHA(S)"));
            // The report replaces any earlier file of the same name.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "PaintDude-teste.txt"), saida.ToString());
            return falhas == 0 ? 0 : 1;
        }

        /// <summary>
        /// Keeping this method from being inlined means WebView2 types are resolved only when it is
        /// compiled, inside the surrounding try. A missing WebView2 assembly is then caught there
        /// and recorded as a failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string VersaoDoWebView(string pastaCarregador) {
            // The loader folder has to be set before any environment call, so the extracted
            // WebView2Loader.dll is the one loaded.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(pastaCarregador);
            try {
                return Microsoft.Web.WebView2.Core.CoreWebView2Environment
                    .GetAvailableBrowserVersionString(null, null);
            } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) {
                // Only the runtime-not-found case becomes text; any other exception reaches the
                // caller's catch and is counted as a failure.
                return "NÃO ENCONTRADO (o app avisa e oferece o link da Microsoft)";
            }
        }
    }
}
