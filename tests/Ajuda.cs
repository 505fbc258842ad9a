using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaintDude.Testes
{
    // O programa como o Main o monta: as DLLs de dentro do .exe e uma Raiz só dos testes
    // (no Mono, LocalApplicationData é o XDG_DATA_HOME).
    public static class Ajuda
    {
        /// <summary>
        /// A new GUID per run gives each test run its own folder, so saved settings, recent files
        /// and installs never carry over between runs.
        /// </summary>
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "paintdude-testes-" + Guid.NewGuid().ToString("N"));

        // Uma thread de interface só para o processo todo: no Mono, o contexto de sincronização
        // do WinForms fica preso à primeira thread que criou um controle.
        public static Form Ui { get; private set; }

        /// <summary>
        /// Order matters: XDG_DATA_HOME must be set before anything reads LocalApplicationData, and
        /// the resolver must be in place before any type from the embedded DLLs loads.
        /// </summary>
        static Ajuda()
        {
            Directory.CreateDirectory(Pasta);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
            AppDomain.CurrentDomain.AssemblyResolve += Instalacao.CarregarDll;
            var criada = new ManualResetEventSlim();
            Form ui = null;
            // Reading Handle creates the form on this thread, so later Invoke calls land here.
            // Application.Run with no form keeps the loop alive until the process ends.
            // IsBackground keeps this thread from holding the test process open.
            var thread = new Thread(() => { ui = new Form(); var _ = ui.Handle; criada.Set(); Application.Run(); }) { IsBackground = true };
            // WinForms dialogs and the clipboard need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            criada.Wait();
            Ui = ui;
        }

        /// <summary>
        /// The tests load PaintDude.exe as an assembly, so this is the path of the real program.
        /// </summary>
        public static string Exe => typeof(Instalacao).Assembly.Location;

        // Um PNG feito na hora, gravado na pasta dos testes.
        public static string Desenho(string nome, int largura, int altura, Action<Graphics> pintar)
        {
            string caminho = Path.Combine(Pasta, nome);
            using (var b = new Bitmap(largura, altura))
            {
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); pintar(g); }
                b.Save(caminho, ImageFormat.Png);
            }
            return caminho;
        }

        public static Process Rodar(string argumentos, string raiz = null)
        {
            // Only the exe path is quoted here; callers quote their own arguments.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + argumentos) { UseShellExecute = false };
            // A child started without its own root shares the tests' data folder.
            info.EnvironmentVariables["XDG_DATA_HOME"] = raiz ?? Pasta;
            return Process.Start(info);
        }

        /// <summary>
        /// Polls every 200 ms against the wall clock and returns false on timeout instead of
        /// throwing, so each caller chooses its own Assert and message.
        /// </summary>
        public static bool Esperar(Func<bool> condicao, int segundos = 60)
        {
            var fim = DateTime.Now.AddSeconds(segundos);
            while (!condicao()) { if (DateTime.Now > fim) return false; Thread.Sleep(200); }
            return true;
        }
    }

    // Uma janela do PaintDude numa thread STA, com o editor já pronto (o título já veio da página).
    internal sealed class Aberta : IDisposable
    {
        public readonly Janela Janela;

        public Aberta(string[] arquivos = null, bool atualizado = false, bool pronta = true)
        {
            // The window is built on the UI thread so its handle belongs to that message loop.
            Janela = (Janela)Ajuda.Ui.Invoke((Func<Janela>)(() => new Janela(arquivos ?? new string[0], atualizado)));
            // BeginInvoke lets this constructor go on to poll the title even while Show is blocked
            // in a box.
            Ajuda.Ui.BeginInvoke((Action)Janela.Show);   // ao aparecer, a janela pode abrir uma caixa e esperar
            // A title containing " - PaintDude" is the sign that the page has loaded. Pass pronta
            // false when the page is never expected to load.
            if (pronta) Assert.True(Ajuda.Esperar(() => Titulo.Contains(" - PaintDude")), "a página não ficou pronta: " + Titulo);
        }

        public T Na<T>(Func<T> fazer) => (T)Ajuda.Ui.Invoke(fazer);

        /// <summary>
        /// Returns "" once disposed, so polling loops keep running instead of throwing.
        /// </summary>
        public string Titulo => Janela.IsDisposed ? "" : Na(() => Janela.Text);

        // A avaliação da própria janela (Janela.Avaliar), com a resposta que a página manda.
        public object Avaliar(string expressao)
        {
            // Only the call runs on the UI thread. The wait happens here, because waiting inside
            // Na would block the loop the page's answer needs.
            var tarefa = Na(() => (Task<object>)typeof(Janela).GetMethod("Avaliar", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Janela, new object[] { expressao }));
            Assert.True(tarefa.Wait(TimeSpan.FromSeconds(90)), "a página não respondeu: " + expressao);
            return tarefa.Result;
        }

        public void Clicar(string id) => Avaliar("document.getElementById('" + id + "').click()");

        public string Aviso => (string)Avaliar("document.getElementById('aviso').textContent");

        public Bitmap Desenho()
        {
            var foto = (Dictionary<string, object>)Avaliar("PaintDudeDesktop.snapshot()");
            // The stream is left open because GDI+ needs it for the whole life of the Bitmap.
            return new Bitmap(new MemoryStream(Convert.FromBase64String((string)foto["data"])));
        }

        // A próxima caixa que a janela abrir (MessageBox, diálogo de arquivo, Configurações).
        public Form Caixa()
        {
            Form caixa = null;
            // Picks any visible form other than the window, so a box still open from an earlier
            // step is taken first.
            Assert.True(Ajuda.Esperar(() => (caixa = Na(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Janela && f.Visible))) != null), "nenhuma caixa abriu");
            return caixa;
        }

        public void Responder(DialogResult resposta)
        {
            var caixa = Caixa();
            // Setting DialogResult on a modal form closes it, and ShowDialog returns this value.
            Na(() => caixa.DialogResult = resposta);
        }

        // O diálogo de abrir ou salvar do Mono: o nome no campo e o botão de confirmar.
        public void Escolher(string caminho)
        {
            var caixa = Caixa();
            Na(() =>
            {
                var controles = Todos(caixa).ToList();
                // This assumes the layout of Mono's dialog: the editable combo is the name field,
                // and the buttons carry English text with the & mnemonic.
                controles.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = caminho;
                controles.OfType<Button>().First(b => new[] { "Open", "Save" }.Contains(b.Text.Replace("&", ""))).PerformClick();
                return true;
            });
        }

        /// <summary>
        /// Depth first, with each parent listed before its children.
        /// </summary>
        private static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x)));

        public void Dispose()
        {
            if (Janela.IsDisposed) return;
            Na(() =>
            {
                // podeFechar is private, so it is set through reflection before Close.
                typeof(Janela).GetField("podeFechar", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Janela, true);
                Janela.Close();
                return true;
            });
            // At most 30 s, and the result is ignored, so a window that stays open does not fail
            // the test in Dispose.
            Ajuda.Esperar(() => Janela.IsDisposed, 30);
        }
    }
}
