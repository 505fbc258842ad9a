using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using SdPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace PaintDude
{
    // O Leitor de Texto do Windows 10 e 11: motor do programa, os idiomas instalados, e a conversão do que ele viu em texto lido na ordem certa.
    internal static class LerTexto
    {
        /// <summary>
        /// Held during the whole reading, so only one reading runs at a time.
        /// </summary>
        private static readonly object trava = new object();
        /// <summary>
        /// Typed as object so the field itself doesn't refer to a WinRT type.
        /// </summary>
        private static object motor; // OcrEngine

        // Quando pedem outra versão de System.Runtime.WindowsRuntime, entrega a 4.0.0.0.
        static LerTexto()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (!e.Name.StartsWith("System.Runtime.WindowsRuntime,", StringComparison.OrdinalIgnoreCase) || e.Name.Contains("Version=4.0.0.0")) return null;
                try { return Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); }
                catch { return null; }
            };
        }

        /// <summary>
        /// O que está escrito no print, a partir dos bytes da imagem.
        /// Há uma leitura de cada vez.
        ///
        /// Erro é LerTexto.Erro com o código:
        ///   "invalidImage" — bytes que não viram imagem.
        ///   "noLanguage"   — o Leitor de Texto do Windows não tem nenhum idioma instalado.
        ///   "unsupported"  — o WinRT não está disponível nesta máquina.
        ///   "timeout"      — o Leitor de Texto não respondeu.
        /// </summary>
        public static string Texto(byte[] dados)
        {
            Bitmap img;
            // The stream is not disposed here; a GDI+ Bitmap built from a stream reads from it
            // while it lives.
            try { img = new Bitmap(new MemoryStream(dados)); }
            catch { throw new Erro("invalidImage"); }
            using (img)
            {
                if (img.Width < 1 || img.Height < 1) throw new Erro("invalidImage");
                // Up to 2000 px on the longest side, the image is read at double size, so 800x600
                // becomes 1600x1200. Larger images are read at their own size.
                double fator = Math.Max(img.Width, img.Height) <= 2000 ? 2 : 1;
                // WinRT load failures become "unsupported" and TimeoutException becomes "timeout".
                // An Erro thrown inside, such as "noLanguage", passes through unchanged.
                try
                {
                    lock (trava) return Juntar(Pedacos(LerWinRT(img, fator)));
                }
                catch (Exception e) when (e is TypeLoadException || e is FileNotFoundException || e is FileLoadException || e is COMException || e is NotSupportedException || e is InvalidCastException || e is TypeInitializationException) { throw new Erro("unsupported"); }
                catch (TimeoutException) { throw new Erro("timeout"); }
            }
        }

        // NoInlining: os tipos do WinRT só são carregados quando este método roda, e a falha cai no catch de Texto.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<List<Pedaco>> LerWinRT(Bitmap img, double fatorPedido)
        {
            var motorAtual = Motor() as OcrEngine;
            if (motorAtual == null) throw new Erro("noLanguage");

            // O motor não aceita imagem maior que esta: encolhe antes, e as caixas voltam na escala do original.
            double teto = OcrEngine.MaxImageDimension;
            // The factor never exceeds the one asked for, and it keeps both sides within teto. If
            // doubling a 2000 px side would pass teto, the factor drops to teto/2000.
            double fator = Math.Min(fatorPedido, Math.Min(teto / img.Width, teto / img.Height));
            // At least 1 px, so rounding never yields an empty bitmap.
            int w = Math.Max(1, (int)Math.Round(img.Width * fator)), h = Math.Max(1, (int)Math.Round(img.Height * fator));

            byte[] bgra;
            using (var quadro = new Bitmap(w, h, SdPixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(quadro))
                {
                    g.Clear(Color.White); // transparente quebra a leitura
                    // At the same size, nearest neighbor copies pixels without blur. When
                    // resizing, bicubic is used.
                    g.InterpolationMode = (w == img.Width && h == img.Height) ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(img, new Rectangle(0, 0, w, h), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                }
                var bits = quadro.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, SdPixelFormat.Format32bppArgb);
                try
                {
                    // Rows are packed at exactly w*4 bytes, the layout CreateCopyFromBuffer
                    // expects for Bgra8 at width w. Format32bppArgb already stores bytes as B, G,
                    // R, A.
                    bgra = new byte[w * h * 4];
                    for (int y = 0; y < h; y++) Marshal.Copy(bits.Scan0 + y * bits.Stride, bgra, y * w * 4, w * 4); // Stride pode vir com folga: copia linha por linha
                }
                finally { quadro.UnlockBits(bits); }
            }

            var linhas = new List<List<Pedaco>>();
            using (var escritor = new DataWriter())
            {
                escritor.WriteBytes(bgra);
                // Drawn over opaque white, every pixel has alpha 255, so Premultiplied and
                // straight alpha are the same data here.
                using (var bmp = SoftwareBitmap.CreateCopyFromBuffer(escritor.DetachBuffer(), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied))
                {
                    var resultado = Esperar(motorAtual.RecognizeAsync(bmp));
                    // Boxes are divided back to the original scale. If an 800 px wide image was
                    // read at 1600, ex is 2 and a box at X 100 maps to 50.
                    double ex = (double)w / img.Width, ey = (double)h / img.Height;
                    foreach (var linha in resultado.Lines)
                    {
                        var pedacos = new List<Pedaco>();
                        foreach (var palavra in linha.Words) { var r = palavra.BoundingRect; pedacos.Add(new Pedaco(palavra.Text, new RectangleF((float)(r.X / ex), (float)(r.Y / ey), (float)(r.Width / ex), (float)(r.Height / ey)))); }
                        if (pedacos.Count > 0) linhas.Add(pedacos);
                    }
                }
            }
            return linhas;
        }

        // O idioma manda mais que a ordem da lista: pt-BR primeiro, depois outro português, depois os idiomas do usuário, e por fim o primeiro disponível.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object Motor()
        {
            // Only a created engine is cached. When none exists, motor stays null and the search
            // runs again on the next call.
            if (motor != null) return motor;
            OcrEngine motorAtual = null;
            Language portugues = null, primeiro = null;
            foreach (Language idioma in OcrEngine.AvailableRecognizerLanguages)
            {
                string tag = idioma.LanguageTag ?? "";
                if (tag.Equals("pt-BR", StringComparison.OrdinalIgnoreCase))
                {
                    // If the pt-BR engine can't be created, the loop goes on and the fallbacks
                    // below still apply.
                    motorAtual = OcrEngine.TryCreateFromLanguage(idioma);
                    if (motorAtual != null) break;
                }
                else if (portugues == null && tag.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) portugues = idioma;
                if (primeiro == null) primeiro = idioma;
            }
            if (motorAtual == null && portugues != null) motorAtual = OcrEngine.TryCreateFromLanguage(portugues);
            if (motorAtual == null) motorAtual = OcrEngine.TryCreateFromUserProfileLanguages();
            if (motorAtual == null && primeiro != null) motorAtual = OcrEngine.TryCreateFromLanguage(primeiro);
            motor = motorAtual;
            return motor;
        }

        /// <summary>Em qual idioma o reconhecedor lê; null quando não há nenhum.</summary>
        public static string Lingua
        {
            // Any failure, including WinRT being unavailable, gives null.
            get { try { Motor(); return LinguaWinRT(); } catch { return null; } }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LinguaWinRT() => (motor as OcrEngine)?.RecognizerLanguage?.LanguageTag;

        private static T Esperar<T>(IAsyncOperation<T> op)
        {
            using (var fim = new ManualResetEventSlim(false))
            {
                op.Completed = (o, s) =>
                {
                    // Se a leitura estourou o tempo e o código abandonou a espera, pode ser que este aviso chegue depois de o evento já estar descartado.
                    try { fim.Set(); } catch (ObjectDisposedException) { }
                };
                // The wait happens only while the operation is still Started. If it already
                // finished, this goes straight on. After 45 s the operation is cancelled and
                // TimeoutException is thrown.
                if (op.Status == AsyncStatus.Started && !fim.Wait(TimeSpan.FromSeconds(45))) { op.Cancel(); throw new TimeoutException("o leitor de texto não respondeu"); }
                if (op.Status == AsyncStatus.Error) throw op.ErrorCode ?? new COMException("o leitor de texto falhou");
                // A cancelled operation ends here. Texto doesn't map OperationCanceledException to
                // an Erro code.
                if (op.Status != AsyncStatus.Completed) throw new OperationCanceledException();
                return op.GetResults();
            }
        }

        /// <summary>Separa colunas que correm lado a lado mas não são a mesma frase: o que está perto é frase, o que está longe é outra coluna.</summary>
        public static List<Pedaco> Pedacos(List<List<Pedaco>> linhas)
        {
            var pedacos = new List<Pedaco>();
            foreach (List<Pedaco> linha in linhas)
            {
                var ps = linha.Where(p => !string.IsNullOrWhiteSpace(p.Texto)).OrderBy(p => p.Caixa.Left).ToList();
                if (ps.Count == 0) continue;
                var alturas = ps.Select(p => p.Caixa.Height).OrderBy(h => h).ToList();
                // Median height, taking the upper middle for an even count. For heights 10, 12 and
                // 30 it is 12, so a gap over 24 starts a new piece.
                float altura = alturas[alturas.Count / 2];
                var frase = new StringBuilder(ps[0].Texto.Trim());
                RectangleF caixa = ps[0].Caixa;
                for (int i = 1; i < ps.Count; i++)
                {
                    // The gap is measured from the previous word's right edge, after sorting left
                    // to right.
                    if (ps[i].Caixa.Left - ps[i - 1].Caixa.Right > 2f * altura)
                    {
                        pedacos.Add(new Pedaco(frase.ToString(), caixa)); // o que veio antes é tudo uma coluna; o que vem depois é outra
                        frase.Clear(); frase.Append(ps[i].Texto.Trim());
                        caixa = ps[i].Caixa;
                    }
                    else
                    {
                        frase.Append(' ').Append(ps[i].Texto.Trim());
                        caixa = RectangleF.Union(caixa, ps[i].Caixa);
                    }
                }
                pedacos.Add(new Pedaco(frase.ToString(), caixa));
            }
            return pedacos;
        }

        // Um pedaço de texto e onde ele está na imagem, em coordenadas da imagem original.
        public struct Pedaco
        {
            public string Texto;
            public RectangleF Caixa;
            public Pedaco(string t, RectangleF c) { Texto = t; Caixa = c; }
        }

        // Junta os pedaços em linhas, de cima pra baixo e da esquerda pra direita: coluna distante vira tab, linha distante ganha uma linha em branco.
        public static string Juntar(IEnumerable<Pedaco> pedacos)
        {
            var linhas = new List<(RectangleF caixa, List<Pedaco> itens)>();
            // Ordered by vertical center, so each piece meets the rows above it first.
            foreach (Pedaco p in pedacos.OrderBy(p => p.Caixa.Top + p.Caixa.Height / 2))
            {
                // A piece joins a row when their vertical overlap exceeds half the smaller height.
                // Boxes spanning 0–20 and 12–30 overlap by 8, which is under 9, so they stay
                // separate. The last matching row wins.
                int i = linhas.FindLastIndex(l => Math.Min(l.caixa.Bottom, p.Caixa.Bottom) - Math.Max(l.caixa.Top, p.Caixa.Top) > 0.5f * Math.Min(l.caixa.Height, p.Caixa.Height));
                if (i >= 0) { linhas[i].itens.Add(p); linhas[i] = (RectangleF.Union(linhas[i].caixa, p.Caixa), linhas[i].itens); }
                else linhas.Add((p.Caixa, new List<Pedaco> { p }));
            }
            var saida = new StringBuilder();
            // alturaAnterior is read only once anterior has a value, so its starting 0 is never
            // used.
            float? anterior = null, alturaAnterior = 0;
            foreach (var l in linhas.OrderBy((l) => l.caixa.Top))
            {
                var ps = l.itens.OrderBy((x) => x.Caixa.Left).ToList();
                var alturas = ps.Select((x) => x.Caixa.Height).OrderBy(h => h).ToList();
                float altura = alturas[alturas.Count / 2];
                var linha = new StringBuilder();
                float? esquerda = null;
                foreach (Pedaco x in ps)
                {
                    if (esquerda != null) linha.Append(x.Caixa.Left - esquerda.Value > 2f * altura ? "\t" : " ");
                    linha.Append(x.Texto);
                    esquerda = x.Caixa.Right;
                }
                // A gap above 0.9 times the larger median height adds a blank line. With heights
                // of 20, a gap of 19 gives "\n\n" and a gap of 17 gives "\n".
                if (anterior != null) saida.Append(l.caixa.Top - anterior.Value > 0.9f * Math.Max(altura, alturaAnterior.Value) ? "\n\n" : "\n");
                saida.Append(linha);
                anterior = l.caixa.Bottom; alturaAnterior = altura;
            }
            return saida.ToString();
        }

        /// <summary>
        /// The code travels as the exception Message.
        /// </summary>
        public class Erro : Exception { public Erro(string codigo) : base(codigo) { } }
    }

    /// <summary>A ligação com o PrintDude.exe, que tira o print e entrega na pasta combinada.</summary>
    internal static class LigacaoPrintDude
    {
        /// <summary>Os mesmos nomes que o PrintDude usa.</summary>
        public const string EventoPedido = "PrintDude.CapturarParaPaintDude.v2",
            EventoPronta = "PaintDude.PrintPronta.v1",
            Prefixo = "PrintDude-para-PaintDude-";

        /// <summary>A versão mínima do PrintDude que atende a estes eventos.</summary>
        private static readonly Version Minima = new Version(1, 9, 0);

        /// <summary>
        /// A new request disposes the previous wait, so only the latest one delivers a print.
        /// </summary>
        private static EventWaitHandle esperando; // a espera em andamento pela print pronta

        private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string Exe => Path.Combine(Local, "PrintDude", "app", "PrintDude.exe");
        public static string Pasta => Path.Combine(Local, "PrintDude", "paintdude");

        /// <summary>Pede o print: "notInstalled", "outdated" (versão antiga), "failed" (não abriu) ou "started". A versão é lida do exe, na hora do pedido.</summary>
        public static string Pedir(Janela janela)
        {
            if (!File.Exists(Exe))
            {
                if (MessageBox.Show(janela, Textos.T("semPrintDude"), "PaintDude", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    Abrir("https://exemplo.example/printdude");
                return "notInstalled";
            }
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(Exe);
            Version v;
            // A missing or unreadable FileVersion leaves v null, which counts as outdated.
            Version.TryParse(fv.FileVersion, out v);
            // Sem o terceiro número, Build vem -1: conta como 0.
            if (v == null || new Version(v.Major, v.Minor, Math.Max(0, v.Build)) < Minima)
            {
                try { Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false }); } catch { }
                if (MessageBox.Show(janela, Textos.T("printDudeAntigo"), "PaintDude", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    Abrir("https://exemplo.example/printdude");
                return "outdated";
            }
            DateTime desde = DateTime.Now;
            // The named event is created before PrintDude is asked, so a quick signal isn't lost.
            Esperar(janela, desde);
            EventWaitHandle pedido;
            // If the request event exists, PrintDude is already running and only needs the signal.
            if (EventWaitHandle.TryOpenExisting(EventoPedido, out pedido)) // PrintDude já aberto: só acorda
            {
                using (pedido) pedido.Set();
                return "started";
            }
            try { Process.Start(new ProcessStartInfo(Exe, "--capturar-para-paintdude") { UseShellExecute = false }); }
            catch { return "failed"; }
            return "started";
        }

        /// <summary>Espera em segundo plano o sinal de print pronta; só uma espera por vez.</summary>
        private static void Esperar(Janela janela, DateTime desde)
        {
            esperando?.Dispose();
            EventWaitHandle sinal = new EventWaitHandle(false, EventResetMode.AutoReset, EventoPronta);
            esperando = sinal;
            // This thread disposes the event only if it is still the current wait. A newer Esperar
            // has already disposed an older one, and the resulting exception is swallowed.
            new Thread(() =>
            {
                try
                {
                    if (!sinal.WaitOne(TimeSpan.FromMinutes(10))) return; // sem sinal em 10 minutos, desiste
                    string arquivo = MaisNova(desde);
                    if (arquivo != null && !janela.IsDisposed) janela.BeginInvoke((Action)(() => janela.InserirPrint(arquivo)));
                }
                catch { }
                finally { if (ReferenceEquals(esperando, sinal)) { esperando = null; sinal.Dispose(); } }
            }) { IsBackground = true }.Start();
        }

        /// <summary>O print mais novo entregue a partir de desde, com dois segundos de folga.</summary>
        public static string MaisNova(DateTime desde)
        {
            // Files written up to two seconds before the request still count. The newest one wins.
            try { return new DirectoryInfo(Pasta).GetFiles(Prefixo + "*.png").Where(f => f.LastWriteTime >= desde.AddSeconds(-2)).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName; }
            catch { return null; }
        }

        private static void Abrir(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
    }
}
