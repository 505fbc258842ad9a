// Substituto do PrintDude, o app de print da SolteVik (outro programa, que não se tem aqui).
// Aberto com --capturar-para-paintdude, tira o print da tela inteira, grava em
// %LOCALAPPDATA%\PrintDude\paintdude\PrintDude-para-PaintDude-<hora>.png e dá o sinal
// PaintDude.PrintPronta.v1. No Mono o evento com nome só vale dentro do processo: o sinal não chega.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class PrintDude
{
    static void Main(string[] args)
    {
        if (!args.Contains("--capturar-para-paintdude")) return;
        string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrintDude", "paintdude");
        Directory.CreateDirectory(pasta);
        Rectangle tela = Screen.PrimaryScreen.Bounds;
        using (var print = new Bitmap(tela.Width, tela.Height))
        {
            using (var g = Graphics.FromImage(print)) g.CopyFromScreen(tela.Location, Point.Empty, tela.Size);
            print.Save(Path.Combine(pasta, "PrintDude-para-PaintDude-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png"), ImageFormat.Png);
        }
        try { using (var pronta = new EventWaitHandle(false, EventResetMode.AutoReset, "PaintDude.PrintPronta.v1")) pronta.Set(); }
        catch (Exception) { }
    }
}
