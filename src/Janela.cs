/*
 * Hosts a web page editor inside a WebView2 control and connects it to Windows file dialogs, the
 * clipboard, text reading, screenshots and self-updating. The page's files are served from a local
 * folder under a fixed virtual host, with explicit content types and isolation headers. The page
 * talks to the window by posting JSON messages of the form {method, args, id}; Mensagem dispatches
 * each one and, when an id was given, posts back {id, result, error}. The window calls into the
 * page with ExecuteScriptAsync, and Avaliar pairs each call with a token that the page echoes in a
 * "__resposta" message. Anything meant for the page before it reports "ready" waits in a queue,
 * and closing or reopening after an update first asks the page whether it has unsaved changes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PaintDude
{
    // A janela do editor. O editor é uma página (HTML, CSS e JavaScript) que
    // roda no WebView2; a janela acrescenta abrir e salvar com as caixas do
    // Windows, a área de transferência, o print e a atualização sozinha.
    internal class Janela : Form
    {
        // A página mora num endereço inventado, servido da pasta do programa.
        private const string Host = "editor.paintdude.example";

        /// <summary>
        /// Start address of the page, loaded at startup and again whenever the page process fails.
        /// </summary>
        private static readonly string Inicio = "https://" + Host + "/index.html";

        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Messages carry whole images as base64 text, so the length limit is raised to the largest
        /// int; the serializer's default limit is far smaller and would reject them.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Paths passed on the command line, opened once the setup in Iniciar has finished.
        /// </summary>
        private readonly string[] arquivosIniciais;
        /// <summary>
        /// True when this run was started after an update; it only decides whether the "updated"
        /// notice is shown in the title.
        /// </summary>
        private readonly bool atualizado;
        /// <summary>
        /// Actions waiting for the page's "ready" message, run in the order they were added.
        /// </summary>
        private readonly List<Action> aoFicarPronto = new List<Action>();
        /// <summary>
        /// Pending Avaliar calls keyed by token; an entry is removed when its "__resposta" message
        /// arrives.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<object>> respostas =
            new Dictionary<string, TaskCompletionSource<object>>();

        /// <summary>
        /// pronto is set by the "ready" message and cleared on a process failure; podeFechar lets
        /// OnFormClosing pass without asking; procurando stops two update checks from overlapping.
        /// </summary>
        private bool pronto, podeFechar, procurando;
        /// <summary>
        /// Version already downloaded and applied in this session; once set, later checks skip the
        /// download and go straight to asking about a reopen.
        /// </summary>
        private string trocadaPara;
        private string nome = "";      // o que está aberto agora, para os títulos
        /// <summary>
        /// Last dirty flag reported by the page through "state", used when the page does not answer
        /// in time.
        /// </summary>
        private bool sujo;
        /// <summary>
        /// Repeating six-hour update check timer, disposed in Dispose.
        /// </summary>
        private System.Windows.Forms.Timer relogio;
        /// <summary>
        /// Temporary notice appended to the title in parentheses, or null when there is none.
        /// </summary>
        private string tituloExtra;

        /// <summary>
        /// arquivos may be empty; each entry is opened through Abrir after the page setup.
        /// </summary>
        public Janela(string[] arquivos, bool atualizado)
        {
            arquivosIniciais = arquivos;
            this.atualizado = atualizado;
            Text = "PaintDude";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Default size is 1280 by 840, capped at the working area minus 40 pixels; on a 1366
            // by 728 work area the window becomes 1280 by 688.
            Size = new Size(Math.Min(1280, area.Width - 40), Math.Min(840, area.Height - 40));
            MinimumSize = new Size(720, 480);
            BackColor = Color.FromArgb(242, 242, 247);
            Controls.Add(web);

            // Setup starts only after the form is shown, so dialogs raised during setup have a
            // visible owner.
            Shown += async (s, e) => await Iniciar();
        }

        // ---------------------------------------------------------- página

        private async Task Iniciar()
        {
            // Any exception during setup shows an error and closes the window without the save
            // prompt.
            try
            {
                var pecas = Instalacao.ExtrairPecas();
                // The loader DLL folder has to be set before the first CoreWebView2Environment
                // call, including the version check below.
                CoreWebView2Environment.SetLoaderDllFolderPath(pecas.Item2);
                // This check throws WebView2RuntimeNotFoundException when no runtime is installed;
                // SemWebView then offers a download link and closes.
                try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (WebView2RuntimeNotFoundException) { SemWebView(); return; }
                // The browser profile lives in a WebView2 folder under Instalacao.Raiz.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Instalacao.Raiz, "WebView2"), null);
                await web.EnsureCoreWebView2Async(env);

                var core = web.CoreWebView2;
                var ajustes = core.Settings;
                // These settings remove browser menus, dev tools, zoom, swipe navigation and
                // autofill, leaving only what the page itself draws.
                ajustes.AreDefaultContextMenusEnabled = false;
                ajustes.AreDevToolsEnabled = false;
                ajustes.IsStatusBarEnabled = false;
                ajustes.AreBrowserAcceleratorKeysEnabled = false;   // F5, Ctrl+P etc.
                ajustes.IsZoomControlEnabled = false;
                ajustes.IsPinchZoomEnabled = false;
                ajustes.IsSwipeNavigationEnabled = false;
                ajustes.IsGeneralAutofillEnabled = false;
                ajustes.IsPasswordAutosaveEnabled = false;
                // Maps the virtual host to the folder that holds the page files.
                core.SetVirtualHostNameToFolderMapping(Host, pecas.Item1,
                    CoreWebView2HostResourceAccessKind.Allow);

                // Os arquivos da página são servidos daqui, com o tipo certo e
                // os cabeçalhos de isolamento de origem.
                var raizWeb = Path.GetFullPath(pecas.Item1);
                // Every request under the host, of any resource kind, is routed to the handler
                // below.
                core.AddWebResourceRequestedFilter("https://" + Host + "/*",
                    CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (o, e) =>
                {
                    try
                    {
                        // The URL path is unescaped and its leading slash removed;
                        // "/img/a%20b.png" becomes "img/a b.png", and an empty path becomes
                        // index.html.
                        var endereco = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath)
                            .TrimStart('/');
                        if (endereco.Length == 0) endereco = "index.html";
                        // The combined path is normalized, so a path containing ".." that resolves
                        // outside raizWeb fails the prefix test below and gets a 404.
                        var caminho = Path.GetFullPath(Path.Combine(raizWeb,
                            endereco.Replace('/', Path.DirectorySeparatorChar)));
                        if (!caminho.StartsWith(raizWeb, StringComparison.OrdinalIgnoreCase)
                            || !File.Exists(caminho))
                        { e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
                        // Same-origin opener policy plus require-corp embedder policy make the
                        // page cross-origin isolated; no-store makes every load read the file
                        // again.
                        var cabecalhos = "Content-Type: " + TipoDe(caminho)
                            + "\r\nCross-Origin-Opener-Policy: same-origin"
                            + "\r\nCross-Origin-Embedder-Policy: require-corp"
                            + "\r\nCache-Control: no-store";
                        // The opened file stream is handed to WebView2 as the response body.
                        e.Response = env.CreateWebResourceResponse(File.OpenRead(caminho),
                            200, "OK", cabecalhos);
                    } catch { }
                };

                // Antes de qualquer página: a página fica sabendo que roda
                // dentro do programa e o que ele oferece.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.PaintDudeHost = { platform: 'windows', version: '" + Instalacao.VersaoTexto
                    + "', capabilities: { takeScreenshot: true, readText: true } };");

                // All page-to-window calls arrive here; see Mensagem.
                core.WebMessageReceived += Mensagem;
                core.NavigationStarting += (o, e) =>
                {
                    // Pages on the virtual host and about: pages load normally; any other address
                    // is cancelled and sent to the system browser.
                    if (e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)
                        || e.Uri.StartsWith("about:")) return;
                    e.Cancel = true;               // endereços de fora abrem no navegador
                    AbrirNoNavegador(e.Uri);
                };
                // Requests for new windows never open inside the program; the address goes to
                // AbrirNoNavegador, which ignores non-web schemes.
                core.NewWindowRequested += (o, e) =>
                {
                    e.Handled = true;              // nenhum link abre janela solta
                    AbrirNoNavegador(e.Uri);
                };
                // window.confirm, window.alert e window.prompt viram caixas do
                // Windows.
                core.ScriptDialogOpening += CaixaDoEditor;
                // Se o processo da página morrer, a página inicial volta.
                core.ProcessFailed += (o, e) => { pronto = false; web.CoreWebView2?.Navigate(Inicio); };

                // After loading, the page is expected to post "ready", which flushes the queued
                // actions.
                core.Navigate(Inicio);
            }
            catch (Exception erro)
            {
                // Error text is formatted by Textos with the exception message.
                MessageBox.Show(this, Textos.T("erroWebView", erro.Message),
                    "PaintDude", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Set first so OnFormClosing lets this Close through.
                podeFechar = true;
                Close();
                return;
            }

            // Restaura o que estava aberto antes de uma atualização, se houver.
            // Chega à página assim que ela estiver pronta.
            var restaurado = Restaurar.Pegar();
            // Restaurar.Pegar returns null when nothing was stored; otherwise its items are the
            // bytes, the document name, the unsaved flag and a version string, matching what
            // PerguntarReabrir stores.
            if (restaurado != null)
            {
                // Queued through QuandoPronto like any other open; no path is passed, so the
                // restored document is not tied to a file.
                AbrirDados(restaurado.Item2 + ".png", restaurado.Item1,
                    restaurado.Item2, restaurado.Item3, null, false);
                // The "updated" notice appears only in a run flagged as following an update and
                // only when a version was stored.
                if (atualizado && !string.IsNullOrEmpty(restaurado.Item4))
                    MostrarNoTitulo(Textos.T("atualizado", restaurado.Item4));
            }
            // Command-line files are read now but reach the page after the restored document, in
            // argument order.
            foreach (var caminho in arquivosIniciais) Abrir(caminho);

            int espera;
            // The variable gives the first check's delay in seconds; a missing or invalid value
            // leaves espera at 0.
            int.TryParse(Environment.GetEnvironmentVariable("PAINTDUDE_ATUALIZACAO_ESPERA"), out espera);
            // Delay is espera seconds when positive, else 30; unset gives 30000 ms, "5" gives 5000
            // ms, "-3" gives 30000 ms.
            var primeiro = new System.Windows.Forms.Timer { Interval = Math.Max(1, espera > 0 ? espera : 30) * 1000 };
            // One-shot: the timer stops and disposes itself before the first automatic check.
            primeiro.Tick += (o, e) => { primeiro.Stop(); primeiro.Dispose(); ProcurarSozinho(); };
            primeiro.Start();
            // Six hours is 21,600,000 ms, within the Timer's int interval.
            relogio = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
            relogio.Tick += (o, e) => ProcurarSozinho();
            relogio.Start();
        }

        /// <summary>
        /// Yes opens the link in the browser; either answer then closes the window without the save
        /// prompt.
        /// </summary>
        private void SemWebView()
        {
            if (MessageBox.Show(this, Textos.T("semWebView"),
                    "PaintDude", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                AbrirNoNavegador("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            podeFechar = true;
            Close();
        }

        /// <summary>
        /// Chooses the Content-Type from the lower-cased extension, so "A.JS" and "a.mjs" both get
        /// text/javascript; unknown extensions get application/octet-stream.
        /// </summary>
        private static string TipoDe(string arquivo)
        {
            switch (Path.GetExtension(arquivo).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".mjs": case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".wasm": return "application/wasm";
                case ".json": return "application/json";
                case ".txt": return "text/plain; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Only http, https and mailto addresses reach the shell; other schemes are ignored, as are
        /// errors from starting the handler.
        /// </summary>
        private static void AbrirNoNavegador(string url)
        {
            if (!(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                  || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                  || url.StartsWith("mailto:"))) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ---------------------------------------------------------- conversa

        private void QuandoPronto(Action fazer)
        {
            // Runs at once when the page is ready; otherwise the action waits in aoFicarPronto
            // until the "ready" message.
            if (pronto) fazer();
            else aoFicarPronto.Add(fazer);
        }

        /// <summary>
        /// Produces a JSON literal that can be pasted into script text; a name containing a quote
        /// comes out escaped.
        /// </summary>
        private string Js(object valor) { return json.Serialize(valor); }

        public void Abrir(string caminho)
        {
            byte[] dados;
            // On a read failure the user sees an error and nothing is sent to the page.
            try { dados = File.ReadAllBytes(caminho); }
            catch
            {
                MessageBox.Show(this, Textos.T("erroAbrir", Path.GetFileName(caminho)),
                    "PaintDude");
                return;
            }
            // Records the path with Caminhos, whose Conhecido check is what later allows
            // "readFile" for it.
            Caminhos.Lembrar(caminho);
            // The full path goes to the page as the "path" option, with unsaved set to false.
            AbrirDados(Path.GetFileName(caminho), dados, null, false, Path.GetFullPath(caminho));
        }

        // O print entra no documento aberto, sem diálogo.
        public void InserirPrint(string caminho)
        {
            // Read failures here are silent; the screenshot is simply not inserted.
            byte[] dados;
            try { dados = File.ReadAllBytes(caminho); }
            catch { return; }
            // Brings the window forward so the inserted screenshot is visible.
            Mostrar();
            // insert=true tells the page to add the image to the open document; no path is passed.
            AbrirDados(Path.GetFileName(caminho), dados, null, false, null, true);
        }

        private void AbrirDados(string arquivo, byte[] dados, string nomeDoc, bool naoSalvo, string caminho = null, bool inserir = false)
        {
            QuandoPronto(() =>
            {
                // Example: name "a.png", nomeDoc null, naoSalvo false, caminho "C:\x\a.png" gives
                // the options {"unsaved":false,"path":"C:\x\a.png"}.
                var opcoes = new Dictionary<string, object> { { "unsaved", naoSalvo } };
                if (inserir) opcoes["insert"] = true;
                if (nomeDoc != null) opcoes["name"] = nomeDoc;
                if (caminho != null) opcoes["path"] = caminho;
                // The script call is not awaited; the page's open function receives the file name,
                // the base64 bytes and the options object.
                web.CoreWebView2.ExecuteScriptAsync(
                    "PaintDudeDesktop.open(" + Js(arquivo) + "," + Js(Convert.ToBase64String(dados)) + "," + Js(opcoes) + ")");
            });
        }

        /// <summary>
        /// Evaluates a page expression and returns its value through a message, since
        /// ExecuteScriptAsync alone returns only JSON text.
        /// </summary>
        private Task<object> Avaliar(string expressao)
        {
            var token = Guid.NewGuid().ToString("N");
            var resposta = new TaskCompletionSource<object>();
            respostas[token] = resposta;
            // Wrapping in Promise.resolve().then lets plain values, promises and thrown errors all
            // settle the same way; success posts the value and failure posts null, both tagged
            // with the token.
            web.CoreWebView2.ExecuteScriptAsync(
                "Promise.resolve().then(() => " + expressao + ").then(v => chrome.webview.postMessage({ method: '__resposta', args: { token: '" + token + "', value: v } }), () => chrome.webview.postMessage({ method: '__resposta', args: { token: '" + token + "', value: null } }))");
            // The task completes only when Mensagem sees the matching "__resposta", so callers
            // that need a bound add their own timeout.
            return resposta.Task;
        }

        private async Task<bool> PerguntarSujo()
        {
            // With no ready page there is nothing to lose, so the answer is "not dirty".
            if (!pronto) return false;
            try
            {
                // Sem resposta em 3 segundos vale o último estado recebido.
                var pergunta = Avaliar("PaintDudeDesktop.dirty()");
                // If the page does not answer within 3000 ms, the last dirty flag from "state" is
                // used.
                if (await Task.WhenAny(pergunta, Task.Delay(3000)) != pergunta) return sujo;
                // A reply that is not a bool also falls back to sujo.
                return (await pergunta) as bool? ?? sujo;
            }
            catch { return sujo; }
        }

        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing goes straight through when already allowed, when Windows is shutting down,
            // or when the page never became ready.
            if (podeFechar || e.CloseReason == CloseReason.WindowsShutDown || !pronto)
            {
                base.OnFormClosing(e);
                return;
            }
            // Cancelled first because the awaits below return control before the decision; the
            // final decision is made by calling Close again with podeFechar set.
            e.Cancel = true;
            // Nothing unsaved: close at once.
            if (!await PerguntarSujo()) { podeFechar = true; Close(); return; }

            Mostrar();
            // Yes saves first, No closes without saving, Cancel keeps the window open.
            var resposta = MessageBox.Show(this,
                Textos.T("salvarAntes", NomeOuPadrao) + "\n\n" + Textos.T("salvarAntesInfo"),
                "PaintDude", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (resposta == DialogResult.Cancel) return;
            // On Yes, the page is asked to save as PNG; anything but a true result keeps the
            // window open.
            var cancelado = resposta == DialogResult.Yes && (await Avaliar("PaintDudeDesktop.save('png')") as bool?) != true;
            if (cancelado) return;
            podeFechar = true;
            Close();
        }

        /// <summary>
        /// Restores from minimized before activating, so dialogs that follow appear over a visible
        /// window.
        /// </summary>
        private void Mostrar()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Name used in prompts, falling back to the program name when no document name is known.
        /// </summary>
        private string NomeOuPadrao { get { return string.IsNullOrEmpty(nome) ? "PaintDude" : nome; } }

        // ---------------------------------------------------------- mensagens

        private async void Mensagem(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages that are not valid JSON objects are dropped without a reply.
            Dictionary<string, object> msg;
            try { msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }

            object idObj, valor;
            // A missing method leaves metodo null, which matches no case; missing or non-object
            // args become an empty dictionary.
            var metodo = msg.TryGetValue("method", out valor) ? valor as string : null;
            var args = msg.TryGetValue("args", out valor)
                ? valor as Dictionary<string, object> ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();
            // The reply at the end is posted only when the message carried an id.
            msg.TryGetValue("id", out idObj);
            object resultado = null;
            string erro = null;
            try
            {
                // Unknown methods fall through with a null result and no error.
                switch (metodo)
                {
                    case "openDialog":       // escolher um arquivo para abrir
                        // The dialog runs after this handler returns; the page gets a null result
                        // at once and the chosen file arrives later through Abrir.
                        BeginInvoke(new Action(EscolherArquivo));
                        break;

                    case "readFile":         // path → bytes, sem diálogo
                        {
                            // Returns a file only when Caminhos recognises the path and the file
                            // exists; otherwise the result stays null.
                            var caminho = args.TryGetValue("path", out valor) ? valor as string : null;
                            // Só entrega o que o diálogo sancionou nesta sessão.
                            if (caminho != null && Caminhos.Conhecido(caminho) && File.Exists(caminho))
                                resultado = new Dictionary<string, object>
                                {
                                    { "name", Path.GetFileName(caminho) },
                                    { "data", Convert.ToBase64String(File.ReadAllBytes(caminho)) }
                                };
                            break;
                        }

                    case "save":
                        // SalvarArquivo returns null when the dialog is cancelled or the write
                        // fails.
                        resultado = SalvarArquivo(args);
                        break;

                    case "copyImage":        // imagem → área de transferência
                        // A missing "data" key throws, and the exception message goes back to the
                        // page as the error.
                        resultado = Area.Copiar(Convert.FromBase64String(args["data"] as string));
                        break;

                    case "copyText":         // texto → área de transferência
                        // A missing or non-string text is copied as an empty string.
                        resultado = Area.CopiarTexto(args.TryGetValue("text", out valor) ? valor as string ?? "" : "");
                        break;

                    case "readImage":        // o PNG que estiver na área → bytes, ou nada
                        // A null from Area.LerPng is passed on as a null result.
                        var png = Area.LerPng();
                        resultado = png == null ? null : Convert.ToBase64String(png);
                        break;

                    case "readText":
                        {
                            // A missing data value decodes to an empty byte array.
                            var imagemTexto = Convert.FromBase64String(
                                args.TryGetValue("data", out valor) ? valor as string ?? "" : "");
                            // Text reading runs on the thread pool so the window stays responsive;
                            // the handler resumes on the UI thread, and other messages can be
                            // handled while it waits.
                            var texto = await Task.Run(() => LerTexto.Texto(imagemTexto));
                            resultado = new Dictionary<string, object> { { "text", texto } };
                            break;
                        }

                    case "takeScreenshot":
                        // The result of LigacaoPrintDude.Pedir is passed to the page unchanged.
                        resultado = LigacaoPrintDude.Pedir(this);
                        break;

                    case "command":          // atualizar, preferências, sobre
                        string nomeCmd = args.TryGetValue("name", out valor) ? valor as string : null;
                        // Commands run after the reply, which is true regardless of the outcome.
                        BeginInvoke(new Action(() => Comando(nomeCmd)));
                        resultado = true;
                        break;

                    case "__resposta":
                        // Completes the pending Avaliar call with this token; unknown or repeated
                        // tokens are ignored.
                        string token = args.TryGetValue("token", out valor) ? valor as string : null;
                        TaskCompletionSource<object> resposta;
                        if (token != null && respostas.TryGetValue(token, out resposta))
                        {
                            respostas.Remove(token);
                            resposta.TrySetResult(args.TryGetValue("value", out valor) ? valor : null);
                        }
                        break;

                    case "ready":
                        // The queue is copied and cleared before running, and pronto is already
                        // true, so actions that call QuandoPronto again run immediately instead of
                        // being queued.
                        pronto = true;
                        var fila = aoFicarPronto.ToList();
                        aoFicarPronto.Clear();
                        fila.ForEach(fazer => fazer());
                        resultado = true;
                        break;

                    case "state":
                        // A missing name becomes empty; dirty counts only when it is the bool
                        // true.
                        nome = args.TryGetValue("name", out valor) ? valor as string ?? "" : "";
                        sujo = args.TryGetValue("dirty", out valor) && valor is bool && (bool)valor;
                        if (args.TryGetValue("language", out valor) && valor is string codigo)
                            Textos.Idioma = Textos.Escolher(codigo);   // o idioma escolhido na página
                        AtualizarTitulo();
                        resultado = true;
                        break;
                }
            }
            catch (Exception m) { erro = m.Message; }

            // The reply has the original id with either the result or the error message.
            if (idObj != null)
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
                {
                    { "id", idObj }, { "result", resultado }, { "error", erro }
                }));
        }

        // ---------------------------------------------------------- títulos

        private void AtualizarTitulo()
        {
            // Example: name "cat", dirty, with no notice, gives "*cat - PaintDude"; with a notice,
            // "  (notice)" is appended.
            Text = (sujo ? "*" : "") + (string.IsNullOrEmpty(nome) ? Textos.T("semTitulo") : nome)
                   + " - PaintDude"
                   + (tituloExtra != null ? "  (" + tituloExtra + ")" : "");
        }

        // Um aviso que fica no título e some sozinho depois de 10 segundos.
        private void MostrarNoTitulo(string texto)
        {
            // Each call starts its own ten-second timer, and when it fires the notice is cleared
            // and the title rebuilt.
            tituloExtra = texto;
            AtualizarTitulo();
            var t = new System.Windows.Forms.Timer { Interval = 10 * 1000 };
            t.Tick += (o, e) => { t.Stop(); t.Dispose(); tituloExtra = null; AtualizarTitulo(); };
            t.Start();
        }

        // ---------------------------------------------------------- diálogos

        private void EscolherArquivo()
        {
            // Restores and activates the window so the dialog opens in front.
            Mostrar();
            using (var caixa = new OpenFileDialog())
            {
                caixa.Filter = "PNG / JPG|*.png;*.jpg;*.jpeg";
                // Starts in the remembered folder when it still exists, otherwise in My Pictures.
                var pasta = Config.Pegar("pastaAbrir", null);
                caixa.InitialDirectory = !string.IsNullOrEmpty(pasta) && Directory.Exists(pasta)
                    ? pasta : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (caixa.ShowDialog(this) != DialogResult.OK) return;
                // The folder is remembered before the file is opened, even if reading it then
                // fails.
                Config.Gravar("pastaAbrir", Path.GetDirectoryName(caixa.FileName));
                Abrir(caixa.FileName);
            }
        }

        private object SalvarArquivo(Dictionary<string, object> args)
        {
            // A página já montou o arquivo; aqui só se escolhe onde gravar.
            var dados = Convert.FromBase64String(args["data"] as string);
            // Output is PNG unless format is exactly "jpg".
            var png = !(args.TryGetValue("format", out var formato) && formato as string == "jpg");
            // A missing or empty name falls back to "PaintDude", giving "PaintDude.png" or
            // "PaintDude.jpg".
            var nome = args.TryGetValue("name", out var n) && n is string s && s.Length > 0
                ? s : "PaintDude";

            using (var caixa = new SaveFileDialog())
            {
                // Filter texts come from Textos and are chosen per format.
                caixa.Filter = png ? Textos.T("imagens") : Textos.T("imagensJpg");
                caixa.DefaultExt = png ? "png" : "jpg";
                caixa.AddExtension = true;
                caixa.OverwritePrompt = true;
                // O diálogo nasce com o nome do documento e a extensão do formato,
                // na pasta lembrada.
                caixa.FileName = nome + (png ? ".png" : ".jpg");
                // The save folder is remembered separately from the open folder.
                var pasta = Config.Pegar("pastaSalvar", null);
                caixa.InitialDirectory = !string.IsNullOrEmpty(pasta) && Directory.Exists(pasta)
                    ? pasta : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // Cancelling gives the page a null result.
                if (caixa.ShowDialog(this) != DialogResult.OK) return null;   // voltou ao editor
                try
                {
                    // The page sends the finished bytes, so they are written unchanged.
                    File.WriteAllBytes(caixa.FileName, dados);
                    // The folder and path are remembered only after a successful write.
                    Config.Gravar("pastaSalvar", Path.GetDirectoryName(caixa.FileName));
                    // Saved files also become readable through "readFile" later.
                    Caminhos.Lembrar(caixa.FileName);
                    // Returns the name without extension and the full path, which the page can use
                    // as its new document name.
                    return new Dictionary<string, object>
                    {
                        { "name", Path.GetFileNameWithoutExtension(caixa.FileName) },
                        { "path", Path.GetFullPath(caixa.FileName) }
                    };
                }
                catch (Exception m)
                {
                    // A failed write shows the error and returns null, the same result as a
                    // cancel.
                    MessageBox.Show(this, Textos.T("erroSalvar") + "\n\n" + m.Message,
                        "PaintDude", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
        }

        // ---------------------------------------------------------- diálogos do editor

        // O diálogo da página é adiado e mostrado depois, na vez da janela;
        // o adiamento é concluído sempre, qualquer que seja a resposta.
        private void CaixaDoEditor(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // The deferral keeps the script dialog pending while the box is shown later through
            // BeginInvoke, outside this event handler.
            var adiada = e.GetDeferral();
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // Confirm and beforeunload share an OK/Cancel box; not calling Accept counts
                    // as a refusal.
                    if (e.Kind == CoreWebView2ScriptDialogKind.Confirm ||
                        e.Kind == CoreWebView2ScriptDialogKind.Beforeunload)
                    {
                        if (MessageBox.Show(this, e.Message, "PaintDude",
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                            e.Accept();
                    }
                    else if (e.Kind == CoreWebView2ScriptDialogKind.Prompt)
                    {
                        // A null from Pergunta means Cancel, so the prompt is left unaccepted.
                        string digitado = Pergunta(e.Message, e.DefaultText);
                        if (digitado != null)
                        {
                            e.ResultText = digitado;
                            e.Accept();
                        }
                    }
                    else
                    {
                        // alert
                        MessageBox.Show(this, e.Message, "PaintDude");
                        // An alert has only one answer, so it is always accepted.
                        e.Accept();
                    }
                }
                finally { adiada.Complete(); }
            }));
        }

        // O window.prompt: texto livre com o valor padrão. Cancelar devolve nulo.
        private string Pergunta(string texto, string padrao)
        {
            // A small fixed dialog with a label, a text box and OK/Cancel buttons, centered on the
            // main window.
            using (var janela = new Form
            {
                Text = "PaintDude", FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(380, 120)
            })
            {
                var rotulo = new Label { Text = texto, Left = 12, Top = 12, Width = 356, Height = 36 };
                var campo = new TextBox { Text = padrao ?? "", Left = 12, Top = 50, Width = 356 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 212, Top = 82, Width = 75 };
                var cancelar = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 293, Top = 82, Width = 75 };
                janela.Controls.AddRange(new Control[] { rotulo, campo, ok, cancelar });
                janela.AcceptButton = ok;
                janela.CancelButton = cancelar;
                // Enter presses OK and Escape presses Cancel; only OK returns the typed text.
                return janela.ShowDialog(this) == DialogResult.OK ? campo.Text : null;
            }
        }

        // ---------------------------------------------------------- menu

        // Os comandos que o menu da página manda: procurar atualização,
        // preferências e sobre.
        private void Comando(string nomeCmd)
        {
            // Unknown command names are ignored.
            switch (nomeCmd)
            {
                case "checkUpdates":
                    // Manual check: every outcome is reported to the user; the task is not
                    // awaited.
                    Procurar(true);
                    break;
                case "preferences":
                    // The preferences window is modal and disposed when it closes.
                    using (var janela = new Configuracoes(this))
                        janela.ShowDialog(this);
                    break;
                case "about":
                    MessageBox.Show(this, Textos.T("sobre", Instalacao.VersaoTexto),
                        "PaintDude", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }

        private void ProcurarSozinho()
        {
            // Automatic checks run only when enabled in Config and stay silent on errors or when
            // up to date.
            if (Config.AtualizarSozinho) Procurar(false);
        }

        public async Task Procurar(bool naMao)
        {
            // A check already in progress makes this call return at once.
            if (procurando) return;
            // An update applied earlier only needs the reopen question, with no new download.
            if (trocadaPara != null) { await PerguntarReabrir(trocadaPara); return; }
            procurando = true;
            try
            {
                Atualizador.Info info;
                // Network or other check failures are reported only for a manual check.
                try { info = await Atualizador.Verificar(); }
                catch
                {
                    if (naMao) MessageBox.Show(this, Textos.T("semInternet"),
                        "PaintDude");
                    return;
                }
                // A null result is reported as "up to date", only for a manual check.
                if (info == null)
                {
                    if (naMao) MessageBox.Show(this, Textos.T("emDia", Instalacao.VersaoTexto),
                        "PaintDude");
                    return;
                }
                try
                {
                    // Updating requires the installed copy; otherwise the catch below reports it.
                    if (!Instalacao.RodandoInstalado)
                        throw new InvalidOperationException("o PaintDude não está instalado");
                    // The downloaded package is applied before trocadaPara is set, so a failed
                    // download or apply leaves no version recorded.
                    Atualizador.Aplicar(await Atualizador.Baixar(info));
                    trocadaPara = info.VersaoTexto;
                }
                catch (Exception erro)
                {
                    // For a manual check, the error is shown with an offer to open the downloads
                    // page.
                    if (naMao && MessageBox.Show(this, Textos.T("naoAtualizou", info.VersaoTexto, erro.Message),
                        "PaintDude", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        AbrirNoNavegador("https://downloads.example/paintdude/");
                    return;
                }
                // After a successful apply, the user is asked about reopening in the new version.
                await PerguntarReabrir(trocadaPara);
            }
            finally { procurando = false; }
        }

        // Com alterações, pergunta antes de reabrir (e não pergunta com a
        // janela minimizada). O que está aberto é guardado e volta na versão
        // nova (Restaurar.cs).
        private async Task PerguntarReabrir(string versao)
        {
            // Uses the same dirty check as closing, with its three-second fallback.
            bool temAlteracao = await PerguntarSujo();
            bool minimizado = WindowState == FormWindowState.Minimized;
            // With unsaved changes and a minimized window, nothing happens; a later check asks
            // again, since trocadaPara stays set.
            if (temAlteracao && minimizado) return;   // não pergunta com a janela escondida
            // With changes, reopening needs a Yes; without changes it goes ahead without asking.
            if (temAlteracao && MessageBox.Show(this, Textos.T("pronta", versao),
                    "PaintDude", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                return;
            try
            {
                // The page's snapshot should be an object with base64 "data" and a "name".
                var dados = await Avaliar("PaintDudeDesktop.snapshot()") as Dictionary<string, object>;
                object bytes, nome;
                // Stores the bytes, the name, the dirty flag and the version, which the next run
                // reads back through Restaurar.Pegar at startup.
                if (dados != null && dados.TryGetValue("data", out bytes) && bytes is string codificado)
                    Restaurar.Guardar(Convert.FromBase64String(codificado),
                        dados.TryGetValue("name", out nome) ? nome as string : "",
                        temAlteracao, versao);
                else if (temAlteracao) return;   // sem a foto, reabrir perderia o desenho
            }
            catch { if (temAlteracao) return; }
            // The new copy starts with "--atualizado"; this window then closes without the save
            // prompt.
            Atualizador.AbrirNovo("--atualizado");
            podeFechar = true;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Only the repeating timer is disposed here; the first-check timer disposes itself
            // when it fires.
            if (disposing) relogio?.Dispose();
            base.Dispose(disposing);
        }
    }
}
