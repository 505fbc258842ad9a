// Substituto do OCR do Windows (Windows.Media.Ocr e os tipos do WinRT que o LerTexto usa),
// só com os membros que o PaintDude chama. Fora do Windows não há WinRT: a leitura é
// repassada ao tesseract-ocr do Debian (a saída TSV dele dá as palavras e as caixas).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> operacao, AsyncStatus status);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        T GetResults();
    }

    public struct Rect
    {
        public double X, Y, Width, Height;
        public Rect(double x, double y, double largura, double altura) { X = x; Y = y; Width = largura; Height = altura; }
    }

    // Uma operação que roda em segundo plano numa Task e avisa Completed ao terminar.
    internal class Operacao<T> : IAsyncOperation<T>
    {
        private readonly Task<T> tarefa;
        private readonly object trava = new object();
        private AsyncOperationCompletedHandler<T> completed;
        private bool cancelada;

        public Operacao(Func<T> trabalho)
        {
            tarefa = Task.Run(trabalho);
            tarefa.ContinueWith(t => Avisar());
        }

        private void Avisar()
        {
            AsyncOperationCompletedHandler<T> h;
            lock (trava) h = completed;
            h?.Invoke(this, Status);
        }

        // Como no WinRT: quem liga o aviso depois do fim é avisado na hora.
        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            set { lock (trava) completed = value; if (tarefa.IsCompleted) Avisar(); }
        }

        public AsyncStatus Status => cancelada ? AsyncStatus.Canceled : !tarefa.IsCompleted ? AsyncStatus.Started
            : tarefa.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;

        public Exception ErrorCode => tarefa.Exception?.InnerException;

        /// <summary>
        /// Cancel only sets a flag, so the tesseract run keeps going and Completed still fires,
        /// reporting Canceled; in WinRT, Cancel asks the operation itself to stop.
        /// </summary>
        public void Cancel() { cancelada = true; }

        /// <summary>
        /// GetResults blocks until the task ends and wraps a failure in AggregateException, unlike
        /// WinRT, where calling it before the operation has completed is an error.
        /// </summary>
        public T GetResults() { return tarefa.Result; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        /// <summary>
        /// Any string is accepted as a tag here, unlike WinRT's Language, which throws on a tag
        /// that is not valid BCP-47.
        /// </summary>
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal class Buffer : IBuffer { public byte[] Bytes; }

    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream dados = new MemoryStream();
        public void WriteBytes(byte[] valor) { dados.Write(valor, 0, valor.Length); }
        public IBuffer DetachBuffer() { var b = new Buffer { Bytes = dados.ToArray() }; dados.SetLength(0); return b; }
        public void Dispose() { dados.Dispose(); }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal Bitmap Imagem;

        /// <summary>
        /// The format and alpha arguments are ignored: the copy is always 32-bit premultiplied
        /// ARGB, and each row of width × 4 bytes is copied to its own stride. WinRT creates the
        /// bitmap in the format it is given.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            byte[] bgra = ((Windows.Storage.Streams.Buffer)source).Bytes;
            if (bgra.Length < width * height * 4) throw new ArgumentException("buffer menor que a imagem");
            var imagem = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            var trava = imagem.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            for (int y = 0; y < height; y++) Marshal.Copy(bgra, y * width * 4, trava.Scan0 + y * trava.Stride, width * 4);
            imagem.UnlockBits(trava);
            return new SoftwareBitmap { Imagem = imagem };
        }

        public void Dispose() { Imagem?.Dispose(); }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }
        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; internal set; }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        private readonly string codigo; // o idioma do tesseract: por, eng…

        private OcrEngine(string codigo, Language idioma) { this.codigo = codigo; RecognizerLanguage = idioma; }

        public Language RecognizerLanguage { get; }

        public static uint MaxImageDimension => 10000;

        // Os idiomas que o tesseract tem, com a etiqueta BCP-47 achada pelo nome de três letras;
        // perguntados ao tesseract uma vez só.
        private static readonly Lazy<Dictionary<string, Language>> idiomas = new Lazy<Dictionary<string, Language>>(Idiomas);

        private static Dictionary<string, Language> Idiomas()
        {
            var saida = Rodar("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0);
            var culturas = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            var d = new Dictionary<string, Language>();
            foreach (string c in saida)
            {
                var cultura = culturas.FirstOrDefault(x => x.ThreeLetterISOLanguageName == c && x.Name.Length > 0);
                if (cultura != null && !d.ContainsKey(c)) d[c] = new Language(cultura.Name);
            }
            return d;
        }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages => idiomas.Value.Values.ToList();

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var par = idiomas.Value.FirstOrDefault(p => string.Equals(p.Value.LanguageTag, language?.LanguageTag, StringComparison.OrdinalIgnoreCase)
                || (language?.LanguageTag ?? "").StartsWith(p.Value.LanguageTag + "-", StringComparison.OrdinalIgnoreCase));
            return par.Key == null ? null : new OcrEngine(par.Key, par.Value);
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            string arquivo = Path.Combine(Path.GetTempPath(), "paintdude-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            bitmap.Imagem.Save(arquivo, ImageFormat.Png);
            return new Operacao<OcrResult>(() =>
            {
                try { return Ler(Rodar("\"" + arquivo + "\" stdout -l " + codigo + " tsv")); }
                finally { File.Delete(arquivo); }
            });
        }

        // TSV do tesseract: nível 5 é palavra; bloco, parágrafo e linha dizem a linha dela.
        private static OcrResult Ler(string tsv)
        {
            var linhas = new List<OcrLine>();
            var atual = new List<OcrWord>();
            string chave = null;
            foreach (string l in tsv.Split('\n').Skip(1))
            {
                string[] c = l.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                string estaLinha = c[2] + "." + c[3] + "." + c[4];
                if (estaLinha != chave && atual.Count > 0) { linhas.Add(new OcrLine { Words = atual }); atual = new List<OcrWord>(); }
                chave = estaLinha;
                atual.Add(new OcrWord { Text = c[11], BoundingRect = new Rect(double.Parse(c[6]), double.Parse(c[7]), double.Parse(c[8]), double.Parse(c[9])) });
            }
            if (atual.Count > 0) linhas.Add(new OcrLine { Words = atual });
            return new OcrResult { Lines = linhas };
        }

        private static string Rodar(string argumentos)
        {
            var info = new ProcessStartInfo("tesseract", argumentos)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (var p = Process.Start(info))
            {
                var erro = p.StandardError.ReadToEndAsync();
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new COMException("tesseract: " + erro.Result.Trim());
                return saida;
            }
        }
    }
}
