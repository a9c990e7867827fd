// Stand-in for Unity (UnityEngine, UnityEngine.UI, UnityEngine.Rendering, Unity.Collections), not the real engine:
// textures in memory, PNG through BigGustave, a camera with a plain renderer, boxes and the line test.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB, Linear }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>Pixels em memória, linha 0 embaixo, como na GPU.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Redimensionar(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Redimensionar(width, height);
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture holds a single level of
        /// Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] cores) => cores.CopyTo(pixels, 0);

        public void SetPixels32(int x, int y, int w, int h, Color32[] cores)
        {
            for (var j = 0; j < h; j++) System.Array.Copy(cores, j * w, pixels, (y + j) * width + x, w);
        }

        public void SetPixel(int x, int y, Color cor) => pixels[y * width + x] = cor;

        /// <summary>Copia da RenderTexture ativa o retângulo dado para (x, y).</summary>
        public void ReadPixels(Rect origem, int x, int y)
        {
            var rt = RenderTexture.active;
            for (var j = 0; j < (int)origem.height; j++)
                for (var i = 0; i < (int)origem.width; i++)
                    pixels[(y + j) * width + x + i] = rt.pixels[((int)origem.y + j) * rt.width + (int)origem.x + i];
        }

        /// <summary>As texturas do stand-in já estão na memória: não há o que subir.</summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => Redimensionar(width, height);
        /// <summary>
        /// This always succeeds without allocating anything, because the pixels already exist;
        /// Release here only replaces them with zeroed ones.
        /// </summary>
        public bool Create() => true;
        public void Release() => pixels = new Color32[width * height];
        /// <summary>
        /// This always returns a new texture, whereas Unity reuses pooled temporaries of the same
        /// size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) => new(w, h, depth, f, rw);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>Copia a textura para o alvo, reescalando pelo pixel mais próximo.</summary>
        public static void Blit(Texture origem, RenderTexture alvo)
        {
            // filterMode is ignored here, whereas Unity samples the source texture with its
            // filter.
            for (var y = 0; y < alvo.height; y++)
                for (var x = 0; x < alvo.width; x++)
                    alvo.pixels[y * alvo.width + x] = origem.pixels[y * origem.height / alvo.height * origem.width + x * origem.width / alvo.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>PNG de cima para baixo, como a textura aparece.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var png = PngBuilder.Create(tex.width, tex.height, true);
            for (var y = 0; y < tex.height; y++)
                for (var x = 0; x < tex.width; x++)
                {
                    var c = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    png.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            return png.Save();
        }

        /// <summary>
        /// This always returns true here, whereas Unity returns false for data that is not a valid
        /// image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] dados)
        {
            var png = Png.Open(new MemoryStream(dados));
            tex.Redimensionar(png.Width, png.Height);
            for (var y = 0; y < png.Height; y++)
                for (var x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    tex.pixels[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>O pivô vem em fração (0–1) e fica guardado em pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed at true here, whereas in Unity it depends on the graphics device.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    /// <summary>A caixa que a linha de visada e a mira testam.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> Todos = new();
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled = true;
        /// <summary>
        /// Every collider here is an axis-aligned box taken from center and size, with rotation and
        /// scale ignored. In Unity these fields belong only to BoxCollider, and bounds follow the
        /// transform.
        /// </summary>
        public Bounds bounds => new(transform.position + center, size);
        public Collider() => Todos.Add(this);
    }

    public class BoxCollider : Collider { }

    /// <summary>A caixa desenhada na cor do objeto pelo renderizador simples.</summary>
    public class Renderer : Component
    {
        internal static readonly List<Renderer> Todos = new();
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public Color32 cor = new(128, 128, 128, 255);
        public bool enabled = true;
        public Bounds bounds => new(transform.position + center, size);
        public Renderer() => Todos.Add(this);
    }

    public class MeshRenderer : Renderer { }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 inicio, Vector3 fim, out RaycastHit hit) =>
            Raycast(inicio, fim - inicio, out hit, Vector3.Distance(inicio, fim));

        /// <summary>O primeiro Collider ativo que o raio corta, pelo teste de lâminas contra a caixa.</summary>
        public static bool Raycast(Vector3 origem, Vector3 direcao, out RaycastHit hit, float distancia)
        {
            hit = default;
            var d = direcao.normalized;
            var melhor = distancia;
            Collider.Todos.RemoveAll(c => !c);
            foreach (var c in Collider.Todos)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                var b = c.bounds;
                // Because t0 starts at 0, a ray that begins inside a box hits that box at distance
                // 0. Unity's Raycast does not detect colliders that contain the ray's origin, and
                // it also takes a layer mask, which this stub lacks.
                float t0 = 0f, t1 = melhor;
                var corta = true;
                for (var e = 0; e < 3 && corta; e++)
                {
                    if (Mathf.Abs(d[e]) < 1e-8f)
                    {
                        corta = origem[e] >= b.min[e] && origem[e] <= b.max[e];
                        continue;
                    }
                    var ta = (b.min[e] - origem[e]) / d[e];
                    var tb = (b.max[e] - origem[e]) / d[e];
                    t0 = Mathf.Max(t0, Mathf.Min(ta, tb));
                    t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                    corta = t0 <= t1;
                }
                if (corta && t0 < melhor)
                {
                    melhor = t0;
                    hit = new RaycastHit { collider = c, point = origem + d * t0, distance = t0 };
                }
            }
            return hit.collider != null;
        }
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> Todas = new();
        static readonly List<(int quadro, AsyncGPUReadbackRequest pedido, System.Action<AsyncGPUReadbackRequest> volta)> Leituras = new();
        readonly List<(CameraEvent, CommandBuffer)> comandos = new();
        public float fieldOfView = 65f;
        public float nearClipPlane = 0.1f;
        /// <summary>
        /// The size is fixed at 1920×1080 here, whereas Unity gives the pixel size of the camera's
        /// viewport.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        public static readonly Color32 Ceu = new(135, 180, 230, 255);
        public static readonly Color32 Chao = new(90, 110, 60, 255);

        public Camera() => Todas.Add(this);
        /// <summary>
        /// This returns the first enabled camera, whereas Unity returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Todas.FirstOrDefault(c => c && c.enabled);

        /// <summary>
        /// The event is stored but never used: at the end of each frame, every buffer's targets
        /// receive this camera's image, whatever event was given.
        /// </summary>
        public void AddCommandBuffer(CameraEvent quando, CommandBuffer buffer) => comandos.Add((quando, buffer));
        public void RemoveCommandBuffer(CameraEvent quando, CommandBuffer buffer) => comandos.Remove((quando, buffer));

        (Vector3 direita, Vector3 cima) Base()
        {
            var f = transform.forward;
            var direita = Vector3.Cross(Vector3.up, f).normalized;
            if (direita == Vector3.zero) direita = new Vector3(1, 0, 0);
            return (direita, Vector3.Cross(f, direita));
        }

        /// <summary>Projeção em perspectiva: x e y em pixels a partir do canto de baixo, z a profundidade em metros.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var (direita, cima) = Base();
            var d = p - transform.position;
            var z = Vector3.Dot(d, transform.forward);
            var meia = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var aspecto = pixelWidth / (float)pixelHeight;
            var x = Vector3.Dot(d, direita) / (z * meia * aspecto);
            var y = Vector3.Dot(d, cima) / (z * meia);
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, z);
        }

        /// <summary>
        /// A imagem da câmera em w×h: céu acima do horizonte, chão abaixo, e a caixa projetada de cada
        /// objeto pintada na cor dele, as mais perto por cima.
        /// </summary>
        internal Color32[] Desenhar(int w, int h)
        {
            var (direita, cima) = Base();
            var meia = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var tela = new Color32[w * h];
            for (var y = 0; y < h; y++)
            {
                // A direita é horizontal: só a altura da linha decide entre céu e chão.
                var dy = (transform.forward + cima * (((y + 0.5f) / h * 2f - 1f) * meia)).y;
                for (var x = 0; x < w; x++) tela[y * w + x] = dy > 0f ? Ceu : Chao;
            }
            Renderer.Todos.RemoveAll(r => !r);
            var visiveis = Renderer.Todos.Where(r => r.enabled && r.gameObject.activeInHierarchy)
                .OrderByDescending(r => Vector3.Dot(r.bounds.center - transform.position, transform.forward));
            foreach (var r in visiveis)
            {
                var b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (var i = 0; i < 8; i++)
                {
                    var canto = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    var s = WorldToScreenPoint(canto);
                    if (s.z < nearClipPlane) continue;
                    x0 = Mathf.Min(x0, s.x); x1 = Mathf.Max(x1, s.x);
                    y0 = Mathf.Min(y0, s.y); y1 = Mathf.Max(y1, s.y);
                }
                if (x0 > x1) continue;
                var ex = w / (float)pixelWidth;
                var ey = h / (float)pixelHeight;
                for (var y = Mathf.Max(0, Mathf.RoundToInt(y0 * ey)); y < Mathf.Min(h, Mathf.RoundToInt(y1 * ey)); y++)
                    for (var x = Mathf.Max(0, Mathf.RoundToInt(x0 * ex)); x < Mathf.Min(w, Mathf.RoundToInt(x1 * ex)); x++)
                        tela[y * w + x] = r.cor;
            }
            return tela;
        }

        internal static void Ler(AsyncGPUReadbackRequest pedido, System.Action<AsyncGPUReadbackRequest> volta) =>
            Leituras.Add((Time.frameCount, pedido, volta));

        /// <summary>Fim do quadro: as leituras pedidas antes voltam, e os CommandBuffers copiam a imagem.</summary>
        internal static void FimDoQuadro()
        {
            foreach (var l in Leituras.Where(l => l.quadro < Time.frameCount).ToList())
            {
                Leituras.Remove(l);
                l.volta(l.pedido);
            }
            Todas.RemoveAll(c => !c);
            foreach (var camera in Todas.Where(c => c.enabled))
                foreach (var (_, buffer) in camera.comandos)
                    foreach (var alvo in buffer.alvos)
                        camera.Desenhar(alvo.width, alvo.height).CopyTo(alvo.pixels, 0);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta;
        /// <summary>
        /// This assumes a centered pivot and ignores anchors, whereas Unity's rect starts at minus
        /// the pivot times the size.
        /// </summary>
        public Rect rect => new(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis eixo, float tamanho)
        {
            if (eixo == Axis.Horizontal) sizeDelta.x = tamanho;
            else sizeDelta.y = tamanho;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
        public Sprite sprite;
    }

    public class Text : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class Toggle : Behaviour
    {
        /// <summary>
        /// This is a plain field, so setting it raises nothing; Unity's Toggle invokes
        /// onValueChanged, which this stub does not have.
        /// </summary>
        public bool isOn;
        public bool interactable = true;
        public void SetIsOnWithoutNotify(bool valor) => isOn = valor;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterEverything }
    public enum BuiltinRenderTextureType { CurrentActive }

    public class CommandBuffer
    {
        internal readonly List<RenderTexture> alvos = new();
        public string name { get; set; }
        public void Blit(BuiltinRenderTextureType origem, RenderTexture alvo) => alvos.Add(alvo);
    }

    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] dados;
        public bool hasError => dados == null;
        public int width { get; internal set; }
        public int height { get; internal set; }
        /// <summary>
        /// This works only when T is Color32, because the array is cast rather than reinterpreted;
        /// Unity can view the data as any struct type. The layer argument is ignored.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new((T[])(object)dados.Clone());
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Os pixels de agora voltam num quadro seguinte.</summary>
        public static void Request(Texture origem, int mip, TextureFormat formato, System.Action<AsyncGPUReadbackRequest> volta) =>
            Camera.Ler(new AsyncGPUReadbackRequest { dados = (Color32[])origem.pixels.Clone(), width = origem.width, height = origem.height }, volta);
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] itens;
        public NativeArray(T[] itens) => this.itens = itens;
        public int Length => itens.Length;
        public T this[int i] => itens[i];
        public T[] ToArray() => (T[])itens.Clone();
    }
}
