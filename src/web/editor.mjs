// O editor: um desenho num canvas, o pincel e os comandos da barra. Tudo o que sai da página
// (arquivos, área de transferência, leitura de texto, print, menu) passa pela janela (desktop.mjs).
import { chamar, host, ligar } from './desktop.mjs';

const textos = {
  pt: { abrir: 'Abrir…', recentes: 'Recentes…', salvarPng: 'Salvar PNG', salvarJpg: 'Salvar JPG', copiarImagem: 'Copiar imagem',
    colar: 'Colar', copiarTexto: 'Copiar texto', print: 'Print', removerFundo: 'Remover fundo', cor: 'Cor', tamanho: 'Tamanho',
    atualizacoes: 'Procurar atualização', configuracoes: 'Configurações', sobre: 'Sobre',
    descartar: 'Abrir outra imagem e perder as alterações deste desenho?', nadaColar: 'Não há imagem para colar.',
    textoCopiado: 'Texto copiado.', semTexto: 'Nenhum texto encontrado no desenho.', removendo: 'Removendo o fundo…',
    fundoRemovido: 'Fundo removido.', printFalhou: 'Não deu para abrir o PrintDude.', sumiu: 'Este arquivo não está mais disponível.',
    noLanguage: 'O leitor de texto não tem nenhum idioma instalado.', unsupported: 'A leitura de texto não funciona neste computador.',
    invalidImage: 'O desenho não pôde ser lido como imagem.', timeout: 'O leitor de texto não respondeu.' },
  en: { abrir: 'Open…', recentes: 'Recent…', salvarPng: 'Save PNG', salvarJpg: 'Save JPG', copiarImagem: 'Copy image',
    colar: 'Paste', copiarTexto: 'Copy text', print: 'Screenshot', removerFundo: 'Remove background', cor: 'Colour', tamanho: 'Size',
    atualizacoes: 'Check for updates', configuracoes: 'Settings', sobre: 'About',
    descartar: 'Open another picture and lose the changes to this drawing?', nadaColar: 'There is no picture to paste.',
    textoCopiado: 'Text copied.', semTexto: 'No text found in the drawing.', removendo: 'Removing the background…',
    fundoRemovido: 'Background removed.', printFalhou: 'Could not start PrintDude.', sumiu: 'This file is no longer available.',
    noLanguage: 'The text reader has no language installed.', unsupported: 'Text reading does not work on this computer.',
    invalidImage: 'The drawing could not be read as a picture.', timeout: 'The text reader did not answer.' },
  es: { abrir: 'Abrir…', recentes: 'Recientes…', salvarPng: 'Guardar PNG', salvarJpg: 'Guardar JPG', copiarImagem: 'Copiar imagen',
    colar: 'Pegar', copiarTexto: 'Copiar texto', print: 'Captura', removerFundo: 'Quitar fondo', cor: 'Color', tamanho: 'Tamaño',
    atualizacoes: 'Buscar actualización', configuracoes: 'Configuración', sobre: 'Acerca de',
    descartar: '¿Abrir otra imagen y perder los cambios de este dibujo?', nadaColar: 'No hay imagen para pegar.',
    textoCopiado: 'Texto copiado.', semTexto: 'No se encontró texto en el dibujo.', removendo: 'Quitando el fondo…',
    fundoRemovido: 'Fondo quitado.', printFalhou: 'No se pudo abrir PrintDude.', sumiu: 'Este archivo ya no está disponible.',
    noLanguage: 'El lector de texto no tiene ningún idioma instalado.', unsupported: 'La lectura de texto no funciona en este equipo.',
    invalidImage: 'El dibujo no se pudo leer como imagen.', timeout: 'El lector de texto no respondió.' },
};

// Como Textos.Escolher: en e es têm tradução; o resto fica em português.
const escolher = codigo => ['en', 'es'].includes((codigo || '').toLowerCase()) ? codigo.toLowerCase() : 'pt';

const $ = id => document.getElementById(id);
const tela = $('tela'), ctx = tela.getContext('2d', { willReadFrequently: true });
let idioma = escolher(localStorage.getItem('idioma') || navigator.language.slice(0, 2));
let nome = '', sujo = false;
const t = chave => textos[idioma][chave] || chave;

function estado() { chamar('state', { name: nome, dirty: sujo, language: idioma }); }
function mudou(valor) { sujo = valor; estado(); }
function aviso(texto) { $('aviso').textContent = texto || ''; }

function traduzir() {
  document.documentElement.lang = idioma;
  for (const id of ['abrir', 'salvarPng', 'salvarJpg', 'copiarImagem', 'colar', 'copiarTexto', 'print', 'removerFundo',
    'atualizacoes', 'configuracoes', 'sobre']) $(id).textContent = t(id);
  $('rotuloCor').textContent = t('cor');
  $('rotuloTamanho').textContent = t('tamanho');
  $('idioma').value = idioma;
  mostrarRecentes();
}

// ------------------------------------------------------------ o desenho

function emBranco(largura, altura) {
  tela.width = largura;
  tela.height = altura;
  ctx.fillStyle = '#fff';
  ctx.fillRect(0, 0, largura, altura);
}

function imagem(base64) {
  return new Promise((ok, falha) => {
    const img = new Image();
    img.onload = () => ok(img);
    img.onerror = () => falha(new Error('invalidImage'));
    img.src = 'data:image/png;base64,' + base64;
  });
}

// Cola ou insere no canto de cima à esquerda; o desenho cresce para caber.
function desenharDentro(img) {
  if (img.width > tela.width || img.height > tela.height) {
    const antes = ctx.getImageData(0, 0, tela.width, tela.height);
    emBranco(Math.max(tela.width, img.width), Math.max(tela.height, img.height));
    ctx.putImageData(antes, 0, 0);
  }
  ctx.drawImage(img, 0, 0);
  mudou(true);
}

const png = () => tela.toDataURL('image/png').split(',')[1];

function jpg() {
  const branco = document.createElement('canvas');
  branco.width = tela.width;
  branco.height = tela.height;
  const g = branco.getContext('2d');
  g.fillStyle = '#fff';
  g.fillRect(0, 0, branco.width, branco.height);
  g.drawImage(tela, 0, 0);
  return branco.toDataURL('image/jpeg', 0.92).split(',')[1];
}

// O pincel, com mouse ou caneta (a pressão da caneta afina o traço).
let ultimo = null;
function ponto(e) {
  const r = tela.getBoundingClientRect();
  return { x: (e.clientX - r.left) * tela.width / r.width, y: (e.clientY - r.top) * tela.height / r.height,
    largura: $('tamanho').value * (e.pointerType === 'pen' ? Math.max(0.1, e.pressure) : 1) };
}
function traco(a, b) {
  ctx.strokeStyle = $('cor').value;
  ctx.lineWidth = b.largura;
  ctx.lineCap = ctx.lineJoin = 'round';
  ctx.beginPath();
  ctx.moveTo(a.x, a.y);
  ctx.lineTo(b.x, b.y);
  ctx.stroke();
}
tela.addEventListener('pointerdown', e => { tela.setPointerCapture(e.pointerId); ultimo = ponto(e); traco(ultimo, ultimo); });
tela.addEventListener('pointermove', e => { if (!ultimo) return; const p = ponto(e); traco(ultimo, p); ultimo = p; });
for (const fim of ['pointerup', 'pointercancel']) tela.addEventListener(fim, () => { if (ultimo) { ultimo = null; mudou(true); } });

// ------------------------------------------------------------ arquivos

function recentes() { try { return JSON.parse(localStorage.getItem('recentes')) || []; } catch { return []; } }
function lembrar(caminho) {
  localStorage.setItem('recentes', JSON.stringify([caminho, ...recentes().filter(c => c !== caminho)].slice(0, 10)));
  mostrarRecentes();
}
function esquecer(caminho) {
  localStorage.setItem('recentes', JSON.stringify(recentes().filter(c => c !== caminho)));
  mostrarRecentes();
}
function mostrarRecentes() {
  const lista = $('recentes');
  lista.replaceChildren(new Option(t('recentes'), ''), ...recentes().map(c => new Option(c.split(/[\\/]/).pop(), c)));
  lista.hidden = lista.options.length < 2;
}

async function abrir(arquivo, base64, opcoes = {}) {
  const img = await imagem(base64);
  if (opcoes.insert) { desenharDentro(img); return true; }
  if (sujo && !confirm(t('descartar'))) return false;
  tela.width = img.width;
  tela.height = img.height;
  ctx.drawImage(img, 0, 0);
  nome = opcoes.name ?? arquivo.replace(/\.[^.]*$/, '');
  if (opcoes.path) lembrar(opcoes.path);
  mudou(!!opcoes.unsaved);
  return true;
}

async function salvar(formato) {
  const r = await chamar('save', { data: formato === 'jpg' ? jpg() : png(), format: formato, name: nome });
  if (!r) return false;   // cancelado
  nome = r.name;
  lembrar(r.path);
  mudou(false);
  return true;
}

// ------------------------------------------------------------ comandos

// Um erro vira aviso na barra de baixo, com o texto do código quando há um.
const comando = fazer => async () => { try { await fazer(); } catch (e) { aviso(t(e.message)); } };

const acoes = {
  abrir: () => chamar('openDialog'),
  recentes: async () => {
    const caminho = $('recentes').value;
    $('recentes').value = '';
    const r = await chamar('readFile', { path: caminho });
    if (r) await abrir(r.name, r.data, { path: caminho });
    else { esquecer(caminho); aviso(t('sumiu')); }
  },
  salvarPng: () => salvar('png'),
  salvarJpg: () => salvar('jpg'),
  copiarImagem: () => chamar('copyImage', { data: png() }),
  colar: async () => {
    const dados = await chamar('readImage');
    if (dados) desenharDentro(await imagem(dados));
    else aviso(t('nadaColar'));
  },
  copiarTexto: async () => {
    const r = await chamar('readText', { data: png() });
    await chamar('copyText', { text: r.text });
    aviso(r.text ? t('textoCopiado') : t('semTexto'));
  },
  print: async () => { if (await chamar('takeScreenshot') === 'failed') aviso(t('printFalhou')); },
  removerFundo: async () => {
    aviso(t('removendo'));
    const { removerFundo } = await import('./fundo/remover.mjs');
    await removerFundo(tela);
    mudou(true);
    aviso(t('fundoRemovido'));
  },
  atualizacoes: () => chamar('command', { name: 'checkUpdates' }),
  configuracoes: () => chamar('command', { name: 'preferences' }),
  sobre: () => chamar('command', { name: 'about' }),
};
for (const [id, fazer] of Object.entries(acoes)) $(id).addEventListener(id === 'recentes' ? 'change' : 'click', comando(fazer));
$('idioma').addEventListener('change', () => {
  idioma = escolher($('idioma').value);
  localStorage.setItem('idioma', idioma);
  traduzir();
  estado();
});
$('print').hidden = !host.capabilities?.takeScreenshot;
$('copiarTexto').hidden = !host.capabilities?.readText;

emBranco(800, 600);
traduzir();
ligar({
  open: abrir,
  dirty: () => sujo,
  save: salvar,
  snapshot: () => ({ data: png(), name: nome }),
});
estado();
