using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PaintDude
{
    // A instalação por usuário: o programa se copia para %LOCALAPPDATA%\PaintDude\app, se registra
    // (desinstalar e "Abrir com") e tira do .exe as peças que o editor usa.
    internal static class Instalacao
    {
        private const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PaintDude";
        private const string ChaveAbrirCom = @"Software\Classes\Applications\PaintDude.exe";

        private static readonly Assembly Este = typeof(Instalacao).Assembly;
        private static readonly Dictionary<string, Assembly> carregadas = new Dictionary<string, Assembly>();

        public static string Raiz => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PaintDude");

        // O programa instalado, e onde uma atualização põe o antigo de lado.
        public static string Exe => Path.Combine(Raiz, "app", "PaintDude.exe");
        public static string ExeAntigo => Exe + ".antigo";

        public static string VersaoTexto => Este.GetName().Version.ToString(3);

        private static string Atalho => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PaintDude.lnk");

        // As DLLs do WebView2 moram dentro do .exe (dll/…).
        public static Assembly CarregarDll(object sender, ResolveEventArgs e)
        {
            string nome = new AssemblyName(e.Name).Name;
            lock (carregadas)
            {
                if (carregadas.TryGetValue(nome, out Assembly pronta)) return pronta;
                using (var peca = Este.GetManifestResourceStream("dll/" + nome + ".dll"))
                {
                    if (peca == null) return null;
                    var ms = new MemoryStream();
                    peca.CopyTo(ms);
                    return carregadas[nome] = Assembly.Load(ms.ToArray());
                }
            }
        }

        // Tira as peças do .exe para Raiz\pecas\<versão>: o editor (web) e o carregador do WebView2
        // da arquitetura deste processo. Devolve (pasta do editor, pasta do carregador).
        public static Tuple<string, string> ExtrairPecas()
        {
            string pasta = Path.Combine(Raiz, "pecas", VersaoTexto);
            string arquitetura = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "ARM64" ? "arm64"
                : Environment.Is64BitProcess ? "x64" : "x86";
            string web = Path.Combine(pasta, "web"), carregador = Path.Combine(pasta, "native", arquitetura);
            foreach (string nome in Este.GetManifestResourceNames())
            {
                string n = nome.Replace('\\', '/');
                string destino = n.StartsWith("web/") ? Path.Combine(web, n.Substring(4).Replace('/', Path.DirectorySeparatorChar))
                    : n == "native/" + arquitetura + "/WebView2Loader.dll" ? Path.Combine(carregador, "WebView2Loader.dll") : null;
                if (destino == null) continue;
                using (var peca = Este.GetManifestResourceStream(nome))
                {
                    if (File.Exists(destino) && new FileInfo(destino).Length == peca.Length) continue; // já está lá
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    using (var arquivo = File.Create(destino)) peca.CopyTo(arquivo);
                }
            }
            return Tuple.Create(web, carregador);
        }

        public static bool RodandoInstalado => string.Equals(Path.GetFullPath(Este.Location), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

        // Copia este .exe para Raiz\app quando o instalado falta ou é mais velho, registra e abre o
        // instalado com os arquivos. Falso quando algo falha: aí o programa roda daqui mesmo.
        public static bool InstalarEAbrir(string[] arquivos)
        {
            try
            {
                if (!File.Exists(Exe) || AssemblyName.GetAssemblyName(Exe).Version < Este.GetName().Version)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Exe));
                    File.Copy(Este.Location, Exe, true);
                }
                Registrar();
                Process.Start(new ProcessStartInfo(Exe, string.Join(" ", arquivos.Select(a => "\"" + Path.GetFullPath(a) + "\"")))
                { UseShellExecute = false });
                return true;
            }
            catch { return false; }
        }

        // Só para o usuário atual: a entrada de desinstalar, o "Abrir com" e o atalho no menu Iniciar.
        public static void Registrar()
        {
            try
            {
                using (var chave = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar))
                {
                    chave.SetValue("DisplayName", "PaintDude");
                    chave.SetValue("DisplayVersion", VersaoTexto);
                    chave.SetValue("Publisher", "SolteVik");
                    chave.SetValue("DisplayIcon", Exe);
                    chave.SetValue("UninstallString", "\"" + Exe + "\" --desinstalar");
                }
                using (var chave = Registry.CurrentUser.CreateSubKey(ChaveAbrirCom))
                {
                    using (var comando = chave.CreateSubKey(@"shell\open\command")) comando.SetValue("", "\"" + Exe + "\" \"%1\"");
                    using (var tipos = chave.CreateSubKey("SupportedTypes"))
                        foreach (string ext in new[] { ".png", ".jpg", ".jpeg" }) tipos.SetValue(ext, "");
                }
            }
            catch { }

            // O atalho só onde o Windows tem o WScript.Shell.
            try
            {
                Type tipo = Type.GetTypeFromProgID("WScript.Shell");
                if (tipo == null) return;
                object shell = Activator.CreateInstance(tipo);
                object atalho = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Atalho });
                atalho.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, atalho, new object[] { Exe });
                atalho.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, atalho, null);
            }
            catch { }
        }

        // O que outras execuções deixaram: as peças de outras versões e o .exe que a atualização pôs de lado.
        public static void Limpar()
        {
            try
            {
                foreach (string pasta in Directory.GetDirectories(Path.Combine(Raiz, "pecas")))
                    if (Path.GetFileName(pasta) != VersaoTexto)
                        try { Directory.Delete(pasta, true); } catch { }
            }
            catch { }
            try { File.Delete(ExeAntigo); } catch { }
        }

        // Tira o registro, o atalho e a Raiz. Os desenhos do usuário moram em outro lugar e ficam.
        public static void Desinstalar()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(ChaveAbrirCom, false); } catch { }
            try { File.Delete(Atalho); } catch { }
            try { Directory.Delete(Raiz, true); }
            catch
            {
                // O Windows trava o .exe que está rodando: a pasta sai logo depois que o programa fechar.
                try
                {
                    Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"Wait-Process -Id "
                        + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -Recurse -Force -LiteralPath '" + Raiz + "'\"")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch { }
            }
        }
    }
}
