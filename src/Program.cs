/*
 * Hooks the assembly resolver first, then acts on the command-line flags. "--teste" returns the
 * test result, and "--desinstalar" asks before uninstalling. Otherwise, a copy that is not
 * RodandoInstalado calls Instalacao.InstalarEAbrir and exits if that returns true. The installed
 * copy runs Limpar and Registrar, then opens the window with the non-flag arguments.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PaintDude
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += Instalacao.CarregarDll;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Contains("--teste")) return Teste.Rodar();
            if (args.Contains("--desinstalar"))
            {
                if (MessageBox.Show(Textos.T("desinstalarPergunta"), "PaintDude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Instalacao.Desinstalar();
                    MessageBox.Show(Textos.T("desinstalado"), "PaintDude");
                }
                return 0;
            }
            string[] arquivos = args.Where(a => !a.StartsWith("--")).ToArray();
            // "--sem-instalar" skips the InstalarEAbrir attempt, so an uninstalled copy runs in
            // place.
            if (!Instalacao.RodandoInstalado && !args.Contains("--sem-instalar") && Instalacao.InstalarEAbrir(arquivos)) return 0;
            if (Instalacao.RodandoInstalado)
            {
                Instalacao.Limpar();
                Instalacao.Registrar();
            }
            Rodar(arquivos, args.Contains("--atualizado"));
            return 0;
        }

        // Separado pra que os tipos de Janela só sejam carregados depois de o AssemblyResolve estar ligado.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Rodar(string[] arquivos, bool atualizado)
        {
            Application.Run(new Janela(arquivos, atualizado));
        }
    }
}
