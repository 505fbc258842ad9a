// A ponte com a janela do PaintDude: chrome.webview do WebView2. Cada chamada leva um id, e a
// janela responde { id, result, error }.
const webview = window.chrome && window.chrome.webview;
const pendentes = new Map();
let proximo = 0;

// O que a janela contou antes de a página abrir (Janela.cs).
export const host = window.PaintDudeHost || { platform: 'web', capabilities: {} };

webview?.addEventListener('message', e => {
  const m = e.data, p = m && pendentes.get(m.id);
  if (!p) return;
  pendentes.delete(m.id);
  if (m.error) p.reject(new Error(m.error)); else p.resolve(m.result);
});

export function chamar(method, args = {}) {
  if (!webview) return Promise.reject(new Error('unsupported'));
  const id = ++proximo;
  return new Promise((resolve, reject) => {
    pendentes.set(id, { resolve, reject });
    webview.postMessage({ method, args, id });
  });
}

// O que a janela chama na página: open, dirty, save e snapshot. Depois disto a janela manda o que guardou.
export function ligar(editor) {
  window.PaintDudeDesktop = editor;
  return chamar('ready');
}
