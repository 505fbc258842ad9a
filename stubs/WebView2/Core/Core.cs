// Substituto do Microsoft.Web.WebView2.Core fora do Windows, só com os membros que o PaintDude
// chama. O navegador é o Chromium do Debian, aberto com --remote-debugging-port e uma
// --user-data-dir própria, e comandado pelo protocolo do DevTools (uma ClientWebSocket, JSON
// com JavaScriptSerializer). Os eventos chegam no contexto (thread) de quem criou o controle.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string mensagem) : base(mensagem) { }
    }

    /// <summary>
    /// Has no properties here, and CreateAsync and GetAvailableBrowserVersionString ignore the
    /// options they get, whereas WebView2's options carry settings such as extra browser arguments
    /// and language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }

    public class CoreWebView2Environment
    {
        internal string Navegador, Dados;

        public static void SetLoaderDllFolderPath(string folderPath) { } // não há carregador nativo aqui

        // O Chromium pelo PATH (ou na pasta dada).
        private static string Achar(string pasta)
        {
            var pastas = pasta != null ? new[] { pasta } : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            var achado = pastas.SelectMany(p => new[] { "chromium", "chromium-browser" }.Select(n => Path.Combine(p, n))).FirstOrDefault(File.Exists);
            return achado ?? throw new WebView2RuntimeNotFoundException("Chromium não encontrado");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            var info = new ProcessStartInfo(Achar(browserExecutableFolder), "--version") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(info))
                return Regex.Match(p.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+").Value;
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
            => GetAvailableBrowserVersionString(browserExecutableFolder);

        /// <summary>
        /// If Chromium is not found, Achar throws at the call itself, not from the returned task.
        /// The default data folder here is WebView2 under the temp folder, whereas WebView2
        /// defaults to a folder beside the executable.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                Navegador = Achar(browserExecutableFolder),
                Dados = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"))
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers ?? "" };
        }
    }

    /// <summary>
    /// These values are stored but the stub never reads them, so turning off context menus,
    /// DevTools, accelerator keys or zoom changes nothing, unlike WebView2, which applies each
    /// setting to the page.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Deferral
    {
        internal Action AoConcluir;
        public void Complete() { Interlocked.Exchange(ref AoConcluir, null)?.Invoke(); }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal bool Aceito;
        internal Action Responder;
        internal CoreWebView2Deferral Adiamento;
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        public void Accept() { Aceito = true; }
        public CoreWebView2Deferral GetDeferral() { return Adiamento = Adiamento ?? new CoreWebView2Deferral { AoConcluir = Responder }; }
    }

    public class CoreWebView2
    {
        // chrome.webview na página: postMessage vai pela ligação do DevTools; as mensagens da
        // janela chegam como evento 'message' com o objeto em data.
        private const string Ponte = @"(() => { const alvo = new EventTarget(); window.chrome = window.chrome || {};
window.chrome.webview = { postMessage: m => window.__paintdudeWebView(JSON.stringify(m)),
  addEventListener: (t, f, o) => alvo.addEventListener(t, f, o), removeEventListener: (t, f, o) => alvo.removeEventListener(t, f, o),
  __receber: d => alvo.dispatchEvent(new MessageEvent('message', { data: d })) }; })();";

        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> esperando =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly SemaphoreSlim envio = new SemaphoreSlim(1);
        private readonly List<string> filtros = new List<string>();
        private readonly Dictionary<string, string> pastas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SynchronizationContext ui;
        private Process chromium;
        private ClientWebSocket ws;
        private string sessao, alvo;
        private int proximo;
        private object janela;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Chromium runs as its own top-level window at the given screen rectangle, not as a child
        /// hosted inside the form as WebView2 is; Posicionar moves that window to follow.
        /// </summary>
        internal static async Task<CoreWebView2> Iniciar(CoreWebView2Environment env, Rectangle lugar)
        {
            var c = new CoreWebView2 { ui = SynchronizationContext.Current ?? new SynchronizationContext() };
            Directory.CreateDirectory(env.Dados);
            string porta = Path.Combine(env.Dados, "DevToolsActivePort");
            File.Delete(porta);
            c.chromium = Process.Start(new ProcessStartInfo(env.Navegador, string.Join(" ",
                "--remote-debugging-port=0", "\"--user-data-dir=" + env.Dados + "\"", "--app=data:,",
                $"--window-position={lugar.X},{lugar.Y}", $"--window-size={lugar.Width},{lugar.Height}",
                "--no-first-run", "--no-default-browser-check", "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--disable-gpu", "--password-store=basic", "--log-level=3",
                Environment.UserName == "root" ? "--no-sandbox --test-type" : "")) { UseShellExecute = false }); // o Chromium não abre como root com a sandbox
            AppDomain.CurrentDomain.ProcessExit += (s, e) => c.Fechar();

            // O Chromium diz a porta e o caminho do DevTools num arquivo da pasta de dados.
            string[] linhas = null;
            for (int i = 0; i < 300 && (linhas == null || linhas.Length < 2); i++)
            {
                await Task.Delay(100);
                try { linhas = File.ReadAllLines(porta); } catch { }
                if (c.chromium.HasExited) throw new InvalidOperationException("o Chromium fechou ao abrir");
            }
            if (linhas == null || linhas.Length < 2) throw new TimeoutException("o Chromium não abriu o DevTools");
            c.ws = new ClientWebSocket();
            await c.ws.ConnectAsync(new Uri("ws://127.0.0.1:" + linhas[0].Trim() + linhas[1].Trim()), CancellationToken.None);
            var _ = Task.Run(c.Receber);

            for (int i = 0; c.alvo == null; i++)
            {
                var alvos = (await c.Enviar("Target.getTargets", null, false))["targetInfos"] as System.Collections.ArrayList;
                c.alvo = alvos.Cast<Dictionary<string, object>>().Where(t => (string)t["type"] == "page").Select(t => (string)t["targetId"]).FirstOrDefault();
                if (c.alvo == null) { if (i > 100) throw new TimeoutException("o Chromium não abriu a página"); await Task.Delay(100); }
            }
            c.sessao = (string)(await c.Enviar("Target.attachToTarget", new { targetId = c.alvo, flatten = true }, false))["sessionId"];
            await c.Enviar("Target.setDiscoverTargets", new { discover = true }, false);
            c.janela = (await c.Enviar("Browser.getWindowForTarget", new { targetId = c.alvo }, false))["windowId"];
            foreach (var dominio in new[] { "Page.enable", "Runtime.enable", "Inspector.enable" }) await c.Enviar(dominio);
            await c.Enviar("Runtime.addBinding", new { name = "__paintdudeWebView" });
            await c.AddScriptToExecuteOnDocumentCreatedAsync(Ponte);
            await c.Interceptar();
            return c;
        }

        internal void Posicionar(Rectangle lugar)
        {
            if (lugar.Width > 0 && lugar.Height > 0)
                Enviar("Browser.setWindowBounds", new { windowId = janela, bounds = new { left = lugar.X, top = lugar.Y, width = lugar.Width, height = lugar.Height } }, false);
        }

        internal void Fechar()
        {
            try { if (chromium != null && !chromium.HasExited) { chromium.Kill(); chromium.WaitForExit(10000); } } catch { }
            try { ws?.Dispose(); } catch { }
        }

        // ------------------------------------------------------------ o protocolo

        private async Task<Dictionary<string, object>> Enviar(string metodo, object parametros = null, bool naPagina = true)
        {
            int id = Interlocked.Increment(ref proximo);
            var resposta = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            esperando[id] = resposta;
            var m = new Dictionary<string, object> { { "id", id }, { "method", metodo }, { "params", parametros ?? new object() } };
            if (naPagina) m["sessionId"] = sessao;
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(m));
            await envio.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { envio.Release(); }
            return await resposta.Task;
        }

        private async Task Receber()
        {
            var buffer = new byte[1 << 16];
            var mensagem = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                catch { break; }
                if (r.MessageType == WebSocketMessageType.Close) break;
                mensagem.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(mensagem.GetBuffer(), 0, (int)mensagem.Length));
                mensagem.SetLength(0);
                if (m.TryGetValue("id", out object id))
                {
                    if (!esperando.TryRemove(Convert.ToInt32(id), out var resposta)) continue;
                    if (m.TryGetValue("error", out object erro)) resposta.TrySetException(new InvalidOperationException(json.Serialize(erro)));
                    else resposta.TrySetResult(m["result"] as Dictionary<string, object>);
                }
                else if (m.TryGetValue("method", out object metodo))
                    ui.Post(_ => Tratar((string)metodo, m["params"] as Dictionary<string, object>), null);
            }
            foreach (var resposta in esperando.Values) resposta.TrySetException(new InvalidOperationException("o Chromium fechou"));
        }

        private void Tratar(string metodo, Dictionary<string, object> p)
        {
            switch (metodo)
            {
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == "__paintdudeWebView")
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = (string)p["payload"] });
                    break;
                case "Fetch.requestPaused":
                    Pedido(p);
                    break;
                case "Page.javascriptDialogOpening":
                    {
                        var a = new CoreWebView2ScriptDialogOpeningEventArgs
                        {
                            Kind = (CoreWebView2ScriptDialogKind)Enum.Parse(typeof(CoreWebView2ScriptDialogKind), (string)p["type"], true),
                            Message = p["message"] as string, DefaultText = p.TryGetValue("defaultPrompt", out object padrao) ? padrao as string : ""
                        };
                        a.Responder = () => Enviar("Page.handleJavaScriptDialog", new { accept = a.Aceito, promptText = a.ResultText ?? "" });
                        ScriptDialogOpening?.Invoke(this, a);
                        if (a.Adiamento == null) a.Responder(); // ninguém adiou: responde já
                        break;
                    }
                case "Page.windowOpen":
                    // Handled is never read here. In WebView2 an unhandled request opens a pop-up,
                    // but in this stub a pop-up whose opener is the page is closed under
                    // Target.targetCreated whatever the handler does.
                    NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = p["url"] as string });
                    break;
                case "Target.targetCreated":
                    // Janela solta aberta pela página: este substituto não tem onde pô-la.
                    var info = (Dictionary<string, object>)p["targetInfo"];
                    if (info.TryGetValue("openerId", out object abridor) && (string)abridor == alvo)
                        Enviar("Target.closeTarget", new { targetId = info["targetId"] }, false);
                    break;
                case "Inspector.targetCrashed":
                    // The arguments carry no failure kind or exit code here, unlike WebView2's
                    // ProcessFailed arguments.
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
                    break;
            }
        }

        // Tudo que casa com os filtros, e as navegações da página, passam por aqui.
        private void Pedido(Dictionary<string, object> p)
        {
            var pedido = (Dictionary<string, object>)p["request"];
            string url = (string)pedido["url"], id = (string)p["requestId"];
            if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == alvo)
            {
                var n = new CoreWebView2NavigationStartingEventArgs { Uri = url };
                NavigationStarting?.Invoke(this, n);
                if (n.Cancel) { Enviar("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
            }
            CoreWebView2WebResourceResponse resposta = null;
            if (filtros.Any(f => Regex.IsMatch(url, "^" + Regex.Escape(f).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)))
            {
                var a = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = url } };
                WebResourceRequested?.Invoke(this, a);
                resposta = a.Response;
            }
            var endereco = new Uri(url);
            if (resposta == null && pastas.TryGetValue(endereco.Host, out string pasta))
            {
                string arquivo = Path.Combine(pasta, Uri.UnescapeDataString(endereco.AbsolutePath).TrimStart('/'));
                resposta = File.Exists(arquivo)
                    ? new CoreWebView2WebResourceResponse { Content = File.OpenRead(arquivo), StatusCode = 200, ReasonPhrase = "OK", Headers = "Content-Type: " + System.Web.MimeMapping.GetMimeMapping(arquivo) }
                    : new CoreWebView2WebResourceResponse { StatusCode = 404, ReasonPhrase = "Not Found", Headers = "" };
            }
            if (resposta == null) { Enviar("Fetch.continueRequest", new { requestId = id }); return; }
            Task.Run(() =>
            {
                var corpo = new MemoryStream();
                using (resposta.Content) resposta.Content?.CopyTo(corpo);
                var cabecalhos = resposta.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Split(new[] { ':' }, 2)).Where(c => c.Length == 2)
                    .Select(c => new { name = c[0].Trim(), value = c[1].Trim() }).ToArray();
                // The ReasonPhrase given to CreateWebResourceResponse is dropped here, unlike
                // WebView2, which returns it with the status code.
                return Enviar("Fetch.fulfillRequest", new { requestId = id, responseCode = resposta.StatusCode, responseHeaders = cabecalhos,
                    body = Convert.ToBase64String(corpo.GetBuffer(), 0, (int)corpo.Length) });
            });
        }

        private Task Interceptar()
        {
            var padroes = new List<object> { new { urlPattern = "*", resourceType = "Document" } };
            padroes.AddRange(filtros.Concat(pastas.Keys.Select(h => "https://" + h + "/*")).Select(f => new { urlPattern = f }));
            return Enviar("Fetch.enable", new { patterns = padroes });
        }

        // ------------------------------------------------------------ o que a janela chama

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored, so Deny, Allow and DenyCors all behave alike, unlike
            // WebView2, where it controls whether other origins may load the mapped files. Only
            // https addresses of the host are intercepted.
            pastas[hostName] = Path.GetFullPath(folderPath);
            Interceptar();
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            filtros.Add(uri);
            Interceptar();
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (string)(await Enviar("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];
        }

        public void Navigate(string uri) { Enviar("Page.navigate", new { url = uri }); }

        // O resultado em JSON, como no WebView2; erro no script dá "null".
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Enviar("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            var resultado = r["result"] as Dictionary<string, object>;
            return r.ContainsKey("exceptionDetails") || resultado == null || !resultado.ContainsKey("value") ? "null" : json.Serialize(resultado["value"]);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Enviar("Runtime.evaluate", new { expression = "window.chrome && chrome.webview && chrome.webview.__receber(" + webMessageAsJson + ")" });
        }
    }
}
