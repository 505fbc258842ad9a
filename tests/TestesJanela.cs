/*
 * Runs the real editor window through the Aberta helper on the one shared UI thread, one test at a
 * time. Each test writes its own PNGs into Ajuda.Pasta and opens a Janela. It drives the page with
 * JavaScript through Avaliar and answers the boxes that open with Responder or Escolher. It then
 * checks the title, the pixels of the snapshot, Config, the clipboard or files on disk. Config and
 * the test folder are shared by every test, and disposing Aberta forces the window shut.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PaintDude.Testes
{
    // Os trabalhos do editor, na janela de verdade: a página no Chromium, a janela no WinForms do Mono.
    public class TestesJanela
    {
        /// <summary>
        /// A 400x300 white image with a circle of diameter 180 whose box starts at (110,60). The
        /// circle covers x 110–290 and y 60–240, so (200,150) falls inside it and (10,10) is white
        /// background. Every call overwrites the same bola.png.
        /// </summary>
        private static string Bola() => Ajuda.Desenho("bola.png", 400, 300, g => g.FillEllipse(new SolidBrush(Color.FromArgb(32, 48, 96)), 110, 60, 180, 180));

        [Fact] // O arquivo da linha de comando chega à página, com o nome no título.
        public void AbreOArquivoDaLinhaDeComando()
        {
            using (var w = new Aberta(new[] { Bola() }))
            using (var d = w.Desenho())
            {
                // The title drops the extension: bola.png shows as "bola".
                Assert.Equal("bola - PaintDude", w.Titulo);
                Assert.Equal(new Size(400, 300), d.Size);
                // PNG is lossless, so the centre pixel must match the fill colour exactly.
                Assert.Equal(Color.FromArgb(32, 48, 96).ToArgb(), d.GetPixel(200, 150).ToArgb());
            }
        }

        [Fact] // O pincel, com cor e tamanho, pelo mouse; o título ganha o *.
        public void PincelDesenhaEMarcaAlteracao()
        {
            using (var w = new Aberta(new[] { Bola() }))
            {
                // Writes the input values directly, so the next stroke is red and 20 wide.
                w.Avaliar("(() => { document.getElementById('cor').value = '#ff0000'; document.getElementById('tamanho').value = 20; })()");
                var tela = (Dictionary<string, object>)w.Avaliar("(() => { const r = document.getElementById('tela').getBoundingClientRect(); return { x: r.left, y: r.top }; })()");
                var lugar = w.Na(() => w.Janela.RectangleToScreen(w.Janela.ClientRectangle));
                // Adds the window's client origin on screen to the canvas offset in the page, then
                // steps 20 px inside the canvas. For a client area at (100,200) and a canvas at
                // (8,40), the drag starts at (128,260).
                int x = lugar.X + Convert.ToInt32(tela["x"]) + 20, y = lugar.Y + Convert.ToInt32(tela["y"]) + 20;
                // A 100 px horizontal drag. It runs from image x 20 to x 120 along y 20, so
                // (70,20) is the middle of the stroke.
                Process.Start("xdotool", $"mousemove {x} {y} mousedown 1 mousemove {x + 50} {y} mousemove {x + 100} {y} mouseup 1").WaitForExit();
                Assert.True(Ajuda.Esperar(() => w.Titulo == "*bola - PaintDude"), w.Titulo);
                using (var d = w.Desenho())
                {
                    Assert.Equal(Color.Red.ToArgb(), d.GetPixel(70, 20).ToArgb());
                    // Eight pixels below the stroke centre, still inside half of the 20 px width.
                    Assert.Equal(Color.Red.ToArgb(), d.GetPixel(70, 28).ToArgb());   // 20 de largura
                }
            }
        }

        [Fact] // Abrir pelo diálogo, salvar em JPG pelo diálogo (pasta lembrada) e reabrir pelos recentes.
        public void AbreSalvaEReabre()
        {
            string bola = Bola(), salvo = Path.Combine(Ajuda.Pasta, "salvo.jpg");
            using (var w = new Aberta())
            {
                w.Clicar("abrir");
                w.Escolher(bola);
                Assert.True(Ajuda.Esperar(() => w.Titulo == "bola - PaintDude"), w.Titulo);
                // Opening through the dialog stores the file's folder as pastaAbrir.
                Assert.Equal(Ajuda.Pasta, Config.Pegar("pastaAbrir"));

                // Avaliar blocks until the page answers, and the page waits on the save dialog. It
                // therefore runs on another task while this thread fills the dialog.
                var salvar = Task.Run(() => w.Avaliar("PaintDudeDesktop.save('jpg')"));
                w.Escolher(salvo);
                Assert.Equal(true, salvar.Result);
                // Every JPEG file starts with the bytes FF D8.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new ArraySegment<byte>(File.ReadAllBytes(salvo), 0, 2));
                Assert.Equal("salvo - PaintDude", w.Titulo);
                Assert.Equal(Ajuda.Pasta, Config.Pegar("pastaSalvar"));

                // Setting value alone fires no event, so change is dispatched by hand. The
                // expected title shows that the third option is the first file opened.
                w.Avaliar("(() => { const s = document.getElementById('recentes'); s.value = s.options[2].value; s.dispatchEvent(new Event('change')); })()");
                Assert.True(Ajuda.Esperar(() => w.Titulo == "bola - PaintDude"), w.Titulo);
            }
        }

        [Fact] // Fechar com alterações pergunta; Cancelar fica, Não fecha.
        public void FecharComAlteracoesPergunta()
        {
            using (var w = new Aberta())
            {
                // Reopens the current picture flagged as unsaved, which marks the window dirty
                // without drawing.
                w.Avaliar("PaintDudeDesktop.open('x.png', PaintDudeDesktop.snapshot().data, { unsaved: true })");
                Assert.True(Ajuda.Esperar(() => w.Titulo.StartsWith("*")));
                w.Na(() => { w.Janela.Close(); return true; });
                w.Responder(DialogResult.Cancel);
                // Esperar returns false on timeout, so this proves the window is still open three
                // seconds after Cancel.
                Assert.False(Ajuda.Esperar(() => w.Janela.IsDisposed, 3));
                w.Na(() => { w.Janela.Close(); return true; });
                w.Responder(DialogResult.No);
                Assert.True(Ajuda.Esperar(() => w.Janela.IsDisposed));
            }
        }

        [Fact] // Copiar imagem põe o desenho na área; Colar traz a imagem da área, e o desenho cresce.
        public void CopiaEColaImagem()
        {
            using (var w = new Aberta(new[] { Bola() }))
            {
                w.Clicar("copiarImagem");
                // The page copies asynchronously, so the clipboard is polled until a PNG appears.
                Assert.True(Ajuda.Esperar(() => w.Na(() => Area.LerPng()) != null));
                using (var copiada = new Bitmap(new MemoryStream(w.Na(() => Area.LerPng())))) Assert.Equal(new Size(400, 300), copiada.Size);

                // Larger than the 400x300 drawing, so pasting must grow the canvas to 900x700.
                var grande = File.ReadAllBytes(Ajuda.Desenho("grande.png", 900, 700, g => g.Clear(Color.Green)));
                w.Na(() => Area.Copiar(grande));
                w.Clicar("colar");
                Assert.True(Ajuda.Esperar(() => w.Titulo == "*bola - PaintDude"), w.Titulo);
                using (var d = w.Desenho()) Assert.Equal(new Size(900, 700), d.Size);
            }
        }

        [Fact] // Copiar texto lê o desenho e põe o texto na área de transferência.
        public void CopiaOTextoDoDesenho()
        {
            string escrito = Ajuda.Desenho("texto.png", 600, 120, g => g.DrawString("Olá, PaintDude!", new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 10, 30));
            using (var w = new Aberta(new[] { escrito }))
            {
                // Empties the clipboard text first, so leftover text from earlier cannot satisfy
                // the check.
                w.Na(() => Area.CopiarTexto(""));
                w.Clicar("copiarTexto");
                Assert.True(Ajuda.Esperar(() => w.Na(() => Clipboard.GetText()).Contains("PaintDude")), w.Aviso);
            }
        }

        [Fact] // Sem PrintDude avisa e diz notInstalled; com um antigo, outdated.
        public void PrintPedeOPrintDude()
        {
            using (var w = new Aberta())
            {
                // Pedir runs on the UI thread and shows a message box. The call goes through
                // Task.Run so this thread stays free to answer the box.
                var pedido = Task.Run(() => w.Na(() => LigacaoPrintDude.Pedir(w.Janela)));
                w.Responder(DialogResult.Cancel);
                Assert.Equal("notInstalled", pedido.Result);

                Directory.CreateDirectory(Path.GetDirectoryName(LigacaoPrintDude.Exe));
                // A file that exists at the PrintDude path but is not an executable is reported as
                // outdated.
                File.WriteAllText(LigacaoPrintDude.Exe, "não é um exe");
                try
                {
                    pedido = Task.Run(() => w.Na(() => LigacaoPrintDude.Pedir(w.Janela)));
                    w.Responder(DialogResult.Cancel);
                    Assert.Equal("outdated", pedido.Result);
                }
                finally { File.Delete(LigacaoPrintDude.Exe); }
            }
        }

        [Fact] // Remover fundo deixa a forma escura sobre fundo transparente.
        public void RemoveOFundo()
        {
            using (var w = new Aberta(new[] { Bola() }))
            {
                w.Clicar("removerFundo");
                // Background removal is slow; waits up to 240 seconds and reports the page's
                // notice on failure.
                Assert.True(Ajuda.Esperar(() => w.Titulo == "*bola - PaintDude", 240), w.Aviso);
                using (var d = w.Desenho())
                {
                    // Tolerant thresholds: a corner alpha under 40 counts as transparent, and a
                    // centre alpha over 215 counts as opaque.
                    Assert.True(d.GetPixel(10, 10).A < 40, "o canto ficou com alfa " + d.GetPixel(10, 10).A);
                    Assert.True(d.GetPixel(200, 150).A > 215, "o centro ficou com alfa " + d.GetPixel(200, 150).A);
                }
            }
        }

        [Fact] // Depois da atualização, o desenho guardado volta sem salvar e o título dá o aviso.
        public void DesenhoVoltaDepoisDaAtualizacao()
        {
            // Stores the picture as unsaved with version 1.0.1. Pegar deletes the stored files
            // when it reads them, so only the first window gets them.
            Restaurar.Guardar(File.ReadAllBytes(Bola()), "bola", true, "1.0.1");
            using (var w = new Aberta(atualizado: true))
                Assert.True(Ajuda.Esperar(() => w.Titulo.StartsWith("*bola - PaintDude  (") && w.Titulo.EndsWith(" 1.0.1)")), w.Titulo);

            // Se a página não dá a foto do desenho não salvo, a janela não reabre: o desenho fica.
            using (var w = new Aberta())
            {
                w.Avaliar("PaintDudeDesktop.open('x.png', PaintDudeDesktop.snapshot().data, { unsaved: true })");
                // Makes the page's snapshot throw, so the drawing cannot be stored before the
                // reopen.
                w.Avaliar("PaintDudeDesktop.snapshot = () => { throw new Error('falhou'); }");
                // PerguntarReabrir is private and is reached through reflection. It returns a Task
                // that finishes after the Yes answer.
                var reabrir = w.Na(() => (Task)typeof(Janela).GetMethod("PerguntarReabrir", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Janela, new object[] { "1.0.1" }));
                w.Responder(DialogResult.Yes);
                Assert.True(reabrir.Wait(TimeSpan.FromSeconds(30)));
                // The window stays open with the same unsaved drawing.
                Assert.Equal("*x - PaintDude", w.Titulo);
            }
        }

        [Fact] // O confirm() da página vira caixa da janela; endereço de fora não sai do editor.
        public void CaixasDaPaginaEEnderecosDeFora()
        {
            using (var w = new Aberta())
            {
                // confirm() blocks the page until the box is answered, so it runs on another task.
                var pergunta = Task.Run(() => w.Avaliar("confirm('Tudo bem?')"));
                w.Responder(DialogResult.OK);
                Assert.Equal(true, pergunta.Result);
                pergunta = Task.Run(() => w.Avaliar("confirm('Tudo bem?')"));
                w.Responder(DialogResult.Cancel);
                Assert.Equal(false, pergunta.Result);

                w.Avaliar("location.href = 'https://fora.example/'");
                System.Threading.Thread.Sleep(2000);
                // Two seconds after the attempt to navigate away, the page is still the editor.
                Assert.Equal("https://editor.paintdude.example/index.html", w.Avaliar("location.href"));
            }
        }

        [Fact] // Sem o navegador, a caixa semWebView, e a janela fecha.
        public void SemNavegadorAvisaEFecha()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Points PATH at an empty location so the browser cannot be found; the finally block
            // restores it even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", "/nada");
            try
            {
                // pronta is false because the page never loads and the title never arrives.
                using (var w = new Aberta(pronta: false))
                {
                    w.Responder(DialogResult.No);
                    Assert.True(Ajuda.Esperar(() => w.Janela.IsDisposed));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
