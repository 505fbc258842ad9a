using System;
using System.IO;

namespace PaintDude
{
    // O desenho aberto atravessa a atualização: guardado em Raiz antes de reabrir, devolvido uma vez só.
    internal static class Restaurar
    {
        private static string Imagem => Path.Combine(Instalacao.Raiz, "restaurar.png");
        private static string Dados => Path.Combine(Instalacao.Raiz, "restaurar.txt");

        public static void Guardar(byte[] png, string nome, bool naoSalvo, string versao)
        {
            Directory.CreateDirectory(Instalacao.Raiz);
            File.WriteAllBytes(Imagem, png);
            File.WriteAllLines(Dados, new[] { nome ?? "", naoSalvo ? "1" : "0", versao ?? "" });
        }

        // (png, nome, não salvo, versão), ou null quando não há nada guardado.
        public static Tuple<byte[], string, bool, string> Pegar()
        {
            try
            {
                if (!File.Exists(Imagem) || !File.Exists(Dados)) return null;
                string[] linhas = File.ReadAllLines(Dados);
                return Tuple.Create(File.ReadAllBytes(Imagem), linhas[0], linhas[1] == "1", linhas[2]);
            }
            catch { return null; }
            finally
            {
                try { File.Delete(Imagem); File.Delete(Dados); } catch { }
            }
        }
    }
}
