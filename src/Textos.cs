/*
 * Returns the window's user-facing texts in one of three languages, with Portuguese as the
 * fallback. The language is chosen once from the Windows UI culture: a two-letter code is reduced
 * to "en", "es" or "pt" and kept in a static field. Each lookup finds a message key in a fixed
 * table and takes the entry for the chosen language. If the caller passes arguments, the numbered
 * placeholders are then filled. Each table entry is an array ordered Portuguese, English, Spanish,
 * and the lookup's column numbers depend on that order.
 */
using System;
using System.Collections.Generic;

namespace PaintDude {
    /// <summary>Textos da janela no idioma do Windows.</summary>
    static class Textos {
        /// <summary>Os idiomas com tradução. Fora disto: português.</summary>
        public static string Escolher(string codigo) {
            // Null becomes the empty string, and lowercasing lets "EN" match. For example, "ES"
            // gives "es", "fr" gives "fr", and null gives "".
            codigo = (codigo ?? "").ToLowerInvariant();
            // Only these two codes pass through; anything else, including the empty string,
            // becomes "pt". So "es" stays "es", while "fr" and "de" both end up as Portuguese.
            return codigo == "en" || codigo == "es" ? codigo : "pt";
        }

        /// <summary>
        /// This is set once, when the class is first used, from the UI culture's two-letter ISO
        /// code, so "pt-BR" gives "pt" and "en-GB" gives "en". It is a public, writable field, and
        /// assigning to it directly skips Escolher. The lookup below treats any value other than
        /// exactly "en" or "es" as Portuguese.
        /// </summary>
        public static string Idioma = Escolher(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        /// <summary>
        /// Keys use the default case-sensitive comparer. Every array must hold three strings in the
        /// order Portuguese, English, Spanish, because the lookup indexes them by column. Strings
        /// with {0} or {1} need that many arguments from the caller. The file-filter entries use
        /// the "description|pattern" form of a file dialog filter, and their text differs only in
        /// the description part.
        /// </summary>
        static readonly Dictionary<string, string[]> t = new Dictionary<string, string[]> {
            ["salvarAntes"] = new[] { "Salvar as alterações em “{0}”?",
                "Save changes to “{0}”?", "¿Guardar los cambios en “{0}”?" },
            ["salvarAntesInfo"] = new[] { "Se não salvar, o que você desenhou desde a última vez se perde.",
                "If you don't save, what you drew since the last save will be lost.",
                "Si no guardas, lo que dibujaste desde la última vez se perderá." },
            ["erroSalvar"] = new[] { "Não deu para salvar o arquivo.",
                "Could not save the file.", "No se pudo guardar el archivo." },
            ["erroAbrir"] = new[] { "Não deu para abrir “{0}”.",
                "Could not open “{0}”.", "No se pudo abrir “{0}”." },
            ["imagens"] = new[] { "Imagem PNG|*.png", "PNG image|*.png", "Imagen PNG|*.png" },
            ["imagensJpg"] = new[] { "Imagem JPG|*.jpg;*.jpeg", "JPG image|*.jpg;*.jpeg", "Imagen JPG|*.jpg;*.jpeg" },
            ["semWebView"] = new[] { "O PaintDude precisa do WebView2 da Microsoft, que vem no Windows 11 e na maioria dos Windows 10, mas não foi encontrado neste computador.\n\nAbrir a página oficial da Microsoft para instalar? (é grátis; depois, abra o PaintDude de novo)",
                "PaintDude needs Microsoft WebView2, which comes with Windows 11 and most Windows 10 PCs, but it was not found on this computer.\n\nOpen Microsoft's official page to install it? (it's free; then open PaintDude again)",
                "PaintDude necesita WebView2 de Microsoft, que viene con Windows 11 y la mayoría de Windows 10, pero no se encontró en este equipo.\n\n¿Abrir la página oficial de Microsoft para instalarlo? (es gratis; después, abre PaintDude de nuevo)" },
            ["erroWebView"] = new[] { "Não deu para abrir o editor: {0}",
                "Could not start the editor: {0}", "No se pudo abrir el editor: {0}" },
            ["emDia"] = new[] { "O PaintDude está em dia (versão {0}).",
                "PaintDude is up to date (version {0}).", "PaintDude está al día (versión {0})." },
            ["semInternet"] = new[] { "Não deu para procurar atualização agora. Confira a internet e tente de novo mais tarde.",
                "Could not check for updates right now. Check your internet connection and try again later.",
                "No se pudo buscar actualizaciones ahora. Revisa la conexión a internet e inténtalo más tarde." },
            ["pronta"] = new[] { "O PaintDude {0} está pronto. Reabrir agora? O desenho aberto volta do jeito que está, ainda sem salvar.\n\n(Não = depois: a versão nova vale na próxima vez que abrir.)",
                "PaintDude {0} is ready. Reopen now? Your open drawing comes back just as it is, still unsaved.\n\n(No = later: the new version starts next time you open it.)",
                "PaintDude {0} está listo. ¿Reabrir ahora? El dibujo abierto vuelve tal como está, aún sin guardar.\n\n(No = más tarde: la versión nueva se usa la próxima vez que lo abras.)" },
            ["atualizado"] = new[] { "PaintDude atualizado para a versão {0}",
                "PaintDude updated to version {0}", "PaintDude actualizado a la versión {0}" },
            ["naoAtualizou"] = new[] { "Saiu o PaintDude {0}, mas não deu para instalar sozinho ({1}).\n\nAbrir a página de baixar?",
                "PaintDude {0} is out, but it couldn't install itself ({1}).\n\nOpen the download page?",
                "Salió PaintDude {0}, pero no se pudo instalar solo ({1}).\n\n¿Abrir la página de descarga?" },
            ["configuracoes"] = new[] { "Configurações", "Settings", "Configuración" },
            ["atualizarSozinho"] = new[] { "Procurar e instalar atualizações sozinho", "Check for and install updates automatically", "Buscar e instalar actualizaciones automáticamente" },
            ["atualizarSozinhoInfo"] = new[] { "O PaintDude confere o site da SolteVik ao abrir e a cada 6 horas. Nada sobre você ou seus desenhos é enviado.",
                "PaintDude checks the SolteVik website when it opens and every 6 hours. Nothing about you or your drawings is sent.",
                "PaintDude revisa el sitio de SolteVik al abrir y cada 6 horas. No se envía nada sobre ti ni tus dibujos." },
            ["procurarAgora"] = new[] { "Procurar agora", "Check now", "Buscar ahora" },
            ["desinstalar"] = new[] { "Desinstalar o PaintDude…", "Uninstall PaintDude…", "Desinstalar PaintDude…" },
            ["desinstalarPergunta"] = new[] { "Desinstalar o PaintDude deste computador? Seus desenhos salvos não são apagados.",
                "Uninstall PaintDude from this computer? Your saved drawings are not deleted.",
                "¿Desinstalar PaintDude de este equipo? Tus dibujos guardados no se borran." },
            ["desinstalado"] = new[] { "O PaintDude foi desinstalado.",
                "PaintDude was uninstalled.", "PaintDude fue desinstalado." },
            ["fechar"] = new[] { "Fechar", "Close", "Cerrar" },
            ["versao"] = new[] { "Versão {0}", "Version {0}", "Versión {0}" },
            ["sobre"] = new[] { "PaintDude {0}\n\nPaint simples e grátis da SolteVik. Sem anúncio, sem conta e sem coleta de dados: seus desenhos ficam no seu computador.\n\nRemover fundo: IS-Net (Xuebin Qin e colaboradores, licença Apache-2.0) e ONNX Runtime Web (Microsoft, licença MIT), rodando no seu computador. Licenças em %LOCALAPPDATA%\\PaintDude\\pecas\\…\\web\\fundo.\n\nsoltevik.example/paintdude",
                "PaintDude {0}\n\nSimple, free paint app by SolteVik. No ads, no account, no data collection: your drawings stay on your computer.\n\nRemove background: IS-Net (Xuebin Qin et al., Apache-2.0 license) and ONNX Runtime Web (Microsoft, MIT license), running on your computer. Licenses in %LOCALAPPDATA%\\PaintDude\\pecas\\…\\web\\fundo.\n\nsoltevik.example/paintdude",
                "PaintDude {0}\n\nPaint sencillo y gratis de SolteVik. Sin anuncios, sin cuenta y sin recopilar datos: tus dibujos se quedan en tu equipo.\n\nQuitar fondo: IS-Net (Xuebin Qin y colaboradores, licencia Apache-2.0) y ONNX Runtime Web (Microsoft, licencia MIT), ejecutándose en tu equipo. Licencias en %LOCALAPPDATA%\\PaintDude\\pecas\\…\\web\\fundo.\n\nsoltevik.example/paintdude" },
            ["semPrintDude"] = new[] { "O PrintDude não está instalado.\n\nO PrintDude é o app de print grátis da SolteVik: ele tira a print e manda direto para o PaintDude. Baixar pelo site?",
                "PrintDude is not installed.\n\nPrintDude is SolteVik's free screenshot app: it takes the screenshot and sends it straight to PaintDude. Download it from the website?",
                "PrintDude no está instalado.\n\nPrintDude es la app de capturas gratis de SolteVik: hace la captura y la envía directo a PaintDude. ¿Descargarlo del sitio?" },
            ["printDudeAntigo"] = new[] { "Este PrintDude é antigo e não manda a print de volta para o PaintDude. Ele foi aberto normalmente.\n\nAbrir o site para baixar a versão nova? (ou espere ele se atualizar sozinho)",
                "This PrintDude is old and can't send the screenshot back to PaintDude. It was opened normally.\n\nOpen the website to download the new version? (or wait for it to update itself)",
                "Este PrintDude es antiguo y no envía la captura de vuelta a PaintDude. Se abrió normalmente.\n\n¿Abrir el sitio para descargar la versión nueva? (o espera a que se actualice solo)" },
            ["semTitulo"] = new[] { "Sem título", "Untitled", "Sin título" },
        };

        /// <summary>
        /// Callers pass the message key plus, optionally, the values for its placeholders. Because
        /// of params, a call with no extra arguments still gets an empty array, not null.
        /// </summary>
        public static string T(string chave, params object[] args) {
            // This maps the language to its position in the arrays: "en" gives 1, "es" gives 2,
            // and anything else gives 0 (Portuguese).
            int coluna = Idioma == "en" ? 1 : Idioma == "es" ? 2 : 0;
            // An unknown key gives back the key itself, so a misspelled key shows up on screen as
            // its raw name instead of throwing. A known key whose array has fewer than three
            // strings would throw when the English or Spanish column is read.
            string frase = t.TryGetValue(chave, out string[] traducao) ? traducao[coluna] : chave;
            // With no arguments the phrase is returned as is, and braces in it are not parsed.
            // With arguments, string.Format fills the placeholders; an index at or above the
            // argument count throws FormatException. For example, with Idioma "en", T("versao",
            // "1.2") returns "Version 1.2".
            return args.Length == 0 ? frase : string.Format(frase, args);
        }
    }
}
