using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PaintDude
{
    // A atualização sozinha: o site diz a versão nova em paintdude/versao.txt (chave=valor, como o
    // config.txt); o .exe novo é baixado só do próprio site, por https, e conferido pelo SHA-256.
    internal static class Atualizador
    {
        public class Info
        {
            public string VersaoTexto, Endereco, Sha256;
        }

        // PAINTDUDE_SITE aponta para outro site (um de teste nesta máquina, por exemplo).
        private static string Site => (Environment.GetEnvironmentVariable("PAINTDUDE_SITE") ?? Config.Site).TrimEnd('/');

        public static async Task<Info> Verificar()
        {
            string texto;
            using (var cliente = new HttpClient()) texto = await cliente.GetStringAsync(Site + "/paintdude/versao.txt");
            var d = texto.Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            var info = new Info { VersaoTexto = d["versao"], Endereco = d["endereco"], Sha256 = d["sha256"] };
            return Version.Parse(info.VersaoTexto) > Version.Parse(Instalacao.VersaoTexto) ? info : null;
        }

        public static bool EnderecoAceito(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) && u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, new Uri(Site).Host, StringComparison.OrdinalIgnoreCase);
        }

        public static async Task<string> Baixar(Info info)
        {
            if (!EnderecoAceito(info.Endereco)) throw new InvalidOperationException("endereço recusado: " + info.Endereco);
            byte[] dados;
            using (var cliente = new HttpClient()) dados = await cliente.GetByteArrayAsync(info.Endereco);
            string hash;
            using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(dados).Select(b => b.ToString("x2")));
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("o arquivo baixado não confere (SHA-256)");
            string arquivo = Path.Combine(Path.GetTempPath(), "PaintDude-" + info.VersaoTexto + ".exe");
            File.WriteAllBytes(arquivo, dados);
            return arquivo;
        }

        // O instalado vai para o lado (Instalacao.Limpar o apaga na próxima vez) e o novo entra no lugar.
        public static void Aplicar(string arquivo)
        {
            File.Delete(Instalacao.ExeAntigo);
            File.Move(Instalacao.Exe, Instalacao.ExeAntigo);
            try { File.Copy(arquivo, Instalacao.Exe); }
            catch { File.Move(Instalacao.ExeAntigo, Instalacao.Exe); throw; }
            File.Delete(arquivo);
        }

        public static void AbrirNovo(string argumentos)
        {
            Process.Start(new ProcessStartInfo(Instalacao.Exe, argumentos) { UseShellExecute = false });
        }
    }
}
