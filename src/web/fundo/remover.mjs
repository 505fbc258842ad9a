// Remover fundo: o IS-Net (int8) no ONNX Runtime Web, no próprio computador. A entrada do modelo
// é 1024×1024, normalizada como no IS-Net (valor/255 - 0,5); a máscara volta ao tamanho do desenho
// e vira a transparência dele.
import * as ort from './ort.wasm.min.mjs';

const L = 1024;
let sessao;

export async function removerFundo(tela) {
  sessao ??= await ort.InferenceSession.create(new URL('isnet-general-use-int8.onnx', import.meta.url).href);
  const quadro = new OffscreenCanvas(L, L), g = quadro.getContext('2d', { willReadFrequently: true });
  g.drawImage(tela, 0, 0, L, L);
  const px = g.getImageData(0, 0, L, L).data;
  const entrada = new Float32Array(3 * L * L);
  for (let i = 0; i < L * L; i++)
    for (let c = 0; c < 3; c++) entrada[c * L * L + i] = px[i * 4 + c] / 255 - 0.5;
  const saida = await sessao.run({ [sessao.inputNames[0]]: new ort.Tensor('float32', entrada, [1, 3, L, L]) });
  // A máscara vai de 0 a 1 pelo menor e pelo maior valor, como na inferência do IS-Net.
  const mascara = saida[sessao.outputNames[0]].data;
  let menor = Infinity, maior = -Infinity;
  for (const v of mascara) { menor = Math.min(menor, v); maior = Math.max(maior, v); }
  const alfa = new ImageData(L, L);
  for (let i = 0; i < L * L; i++) alfa.data[i * 4 + 3] = Math.round((mascara[i] - menor) / (maior - menor || 1) * 255);
  g.putImageData(alfa, 0, 0);
  const ctx = tela.getContext('2d');
  ctx.globalCompositeOperation = 'destination-in';
  ctx.drawImage(quadro, 0, 0, tela.width, tela.height);
  ctx.globalCompositeOperation = 'source-over';
}
