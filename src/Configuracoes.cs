/*
 * Builds a fixed-size settings dialog, centred on its parent, whose controls act on shared state
 * directly instead of on close: the check box writes Config.AtualizarSozinho, the search button
 * awaits janela.Procurar(true), and the uninstall button, after a Yes, runs
 * Instalacao.Desinstalar, reports it, then closes this dialog and the window passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaintDude
{
    // A caixa de Configurações: atualizar sozinho, procurar agora, desinstalar e a versão.
    internal class Configuracoes : Form
    {
        public Configuracoes(Janela janela)
        {
            Text = Textos.T("configuracoes");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 190);

            var sozinho = new CheckBox { Text = Textos.T("atualizarSozinho"), Checked = Config.AtualizarSozinho, Left = 12, Top = 12, Width = 396 };
            // Saved at each change, so nothing depends on how the dialog is later closed.
            sozinho.CheckedChanged += (s, e) => Config.AtualizarSozinho = sozinho.Checked;
            var info = new Label { Text = Textos.T("atualizarSozinhoInfo"), Left = 30, Top = 40, Width = 378, Height = 48, ForeColor = SystemColors.GrayText };
            var procurar = new Button { Text = Textos.T("procurarAgora"), Left = 12, Top = 96, Width = 160 };
            // The handler returns to the message loop at the first await, so the dialog stays
            // responsive while the search runs.
            procurar.Click += async (s, e) => await janela.Procurar(true);
            var desinstalar = new Button { Text = Textos.T("desinstalar"), Left = 180, Top = 96, Width = 228 };
            desinstalar.Click += (s, e) =>
            {
                if (MessageBox.Show(this, Textos.T("desinstalarPergunta"), "PaintDude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Instalacao.Desinstalar();
                MessageBox.Show(this, Textos.T("desinstalado"), "PaintDude");
                Close();
                janela.Close();   // ainda pergunta se há alterações sem salvar
            };
            var versao = new Label { Text = Textos.T("versao", Instalacao.VersaoTexto), Left = 12, Top = 150, Width = 200 };
            // Used below as both AcceptButton and CancelButton, so Enter and Esc each close the
            // dialog with OK.
            var fechar = new Button { Text = Textos.T("fechar"), DialogResult = DialogResult.OK, Left = 333, Top = 146, Width = 75 };
            Controls.AddRange(new Control[] { sozinho, info, procurar, desinstalar, versao, fechar });
            AcceptButton = fechar;
            CancelButton = fechar;
        }
    }
}
