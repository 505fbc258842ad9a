/*
 * Keeps settings as key=value lines in a text file under the install root, re-reading the whole
 * file on every lookup and rewriting it on every save. Errors while reading or writing are
 * swallowed, so a missing or unreadable file reads as empty and a failed save leaves things
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PaintDude
{
    // config.txt na pasta de instalação, uma chave=valor por linha.
    static class Config
    {
        public const string Site = "https://soltevik.example";
        public const string Pagina = "https://soltevik.example/paintdude/";

        static string Arquivo { get { return Path.Combine(Instalacao.Raiz, "config.txt"); } }

        static Dictionary<string, string> Ler()
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (var linha in File.ReadAllLines(Arquivo))
                {
                    int i = linha.IndexOf('=');
                    // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                    // Lines without a key are skipped, and a repeated key keeps its last value.
                    if (i > 0) d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                }
            }
            catch { }
            return d;
        }

        public static string Pegar(string chave, string padrao = null)
        {
            string v;
            return Ler().TryGetValue(chave, out v) ? v : padrao;
        }

        public static void Gravar(string chave, string valor)
        {
            try
            {
                var d = Ler();
                d[chave] = valor;
                Directory.CreateDirectory(Instalacao.Raiz);
                // Rewrites every key, so lines without '=' are dropped.
                File.WriteAllLines(Arquivo, d.Select(p => p.Key + "=" + p.Value));
            }
            catch { }
        }

        public static bool AtualizarSozinho
        {
            // A missing key defaults to on, and anything other than "0" also reads as on.
            get { return Pegar("atualizarSozinho", "1") != "0"; }
            set { Gravar("atualizarSozinho", value ? "1" : "0"); }
        }
    }
}
