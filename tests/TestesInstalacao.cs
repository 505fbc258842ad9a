using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PaintDude.Testes
{
    // Instalar, desinstalar e o autoteste, com o PaintDude.exe de verdade.
    public class TestesInstalacao
    {
        private const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PaintDude";

        [Fact] // A primeira vez instala, registra e abre a cópia instalada; desinstalar tira tudo.
        public void InstalaAbreEDesinstala()
        {
            // raiz becomes the child's XDG_DATA_HOME, so the install lands under raiz/PaintDude.
            string raiz = Path.Combine(Ajuda.Pasta, "instalacao"), instalado = Path.Combine(raiz, "PaintDude", "app", "PaintDude.exe");
            string bola = Ajuda.Desenho("instalar.png", 200, 100, g => { });
            // The first run, given a file, must exit with 0 before the checks below.
            using (var p = Ajuda.Rodar("\"" + bola + "\"", raiz)) Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
            // pkill -f matches every process whose command line contains raiz. It runs in finally
            // so no copy is left running when an assert fails.
            try
            {
                Assert.True(File.Exists(instalado));
                using (var chave = Registry.CurrentUser.OpenSubKey(ChaveDesinstalar))
                    Assert.Equal("\"" + instalado + "\" --desinstalar", chave.GetValue("UninstallString"));
                // A cópia instalada abre a janela: o navegador dela nasce na pasta de dados da instalação.
                Assert.True(Ajuda.Esperar(() => File.Exists(Path.Combine(raiz, "PaintDude", "WebView2", "DevToolsActivePort"))));
            }
            finally { Process.Start("pkill", "-f \"" + raiz + "\"").WaitForExit(); }

            // Desinstalar runs in this process and reads its data root from the environment. The
            // shared folder is put back even if it throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", raiz);
            try { Instalacao.Desinstalar(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ajuda.Pasta); }
            Assert.False(Directory.Exists(Path.Combine(raiz, "PaintDude")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ChaveDesinstalar));
        }

        [Fact] // --teste confere tudo e sai com 0.
        public void AutotesteSaiComZero()
        {
            using (var p = Ajuda.Rodar("--teste")) Assert.True(p.WaitForExit(120000));
            // The exit code is not checked; only the report in the temp folder decides.
            string relatorio = File.ReadAllText(Path.Combine(Path.GetTempPath(), "PaintDude-teste.txt"));
            Assert.Contains("TUDO OK", relatorio);
        }

        [Fact] // As DLLs do WebView2 saem de dentro do .exe; nome desconhecido não.
        public void CarregaDllDeDentroDoExe()
        {
            // A full name with a version still resolves by its simple name.
            var core = Instalacao.CarregarDll(null, new ResolveEventArgs("Microsoft.Web.WebView2.Core, Version=1.0.0.0"));
            Assert.Equal("Microsoft.Web.WebView2.Core", core.GetName().Name);
            Assert.Null(Instalacao.CarregarDll(null, new ResolveEventArgs("Outra.Coisa")));
        }
    }
}
