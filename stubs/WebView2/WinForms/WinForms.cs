// Substituto do controle WebView2 (Microsoft.Web.WebView2.WinForms) fora do Windows: abre o
// Chromium do Debian como janela de app sobre o lugar do controle na tela, e o mantém lá
// quando a janela se move ou muda de tamanho. O Chromium acaba junto com o controle.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = await CoreWebView2.Iniciar(environment ?? await CoreWebView2Environment.CreateAsync(), Lugar());
            EventHandler mover = (s, e) => CoreWebView2?.Posicionar(Lugar());
            SizeChanged += mover;
            FindForm().Move += mover;
        }

        private Rectangle Lugar() => RectangleToScreen(ClientRectangle);

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Fechar();
            CoreWebView2 = null;
            base.Dispose(disposing);
        }
    }
}
