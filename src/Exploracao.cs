using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cartografo;

/// <summary>
/// Mapa compartilhado. O mapa explorado é um quadrado de 2048×2048 bits.
/// Cada cliente anota os índices que acabou de explorar e os envia de
/// tempos em tempos; o que chega da rede liga os bits e regrava a textura.
/// Quem entra durante a partida recebe o mapa inteiro em fatias.
/// </summary>
static class Exploracao
{
    /// <summary>
    /// 2048 × 2048 = 4,194,304 bits. The bit index is y * 2048 + x.
    /// </summary>
    internal const int Lado = 2048;
    internal const int Fatias = 16;
    /// <summary>
    /// 4,194,304 / 8 / 16 = 32,768 bytes per slice, that is 262,144 bits or 128 map rows.
    /// </summary>
    internal const int BytesPorFatia = Lado * Lado / 8 / Fatias;
    internal const int IndicesPorMensagem = 10000;

    private const float IntervaloDeEnvio = 5f;
    /// <summary>
    /// At the cap, newly explored indices are dropped until the next send empties the list.
    /// </summary>
    private const int MaximoPendentes = 200000;
    private const int LimiteParaRefazerTudo = 20000;

    private static readonly List<int> Pendentes = new();
    private static float proximoEnvio;
    private static bool aplicandoDoServidor;
    private static byte[] inicial;
    private static int fatiasIniciais;

    internal static void Reiniciar()
    {
        Pendentes.Clear();
        inicial = null;
        fatiasIniciais = 0;
    }

    /// <summary>
    /// Toda vez que um bit vai de 0 a 1, anota o índice para enviar depois
    /// — menos quando é o que chegou da rede sendo aplicado.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Explore", new System.Type[] { typeof(int), typeof(int) })]
    private static class AnotarExploracao
    {
        private static void Postfix(Minimap __instance, int x, int y, bool __result)
        {
            // A false result means the bit was already set.
            if (!__result || aplicandoDoServidor || !Plugin.MapaCompartilhado.Value
                || __instance.m_textureSize != Lado || Pendentes.Count >= MaximoPendentes)
            {
                return;
            }
            // Must match the decoding in AplicarIndices: x = i % Lado, y = i / Lado.
            Pendentes.Add((y * Lado) + x);
        }
    }

    /// <summary>Os bits explorados deste cliente, ou null se o mapa não tem o tamanho esperado.</summary>
    internal static byte[] BitsLocais()
    {
        BitArray bits = Minimap.instance?.m_explored;
        if (bits == null || bits.Length != Lado * Lado)
        {
            return null;
        }
        byte[] bytes = new byte[bits.Length / 8];
        bits.CopyTo(bytes, 0);
        return bytes;
    }

    internal static bool FatiaVazia(byte[] bytes, int fatia)
    {
        int inicio = fatia * BytesPorFatia;
        int fim = inicio + BytesPorFatia;
        for (int i = inicio; i < fim; i++)
        {
            if (bytes[i] != 0)
            {
                return false;
            }
        }
        return true;
    }

    internal static byte[] Recortar(byte[] bytes, int fatia)
    {
        byte[] pedaco = new byte[BytesPorFatia];
        System.Buffer.BlockCopy(bytes, fatia * BytesPorFatia, pedaco, 0, BytesPorFatia);
        return pedaco;
    }

    /// <summary>Envia os índices pendentes a cada poucos segundos.</summary>
    internal static void Atualizar()
    {
        if (Pendentes.Count == 0 || Time.time < proximoEnvio || !Rede.Pronto)
        {
            return;
        }
        proximoEnvio = Time.time + IntervaloDeEnvio;
        Rede.Explorei(Pendentes);
        Pendentes.Clear();
    }

    /// <summary>
    /// Fatias do início juntam-se até chegarem todas e são aplicadas de uma
    /// vez; as outras ligam só os bits novos, ou refazem a textura se forem
    /// muitos.
    /// </summary>
    internal static void ReceberFatia(int fatia, bool doInicio, int total, byte[] dados)
    {
        Minimap mapa = Minimap.instance;
        if (mapa == null || mapa.m_textureSize != Lado || dados.Length != BytesPorFatia
            || fatia < 0 || fatia >= Fatias)
        {
            return;
        }
        if (doInicio)
        {
            if (inicial == null)
            {
                // The first slice of the initial map starts a zeroed buffer. Each slice is copied
                // to its own offset.
                inicial = new byte[Lado * Lado / 8];
                fatiasIniciais = 0;
            }
            System.Buffer.BlockCopy(dados, 0, inicial, fatia * BytesPorFatia, BytesPorFatia);
            fatiasIniciais++;
            // The buffer is applied as a whole only after the count reaches total.
            if (fatiasIniciais >= total)
            {
                AplicarBits(inicial);
                inicial = null;
            }
            return;
        }
        List<int> novos = new();
        // Index of the slice's first bit. Slice 1 starts at 262,144, which is row 128.
        int primeiro = fatia * BytesPorFatia * 8;
        for (int i = 0; i < dados.Length; i++)
        {
            if (dados[i] == 0)
            {
                continue;
            }
            for (int bit = 0; bit < 8; bit++)
            {
                int indice = primeiro + (i * 8) + bit;
                // Bit 0 of each byte is the lowest index, the same order BitArray.CopyTo uses.
                if (((dados[i] >> bit) & 1) != 0 && !mapa.m_explored[indice])
                {
                    novos.Add(indice);
                }
            }
        }
        // With many new bits, one full rebuild is used instead of calling Explore for each bit.
        // Zeros elsewhere do not matter because AplicarBits ORs.
        if (novos.Count > LimiteParaRefazerTudo)
        {
            byte[] tudo = new byte[Lado * Lado / 8];
            System.Buffer.BlockCopy(dados, 0, tudo, fatia * BytesPorFatia, BytesPorFatia);
            AplicarBits(tudo);
            return;
        }
        if (novos.Count > 0)
        {
            AplicarIndices(novos);
        }
    }

    /// <summary>Junta (OU) os bits recebidos aos já explorados e refaz a textura.</summary>
    private static void AplicarBits(byte[] bytes)
    {
        Minimap mapa = Minimap.instance;
        if (mapa == null || bytes.Length * 8 != Lado * Lado)
        {
            return;
        }
        // ORing into a copy keeps everything already explored.
        BitArray novosBits = new(mapa.m_explored);
        novosBits.Or(new BitArray(bytes));
        // Makes the Explore postfix ignore these bits, so received bits are not sent back.
        aplicandoDoServidor = true;
        mapa.ResetAndExplore(novosBits, new BitArray(mapa.m_exploredOthers));
        mapa.m_fogTexture.Apply();
        aplicandoDoServidor = false;
    }

    internal static void AplicarIndices(List<int> indices)
    {
        Minimap mapa = Minimap.instance;
        if (mapa == null || mapa.m_textureSize != Lado)
        {
            return;
        }
        bool mudou = false;
        aplicandoDoServidor = true;
        foreach (int indice in indices)
        {
            // Indices outside the map are skipped.
            if (indice >= 0 && indice < Lado * Lado)
            {
                mudou |= mapa.Explore(indice % Lado, indice / Lado);
            }
        }
        aplicandoDoServidor = false;
        if (mudou)
        {
            // The texture is uploaded once per batch, and only if some bit changed.
            mapa.m_fogTexture.Apply();
        }
    }
}
