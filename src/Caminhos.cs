/*
 * Keeps recently opened files as full paths in one '|'-joined "caminhos" config value. Lembrar
 * moves a path to the front. Conhecido checks whether a path is in the list. Both compare paths
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PaintDude
{
    // Os caminhos dos arquivos abertos, guardados na configuração: o mais recente primeiro, no máximo 100.
    internal static class Caminhos
    {
        private static List<string> Lista() => (Config.Pegar("caminhos", null) ?? "").Split('|').Where(x => x.Length > 0).ToList();

        public static void Lembrar(string caminho)
        {
            string n = Path.GetFullPath(caminho);
            List<string> l = Lista();
            // Removing case-insensitive matches before inserting keeps each path once. For
            // example, remembering C:\A.png with the list c:\a.png|D:\b.png gives
            // C:\A.png|D:\b.png.
            l.RemoveAll(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
            l.Insert(0, n);
            Config.Gravar("caminhos", string.Join("|", l.Take(100)));
        }

        public static bool Conhecido(string caminho)
        {
            try { string n = Path.GetFullPath(caminho); return Lista().Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }
    }
}
