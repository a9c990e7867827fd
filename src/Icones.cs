/*
 * Builds the map-pin sprites for catalog types and keeps them in a cache keyed by type id. Obter
 * first checks the cache and a set of ids that already failed. If the type names an item, the
 * item's icon pixels are read through a render texture, shrunk into a centered 16×16 grid with a
 * 12-color median-cut palette, and given a one-pixel dark outline, which gives an 18×18 texture.
 * Otherwise a PNG embedded in the assembly is loaded as it is. A null result is remembered as a
 * failure and lets the caller fall back to a stock sprite.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Cartografo
{
    /// <summary>
    /// Os ícones dos pinos: o desenho real do alvo quando dá, reduzido a um quadrado de 16×16 e contornado.
    /// </summary>
    internal static class Icones
    {
        private const int Lado = 16;
        /// <summary>
        /// Upper limit on the palette size passed to Paleta. Fewer colors come out when the painted
        /// cells cannot be split that many times.
        /// </summary>
        private const int Cores = 12;
        private static readonly Color32 Contorno = new Color32(0x14, 0x0F, 0x0C, 0xFF);
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Static like the cache, so a failed id stays failed for as long as this class is loaded,
        /// even if the item becomes available later.
        /// </summary>
        private static readonly HashSet<string> Falharam = new HashSet<string>();

        internal static Sprite Obter(Tipo tipo)
        {
            if (Cache.TryGetValue(tipo.Id, out Sprite ja) && ja != null)
            {
                return ja;
            }
            // uma falha fica guardada: não tenta de novo, e o pino fica com o ícone da categoria.
            if (Falharam.Contains(tipo.Id))
            {
                return null;
            }

            Texture2D textura;
            try
            {
                // When the type names an item, its icon wins and the embedded resource is not
                // tried. An exception from either path is logged and handled the same way as a
                // missing texture.
                textura = tipo.ItemDoIcone != null ? DoItem(tipo.ItemDoIcone) : DoRecurso(tipo.Id);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Não consegui fazer o ícone de {tipo.Id}: {e.Message}");
                textura = null;
            }

            if (textura == null)
            {
                Falharam.Add(tipo.Id);
                return null;
            }

            // Point filtering keeps the hard pixel-art edges when the small texture is drawn at
            // pin size. Clamp stops the opposite edge from bleeding in.
            textura.filterMode = FilterMode.Point;
            textura.wrapMode = TextureWrapMode.Clamp;
            // The rect covers the whole texture and the pivot is its center. This holds for both
            // the 18×18 outlined item icons and embedded PNGs of any size.
            Sprite sprite = Sprite.Create(textura, new Rect(0, 0, textura.width, textura.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "vc_" + tipo.Id;
            Cache[tipo.Id] = sprite;
            return sprite;
        }

        /// <summary>O que não tem item: vem das imagens da própria DLL.</summary>
        private static Texture2D DoRecurso(string nome)
        {
            using Stream stream = typeof(Icones).Assembly.GetManifestResourceStream("Cartografo.Icones." + nome + ".png");
            // GetManifestResourceStream returns null when no resource has that exact name, for
            // example a type id without a matching PNG.
            if (stream == null)
            {
                Plugin.Log.LogWarning($"Ícone não encontrado na DLL: {nome}");
                return null;
            }
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's own dimensions.
            var textura = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            textura.LoadImage(ms.ToArray());
            return textura;
        }

        private static Texture2D DoItem(string prefab)
        {
            // Any missing link yields null and ends up at the warning below: no ObjectDB yet, an
            // unknown prefab name, no ItemDrop, or no item data.
            Sprite sprite = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            if (sprite == null)
            {
                Plugin.Log.LogWarning($"Item do ícone não encontrado: {prefab}");
                return null;
            }

            Color32[] pixels = LerPixels(sprite, out int largura, out int altura);
            return Contornar(Pixelizar(pixels, largura, altura));
        }

        /// <summary>
        /// Os pixels do sprite, só os do retângulo dele dentro da textura.
        /// </summary>
        internal static Color32[] LerPixels(Sprite sprite, out int largura, out int altura)
        {
            // por Blit, não por ReadPixels do texture cru, porque o ícone sai da galeria do jogo, que pode ser
            // em formato que não deixa baixar os pixels direto.
            Texture textura = sprite.texture;
            // textureRect is the sprite's own area inside a possibly larger atlas texture, so only
            // that area is copied out.
            Rect r = sprite.textureRect;
            var render = RenderTexture.GetTemporary(textura.width, textura.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(textura, render);
            // ReadPixels reads from whatever render texture is active. The previous one is saved
            // here and restored afterwards, so other rendering is left as it was.
            RenderTexture anterior = RenderTexture.active;
            RenderTexture.active = render;
            // The rect is rounded to whole pixels, and the array returned has exactly largura ×
            // altura entries in row order.
            largura = Mathf.RoundToInt(r.width);
            altura = Mathf.RoundToInt(r.height);
            var recorte = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
            recorte.ReadPixels(new Rect(r.x, r.y, largura, altura), 0, 0);
            recorte.Apply();
            RenderTexture.active = anterior;
            RenderTexture.ReleaseTemporary(render);
            Color32[] cores = recorte.GetPixels32();
            // Only the pixel array leaves this method, so the temporary texture is destroyed here.
            Object.Destroy(recorte);
            return cores;
        }

        /// <summary>O desenho reduzido à grade de 16, centrado, com uma paleta de 12 cores.</summary>
        private static Color32[] Pixelizar(Color32[] px, int w, int h)
        {
            // a caixa dos pixels que aparecem e a maior dimensão dela: a imagem encolhe junto, sem deformar
            int caixaX = w, caixaY = h, fimX = -1, fimY = -1;
            // Finds the bounding box of pixels with alpha above 40. Fainter pixels, such as soft
            // shadows, do not enlarge the box.
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    if (px[j * w + i].a > 40)
                    {
                        caixaX = Mathf.Min(caixaX, i);
                        caixaY = Mathf.Min(caixaY, j);
                        fimX = Mathf.Max(fimX, i);
                        fimY = Mathf.Max(fimY, j);
                    }
                }
            }
            var icone = new Color32[Lado * Lado];
            // No pixel passed the alpha test, so the icon stays fully transparent (all default
            // Color32 values).
            if (fimX < 0)
            {
                return icone;
            }

            int boxW = fimX - caixaX + 1;
            int boxH = fimY - caixaY + 1;
            // The longer side of the box maps to 16 cells. Example: a 40×20 box gives escala 0.4,
            // largura 16 and altura 8, which keeps the 2:1 shape.
            float escala = Lado / (float)Mathf.Max(boxW, boxH);
            int largura = Mathf.Max(1, Mathf.RoundToInt(boxW * escala));
            int altura = Mathf.Max(1, Mathf.RoundToInt(boxH * escala));

            // cor ponderada pela opacidade, e a cobertura média de cada bloco
            var cor = new Vector3[largura * altura];
            var cobertura = new float[largura * altura];
            for (int py = 0; py < altura; py++)
            {
                // Each output row covers source rows fy up to ay, exclusive. When the box is
                // smaller than the grid, integer division can make both ends equal, and the Max
                // forces at least one source row. Example: boxH 8 and altura 16 give rows of
                // height one, each used twice.
                int fy = caixaY + py * boxH / altura;
                int ay = Mathf.Max(fy + 1, caixaY + (py + 1) * boxH / altura);
                for (int px2 = 0; px2 < largura; px2++)
                {
                    // Same split as the rows. fx stays below caixaX + boxW, so ax never passes the
                    // box edge.
                    int fx = caixaX + px2 * boxW / largura;
                    int ax = Mathf.Max(fx + 1, caixaX + (px2 + 1) * boxW / largura);
                    var acc = Vector3.zero;
                    float area = 0f;
                    int n = 0;
                    for (int y2 = fy; y2 < ay; y2++)
                    {
                        for (int x = fx; x < ax; x++)
                        {
                            Color32 c = px[y2 * w + x];
                            float p = c.a / 255f;
                            acc += new Vector3(c.r, c.g, c.b) * p;
                            area += p;
                            n++;
                        }
                    }
                    // Dividing by n, not by area, averages the opacity-weighted color over every
                    // pixel. Half-transparent cells therefore come out darker. cobertura is the mean
                    // alpha, from 0 to 1.
                    cor[py * largura + px2] = acc / n;
                    cobertura[py * largura + px2] = area / n;
                }
            }

            // The boost runs over every cell, including cells that will be left transparent, so
            // those cells also count toward the mean used for contrast.
            Realcar(cor, 1.15f, 1.08f);

            var pintar = new List<int>();
            for (int i = 0; i < cobertura.Length; i++)
            {
                // A cell is painted when its mean alpha is above 110/255, about 43%. Any other
                // cell stays transparent in the icon.
                if (cobertura[i] * 255f > 110f)
                {
                    pintar.Add(i);
                }
            }
            // The palette is built only from painted cells, so transparent areas do not take up
            // any of the 12 colors.
            Vector3[] paleta = Paleta(pintar.Select(i => cor[i]).ToList(), Cores);
            // Centers the shrunk image in the 16×16 grid. Example: largura 16 and altura 8 give x0
            // 0 and y0 4.
            int x0 = (Lado - largura) / 2;
            int y0 = (Lado - altura) / 2;
            foreach (int i in pintar)
            {
                Vector3 c = MaisProxima(paleta, cor[i]);
                int x = i % largura;
                int y = i / largura;
                // The byte casts are safe in range because Limitar clamped each channel to 0–255,
                // and palette entries are means of those clamped values.
                icone[(y0 + y) * Lado + x0 + x] = new Color32((byte)c.x, (byte)c.y, (byte)c.z, 255);
            }
            return icone;
        }

        /// <summary>Aumenta a saturação e o contraste dos pixels, antes da paleta de 12.</summary>
        private static void Realcar(Vector3[] cor, float saturacao, float contraste)
        {
            // Saturation moves each color away from its own luma gray. Example: gray 100 and red
            // 120 at 1.15 give 123. Contrast then moves each color away from the mean luma of all
            // cells.
            float media = 0f;
            for (int i = 0; i < cor.Length; i++)
            {
                float cinza = Cinza(cor[i]);
                cor[i] = Limitar(new Vector3(cinza, cinza, cinza) + (cor[i] - new Vector3(cinza, cinza, cinza)) * saturacao);
                media += Cinza(cor[i]);
            }
            media /= cor.Length;
            var media3 = new Vector3(media, media, media);
            for (int i = 0; i < cor.Length; i++)
            {
                cor[i] = Limitar(media3 + (cor[i] - media3) * contraste);
            }
        }

        private static float Cinza(Vector3 c)
        {
            // Standard Rec. 601 luma weights, on channels from 0 to 255.
            return 0.299f * c.x + 0.587f * c.y + 0.114f * c.z;
        }

        private static Vector3 Limitar(Vector3 c)
        {
            return new Vector3(Mathf.Clamp(c.x, 0f, 255f), Mathf.Clamp(c.y, 0f, 255f), Mathf.Clamp(c.z, 0f, 255f));
        }

        /// <summary>Divisão mediana até ter a quantidade de cores (ou até os grupos terem uma cor só).</summary>
        private static Vector3[] Paleta(List<Vector3> cores, int quantas)
        {
            if (cores.Count == 0)
            {
                return new Vector3[0];
            }
            var grupos = new List<List<Vector3>> {cores};

            // Each round picks, among groups with at least two colors, the group and channel with
            // the widest spread. That group is sorted on that channel and split at the median.
            while (grupos.Count < quantas)
            {
                int alvo = -1;
                int eixo = 0;
                float maior = 0f;
                for (int g = 0; g < grupos.Count; g++)
                {
                    if (grupos[g].Count < 2)
                    {
                        continue;
                    }
                    for (int e = 0; e < 3; e++)
                    {
                        float esp = grupos[g].Max(c => c[e]) - grupos[g].Min(c => c[e]);
                        // The strict comparison against a start of zero means a group whose colors
                        // are all identical is never chosen.
                        if (esp > maior)
                        {
                            maior = esp;
                            alvo = g;
                            eixo = e;
                        }
                    }
                }
                // No group can be split any more, so the palette ends with fewer than quantas
                // colors.
                if (alvo < 0)
                {
                    break;
                }
                List<Vector3> ordenado = grupos[alvo].OrderBy(c => c[eixo]).ToList();
                // Example: five colors give meio 2, so the lower two stay in place and the upper
                // three are appended as a new group.
                int meio = ordenado.Count / 2;
                grupos[alvo] = ordenado.GetRange(0, meio);
                grupos.Add(ordenado.GetRange(meio, ordenado.Count - meio));
            }

            // Each palette color is the mean of its group. No group is empty, because a split only
            // happens at two or more colors and meio is then at least 1.
            return grupos.Select(caixa => caixa.Aggregate(Vector3.zero, (a, b) => a + b) / caixa.Count).ToArray();
        }

        private static Vector3 MaisProxima(Vector3[] paleta, Vector3 cor)
        {
            Vector3 melhor = cor;
            float melhorDist = float.MaxValue;
            foreach (Vector3 p in paleta)
            {
                // Squared RGB distance is enough for the comparison. On a tie, the earlier palette
                // entry is kept.
                float d = (p - cor).sqrMagnitude;
                if (d < melhorDist)
                {
                    melhorDist = d;
                    melhor = p;
                }
            }
            return melhor;
        }

        /// <summary>Uma borda de 1px escuro à volta do que está pintado, num quadrado de 18×18.</summary>
        private static Texture2D Contornar(Color32[] icone16)
        {
            const int N = Lado + 2;
            var maior = new Color32[N * N];
            for (int y = 0; y < Lado; y++)
            {
                for (int x = 0; x < Lado; x++)
                {
                    // The 16×16 icon is copied into the center of the 18×18 grid, leaving a
                    // transparent one-pixel frame where the outline can go.
                    maior[(y + 1) * N + x + 1] = icone16[y * Lado + x];
                }
            }

            // Outline pixels are written to the copy while neighbors are read from the original,
            // so a new outline pixel never causes more outline and the border stays one pixel
            // thick.
            Color32[] saida = (Color32[])maior.Clone();
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    if (maior[y * N + x].a > 0)
                    {
                        continue;
                    }
                    // Only the four side neighbors count, so a diagonal-only corner gets no
                    // outline.
                    bool vizinho = (x > 0 && maior[y * N + x - 1].a > 0) || (x < N - 1 && maior[y * N + x + 1].a > 0) ||
                                   (y > 0 && maior[(y - 1) * N + x].a > 0) || (y < N - 1 && maior[(y + 1) * N + x].a > 0);
                    if (vizinho)
                    {
                        saida[y * N + x] = Contorno;
                    }
                }
            }

            var textura = new Texture2D(N, N, TextureFormat.RGBA32, false);
            textura.SetPixels32(saida);
            textura.Apply();
            return textura;
        }
    }
}
