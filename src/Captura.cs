/*
 * Takes a downscaled copy of a camera's final image through a command buffer, reads it back from
 * the GPU asynchronously, and samples colors from it in CIELAB. Pedir attaches the buffer for one
 * frame. Atualizar, called on a later frame, detaches the buffer and starts the readback. AoLer
 * then stores the pixels and the time they arrived. Only one request or readback runs at a time,
 * and Cor refuses data older than Validade. Gravar writes the last pixels to a PNG.
 */
using BepInEx;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cartografo;

// Copia reduzida da tela da camera, lida pela GPU; a captura so vale por 1 s
static class Captura
{
    const int Largura = 480;
    const float Validade = 1f;
    static RenderTexture alvo;
    static CommandBuffer comando;
    static Camera cameraAnexada;
    static int quadroDoPedido = -1;
    static bool lendo;
    static float quando = -10f;
    static Color32[] pixels;
    static int largura, altura;

    internal static bool Disponivel => pixels != null && Time.time - quando <= Validade;

    internal static void Pedir(Camera camera)
    {
        // A non-negative quadroDoPedido means a buffer is attached and waiting, and lendo means a
        // readback is in flight; either one blocks a new request.
        if (quadroDoPedido >= 0 || lendo || camera == null || !SystemInfo.supportsAsyncGPUReadback) return;
        // The height keeps the camera's aspect at 480 wide, so 1920x1080 gives 270.
        var altura = Mathf.Max(1, Mathf.RoundToInt(Largura * camera.pixelHeight / (float)camera.pixelWidth));
        // The texture and command buffer are rebuilt only when the height changes, since the blit
        // is recorded against this texture.
        if (alvo == null || alvo.height != altura)
        {
            if (alvo != null) alvo.Release();
            alvo = new RenderTexture(Largura, altura, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            alvo.Create();
            comando = new CommandBuffer { name = "Valheim Cartographer capture" };
            comando.Blit(BuiltinRenderTextureType.CurrentActive, alvo);
        }
        camera.AddCommandBuffer(CameraEvent.AfterEverything, comando);
        cameraAnexada = camera;
        quadroDoPedido = Time.frameCount;
    }

    internal static void Atualizar()
    {
        // Waits at least one frame after Pedir, so the attached blit has run before the readback
        // starts.
        if (quadroDoPedido < 0 || Time.frameCount <= quadroDoPedido) return;
        if (cameraAnexada != null) cameraAnexada.RemoveCommandBuffer(CameraEvent.AfterEverything, comando);
        quadroDoPedido = -1;
        lendo = true;
        // The result arrives later in AoLer; until then lendo keeps Pedir from starting another
        // capture.
        AsyncGPUReadback.Request(alvo, 0, TextureFormat.RGBA32, AoLer);
    }

    static void AoLer(AsyncGPUReadbackRequest pedido)
    {
        // Cleared even on error, so Pedir can try again.
        lendo = false;
        if (pedido.hasError) return;
        pixels = pedido.GetData<Color32>(0).ToArray();
        largura = pedido.width;
        altura = pedido.height;
        quando = Time.time;
    }

    internal static bool Cor(Camera camera, Vector2 tela, out Vector3 lab)
    {
        lab = Vector3.zero;
        if (!Disponivel) return false;
        // Screen coordinates are scaled to the capture size; for example, x = 960 on a 1920-wide
        // camera maps to 240.
        var x = Mathf.RoundToInt(tela.x / camera.pixelWidth * largura);
        var y = Mathf.RoundToInt(tela.y / camera.pixelHeight * altura);
        // The config flag flips rows when the readback comes out upside down relative to screen
        // coordinates.
        if (Plugin.CapturaInvertida.Value) y = altura - 1 - y;
        // The one-pixel margin keeps the 3x3 window inside the pixel array.
        if (x < 1 || y < 1 || x >= largura - 1 || y >= altura - 1) return false;
        // media de 3x3 em torno do ponto
        var cor = Vector3.zero;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var c = pixels[(y + dy) * largura + x + dx];
                cor += new Vector3(c.r, c.g, c.b);
            }
        lab = Lab(cor / 9f);
        return true;
    }

    /// <summary>
    /// Converts 0-255 sRGB to CIELAB with a D65 white. It removes the sRGB gamma, maps linear RGB
    /// to XYZ divided by the white point, then applies the Lab cube-root curve with its linear
    /// segment near black.
    /// </summary>
    static Vector3 Lab(Vector3 rgb)
    {
        float Linear(float c) => c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        var r = Linear(rgb.x / 255f);
        var g = Linear(rgb.y / 255f);
        var b = Linear(rgb.z / 255f);
        var x = (0.4124f * r + 0.3576f * g + 0.1805f * b) / 0.95047f;
        var y = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        var z = (0.0193f * r + 0.1192f * g + 0.9505f * b) / 1.08883f;
        float F(float t) => t > 0.008856f ? Mathf.Pow(t, 1f / 3f) : 7.787f * t + 16f / 116f;
        var fx = F(x); var fy = F(y); var fz = F(z);
        return new Vector3(116f * fy - 16f, 500f * (fx - fy), 200f * (fy - fz));
    }

    // Escreve a captura em PNG no diretorio de config do mod, para o jogador
    // conferir orientacao e conteudo
    internal static string Gravar()
    {
        if (pixels == null) return null;
        var tex = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
        tex.SetPixels32(pixels);
        tex.Apply();
        var pasta = Path.Combine(Paths.ConfigPath, "ValheimCartographer");
        Directory.CreateDirectory(pasta);
        var caminho = Path.Combine(pasta, "capture.png");
        File.WriteAllBytes(caminho, tex.EncodeToPNG());
        // The texture is only needed for encoding, so it is destroyed right after.
        Object.Destroy(tex);
        return caminho;
    }
}
