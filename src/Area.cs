using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PaintDude
{
    // A área de transferência: copiar texto e imagem, e ler uma imagem colada.
    internal static class Area
    {
        // Texto com quebras de linha do Windows; texto vazio limpa a área.
        public static bool CopiarTexto(string texto)
        {
            // Normalize to "\n" first, then to "\r\n", so pairs that are already "\r\n" don't turn
            // into "\r\r\n". For example, "a\r\nb\nc" becomes "a\r\nb\r\nc".
            texto = (texto ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Up to five tries, 100 ms apart, which is about half a second before giving up with
            // false.
            for (int tentativa = 0; tentativa < 5; tentativa++)
            {
                try { if (texto.Length == 0) Clipboard.Clear(); else Clipboard.SetText(texto, TextDataFormat.UnicodeText); return true; }
                catch (ExternalException) { Thread.Sleep(100); } // outro programa está com a área de transferência aberta.
            }
            return false;
        }

        // O PNG vai junto pra quem aceita esse formato; o bitmap comum serve pro resto.
        public static bool Copiar(byte[] png)
        {
            var dados = new DataObject();
            dados.SetData("PNG", false, new MemoryStream(png));
            // The copy in new Bitmap lets the image outlive the stream and img, which are disposed
            // right after.
            using (var ms = new MemoryStream(png)) using (var img = Image.FromStream(ms)) dados.SetImage(new Bitmap(img));
            for (int tentativa = 0; tentativa < 5; tentativa++)
            {
                // true keeps the data on the clipboard after the program exits.
                try { Clipboard.SetDataObject(dados, true); return true; }
                catch (ExternalException) { Thread.Sleep(100); } // outro programa está com a área de transferência aberta.
            }
            return false;
        }

        public static byte[] LerPng()
        {
            try
            {
                // The raw PNG is tried first, then copied files, then the plain bitmap.
                if (Clipboard.ContainsData("PNG") && Clipboard.GetData("PNG") is MemoryStream ms) return ms.ToArray();

                // Arquivos copiados vêm como lista de arquivos.
                if (Clipboard.ContainsFileDropList())
                {
                    foreach (string f in Clipboard.GetFileDropList())
                    {
                        // Only the first file with a known extension is used; the rest of the list
                        // is ignored.
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".png") return File.ReadAllBytes(f);
                        if (new[] { ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" }.Contains(ext))
                            using (var img = Image.FromFile(f)) return EmPng(img);
                    }
                }

                if (Clipboard.ContainsImage())
                    using (var img = Clipboard.GetImage()) return img == null ? null : EmPng(img);
            }
            catch { }
            // null means nothing usable was found or reading failed, unreadable files included.
            return null;
        }

        private static byte[] EmPng(Image img) { using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return ms.ToArray(); } }
    }
}
