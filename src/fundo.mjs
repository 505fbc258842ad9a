// Monta, na pasta dada, o que o recorte de fundo embute no .exe (web/fundo/…): o ONNX Runtime Web
// e o modelo IS-Net int8, juntado dos pedaços de "/models/small" do @imgly/background-removal-data.
import { copyFileSync, existsSync, mkdirSync, readFileSync, writeFileSync } from 'node:fs';
import { join } from 'node:path';

const destino = process.argv[2];
mkdirSync(destino, { recursive: true });
const ort = 'node_modules/onnxruntime-web/dist/';
for (const f of ['ort.wasm.min.mjs', 'ort-wasm-simd-threaded.mjs', 'ort-wasm-simd-threaded.wasm'])
  copyFileSync(ort + f, join(destino, f));

const modelo = join(destino, 'isnet-general-use-int8.onnx');
if (!existsSync(modelo)) {
  const dados = 'node_modules/@imgly/background-removal-data/dist/';
  const pequeno = JSON.parse(readFileSync(dados + 'resources.json', 'utf8'))['/models/small'];
  const pedacos = pequeno.chunks.map(c => readFileSync(dados + c.hash));
  const junto = Buffer.concat(pedacos);
  if (junto.length !== pequeno.size) throw new Error('modelo com tamanho errado: ' + junto.length);
  writeFileSync(modelo, junto);
}
