using System.Collections.Generic;
using UnityEngine;

namespace Cartografo;

/// <summary>
/// A forma olhada: pontos de amostra tirados das caixas de um objeto, e quando foi montada.
/// </summary>
internal sealed class Geometria
{
    internal readonly List<Vector3> Pontos = new();
    /// <summary>
    /// The object's own boxes: a sample point behind one of them is not hidden by another object.
    /// </summary>
    internal readonly HashSet<Collider> Proprias = new();
    internal readonly float Criada = Time.time;
}

/// <summary>
/// Quanto de um objeto aparece na tela, no centro e sem nada na frente, e com que contraste.
/// </summary>
internal static class Visao
{
    /// <summary>
    /// CIELAB distance from which the contrast counts as high, and below which as low.
    /// </summary>
    private const float ContrasteAlto = 40f;
    private const float ContrasteBaixo = 15f;

    internal static int UltimasVistas;
    internal static int UltimasAmostras;

    internal static Geometria DeRaiz(Transform raiz)
    {
        var forma = new Geometria();
        if (raiz != null)
        {
            Juntar(forma, raiz);
        }
        return forma;
    }

    /// <summary>A forma das peças em volta de uma cama.</summary>
    internal static Geometria DePecas(List<Piece> pecas)
    {
        var forma = new Geometria();
        foreach (Piece peca in pecas)
        {
            if (peca != null)
            {
                Juntar(forma, peca.transform);
            }
        }
        return forma;
    }

    private static void Juntar(Geometria forma, Transform raiz)
    {
        forma.Proprias.UnionWith(raiz.GetComponentsInChildren<Collider>());
        foreach (Renderer r in raiz.GetComponentsInChildren<Renderer>())
        {
            // The centre and the eight corners, pulled 10% inwards so a corner stays on the
            // object's own picture.
            Bounds b = r.bounds;
            forma.Pontos.Add(b.center);
            for (int i = 0; i < 8; i++)
            {
                var canto = new Vector3((i & 1) == 0 ? -b.extents.x : b.extents.x,
                    (i & 2) == 0 ? -b.extents.y : b.extents.y, (i & 4) == 0 ? -b.extents.z : b.extents.z);
                forma.Pontos.Add(b.center + canto * 0.9f);
            }
        }
    }

    /// <summary>
    /// False quando nada aparece. Uma parte conta na frente da câmera, na área central e sem outro
    /// objeto no caminho; r é o retângulo das partes vistas e obstrucao a altura dele na tela.
    /// </summary>
    internal static bool Testar(Geometria forma, Camera camera, List<Vector3> pontosVistos, out Rect r, out float obstrucao)
    {
        pontosVistos.Clear();
        r = default;
        obstrucao = 0f;
        UltimasAmostras = forma.Pontos.Count;
        float meio = Plugin.CentroDaTela.Value / 200f;
        float x0 = camera.pixelWidth * (0.5f - meio), x1 = camera.pixelWidth * (0.5f + meio);
        float y0 = camera.pixelHeight * (0.5f - meio), y1 = camera.pixelHeight * (0.5f + meio);
        Vector3 olho = camera.transform.position;
        foreach (Vector3 ponto in forma.Pontos)
        {
            Vector3 tela = camera.WorldToScreenPoint(ponto);
            if (tela.z <= 0f || tela.x < x0 || tela.x > x1 || tela.y < y0 || tela.y > y1)
            {
                continue;
            }
            // The first box on the line decides: the object's own, or nothing, leaves the part seen.
            if (Physics.Linecast(olho, ponto, out RaycastHit hit) && !forma.Proprias.Contains(hit.collider))
            {
                continue;
            }
            pontosVistos.Add(tela);
        }
        UltimasVistas = pontosVistos.Count;
        if (pontosVistos.Count == 0)
        {
            return false;
        }
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (Vector3 p in pontosVistos)
        {
            minX = Mathf.Min(minX, p.x);
            minY = Mathf.Min(minY, p.y);
            maxX = Mathf.Max(maxX, p.x);
            maxY = Mathf.Max(maxY, p.y);
        }
        r = Rect.MinMaxRect(minX, minY, maxX, maxY);
        obstrucao = r.height / camera.pixelHeight;
        return true;
    }

    /// <summary>
    /// A diferença CIELAB entre a cor nos pontos vistos e a cor logo fora de r, lidas na captura; -1
    /// sem captura.
    /// </summary>
    internal static float Contraste(Camera camera, Rect r, List<Vector3> pontos)
    {
        // The margin clears the 10% that the sample points sit inside the object's box.
        float folga = Mathf.Max(r.width, r.height) * 0.15f + 16f;
        float cx = (r.xMin + r.xMax) / 2f, cy = (r.yMin + r.yMax) / 2f;
        var fora = new List<Vector3>
        {
            new(r.xMin - folga, cy, 0f), new(r.xMax + folga, cy, 0f), new(cx, r.yMin - folga, 0f), new(cx, r.yMax + folga, 0f),
        };
        if (!Media(camera, pontos, out Vector3 dentro) || !Media(camera, fora, out Vector3 volta))
        {
            return -1f;
        }
        return (dentro - volta).magnitude;
    }

    private static bool Media(Camera camera, List<Vector3> pontos, out Vector3 media)
    {
        media = Vector3.zero;
        int n = 0;
        foreach (Vector3 p in pontos)
        {
            if (Captura.Cor(camera, new Vector2(p.x, p.y), out Vector3 lab))
            {
                media += lab;
                n++;
            }
        }
        media = n > 0 ? media / n : media;
        return n > 0;
    }

    /// <summary>O tamanho mínimo, em fração da altura da tela, para o contraste dado.</summary>
    internal static float Limite(float contraste)
    {
        // Without a capture the contrast is unknown and the normal size applies.
        float porcento = contraste < 0f ? Plugin.TamanhoContrasteNormal.Value
            : contraste >= ContrasteAlto ? Plugin.TamanhoContrasteAlto.Value
            : contraste < ContrasteBaixo ? Plugin.TamanhoContrasteBaixo.Value
            : Plugin.TamanhoContrasteNormal.Value;
        return porcento / 100f;
    }
}
