/*
 * Gives each player account a fixed palette colour and paints the map with it. On the server,
 * AtualizarServidor runs at most every 2 s. It loads the tab-separated file once, gives each new
 * account the least-used colour, saves the file and broadcasts the table when a new account
 * appeared. Enviar sends the table to one peer. On clients, RPC_Cores replaces the received table
 * and asks the minimap to refresh its pins. The UpdatePins postfix then tints player icons and
 * names. AtualizarJogador runs each second to enforce public position and tint the player's own
 * arrows.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo;

/// <summary>
/// Cada conta ganha uma cor fixa: o servidor escolhe a menos usada, grava
/// num arquivo e manda a tabela a todos; os clientes pintam com ela o ícone
/// e o nome dos jogadores no mapa e a própria seta.
/// </summary>
static class Cores
{
    /// <summary>
    /// Throttle periods in seconds, compared with Time.time through proximoServidor and
    /// proximoJogador.
    /// </summary>
    private const float IntervaloDoServidor = 2f;
    private const float IntervaloDoJogador = 1f;

    /// <summary>
    /// Colours are stored, sent and cached by index, and index i pairs with Nomes[i]. Range checks
    /// use Paleta.Length, so both arrays must keep the same length and order, or saved files and
    /// received tables will point at other colours.
    /// </summary>
    internal static readonly Color32[] Paleta =
    {
        new Color32(229, 57, 53, 255),
        new Color32(30, 110, 235, 255),
        new Color32(253, 216, 53, 255),
        new Color32(150, 50, 200, 255),
        new Color32(251, 140, 0, 255),
        new Color32(0, 200, 220, 255),
        new Color32(240, 80, 160, 255),
        new Color32(100, 200, 60, 255),
        new Color32(245, 245, 245, 255),
        new Color32(45, 45, 45, 255),
    };

    internal static readonly string[] Nomes =
    {
        "red", "blue", "yellow", "purple", "orange", "cyan", "pink", "green", "white", "black",
    };

    /// <summary>
    /// Server table mapping account id to (palette index, last seen character name), mirrored in
    /// the file by Salvar.
    /// </summary>
    private static readonly Dictionary<string, (int cor, string nome)> DoServidor = new();
    /// <summary>
    /// Client table, filled only by RPC_Cores, mapping account id to palette index. While it is
    /// empty the pin postfix paints nothing.
    /// </summary>
    private static readonly Dictionary<string, int> PorConta = new();
    /// <summary>
    /// Tinted sprites cached per palette index by Peao. Reiniciar does not clear them.
    /// </summary>
    private static readonly Sprite[] Peoes = new Sprite[Paleta.Length];

    /// <summary>
    /// Set before reading, so a missing or unreadable file is not read again. The server then keeps
    /// assigning from whatever was loaded.
    /// </summary>
    private static bool carregado;
    private static float proximoServidor;
    private static float proximoJogador;
    /// <summary>
    /// Once true, Peao never tries again, and only names and arrows get colour.
    /// </summary>
    private static bool peaoFalhou;
    /// <summary>
    /// The arrow's colour before any tinting, captured on the first paint and restored when there
    /// is no colour.
    /// </summary>
    private static Color? amareloDaSeta;

    /// <summary>
    /// Creates the folder on every call, so both the colour file and the PNG export can write into
    /// it.
    /// </summary>
    private static string Arquivo()
    {
        string pasta = Path.Combine(Paths.ConfigPath, "ValheimCartographer");
        Directory.CreateDirectory(pasta);
        return Path.Combine(pasta, "cores-dos-jogadores.txt");
    }

    /// <summary>
    /// Returns null for an empty or "none" platform id. Such players never receive or show a
    /// colour.
    /// </summary>
    private static string Conta(ZNet.PlayerInfo jogador)
    {
        string id = jogador.m_userInfo.m_id.ToString();
        if (string.IsNullOrEmpty(id) || id == Splatform.PlatformUserID.None.ToString())
        {
            return null;
        }
        return id;
    }

    /// <summary>
    /// Clears only the client table. The server table and the carregado flag survive.
    /// </summary>
    internal static void Reiniciar()
    {
        PorConta.Clear();
    }

    private static void Carregar()
    {
        carregado = true;
        DoServidor.Clear();
        string arquivo = Arquivo();
        if (!File.Exists(arquivo))
        {
            return;
        }
        try
        {
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                string[] partes = linha.Split('\t');
                // Expected line: account, tab, palette index, then optionally tab and character
                // name. For example "abc\t2\tHero" gives colour 2 (yellow) and name Hero. Lines
                // starting with #, lines with fewer than two fields and out-of-range indexes are
                // skipped. A repeated account keeps its last line.
                if (partes.Length >= 2 && !linha.StartsWith("#")
                    && int.TryParse(partes[1], out int cor) && cor >= 0 && cor < Paleta.Length)
                {
                    DoServidor[partes[0]] = (cor, partes.Length >= 3 ? partes[2] : "");
                }
            }
            Plugin.Log.LogInfo($"Cores de {DoServidor.Count} jogadores carregadas");
        }
        catch (System.Exception e)
        {
            // Entries parsed before the exception stay in DoServidor. Accounts after that point
            // get a new colour on the next pass.
            Plugin.Log.LogError("Não consegui ler " + arquivo + " (" + e.Message + "); as cores serão dadas de novo");
        }
    }

    private static void Salvar()
    {
        try
        {
            // The header starts with #, so Carregar skips it when reading back.
            List<string> linhas = new() { "# conta\tcor (0 = " + string.Join(", ", Nomes) + ")\tpersonagem" };
            foreach (var par in DoServidor)
            {
                linhas.Add($"{par.Key}\t{par.Value.cor}\t{par.Value.nome}");
            }
            string arquivo = Arquivo();
            // Writes a temporary file first and swaps it in. An interrupted write leaves the
            // previous file intact, and File.Replace keeps the replaced copy as .bak.
            string temporario = arquivo + ".tmp";
            File.WriteAllLines(temporario, linhas);
            if (File.Exists(arquivo))
            {
                File.Replace(temporario, arquivo, arquivo + ".bak");
            }
            else
            {
                File.Move(temporario, arquivo);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Não consegui gravar as cores dos jogadores: " + e.Message);
        }
    }

    /// <summary>No servidor: dá cor a quem chegou sem uma e avisa todos.</summary>
    internal static void AtualizarServidor()
    {
        if (Time.time < proximoServidor)
        {
            return;
        }
        proximoServidor = Time.time + IntervaloDoServidor;
        if (!carregado)
        {
            Carregar();
        }
        // Only new accounts trigger a broadcast. A name change is saved but not sent, because the
        // table carries only account and colour.
        bool novos = false;
        foreach (ZNet.PlayerInfo jogador in ZNet.instance.GetPlayerList())
        {
            string conta = Conta(jogador);
            if (conta == null)
            {
                continue;
            }
            if (!DoServidor.TryGetValue(conta, out var salvo))
            {
                // Counts usage over every saved account, including players who are offline.
                int cor = CorLivre();
                DoServidor[conta] = (cor, jogador.m_name);
                Plugin.Log.LogInfo(jogador.m_name + " ganhou a cor " + Nomes[cor]);
                // Saves once per new account, so several arrivals in one pass write the file
                // several times.
                Salvar();
                novos = true;
            }
            else if (salvo.nome != jogador.m_name)
            {
                DoServidor[conta] = (salvo.cor, jogador.m_name);
                Salvar();
            }
        }
        if (novos)
        {
            // 0L is the routed-RPC broadcast target, so every peer receives the full table.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.RpcCores, Tabela());
        }
    }

    /// <summary>A cor menos usada; no empate, a primeira da paleta.</summary>
    private static int CorLivre()
    {
        // Example: with usage counts [1,0,1,1,...], index 1 wins. Ties keep the lowest index, so
        // an 11th account with all ten colours used once gets index 0 (red) again.
        int[] usos = new int[Paleta.Length];
        foreach (var salvo in DoServidor.Values)
        {
            usos[salvo.cor]++;
        }
        int melhor = 0;
        for (int i = 1; i < usos.Length; i++)
        {
            if (usos[i] < usos[melhor])
            {
                melhor = i;
            }
        }
        return melhor;
    }

    private static ZPackage Tabela()
    {
        ZPackage pacote = new();
        // Wire format is the count followed by (account string, int index) pairs. RPC_Cores reads
        // them in the same order.
        pacote.Write(DoServidor.Count);
        foreach (var par in DoServidor)
        {
            pacote.Write(par.Key);
            pacote.Write(par.Value.cor);
        }
        return pacote;
    }

    /// <summary>
    /// Loads the file first, so a peer sent the table before the first server pass still gets the
    /// saved colours.
    /// </summary>
    internal static void Enviar(long destino)
    {
        if (!carregado)
        {
            Carregar();
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(destino, Rede.RpcCores, Tabela());
    }

    internal static void RPC_Cores(long remetente, ZPackage pacote)
    {
        // A dedicated server has no map to paint.
        if (ZNet.instance.IsDedicated())
        {
            return;
        }
        // Replaces the table instead of merging it, so accounts absent from the new table lose
        // their colour.
        PorConta.Clear();
        int total = pacote.ReadInt();
        for (int i = 0; i < total; i++)
        {
            string conta = pacote.ReadString();
            int cor = pacote.ReadInt();
            // An invalid index is still read before being dropped, which keeps the rest of the
            // package aligned.
            if (cor >= 0 && cor < Paleta.Length)
            {
                PorConta[conta] = cor;
            }
        }
        if (Minimap.instance != null)
        {
            // Makes the minimap rerun UpdatePins, so the postfix repaints right away.
            Minimap.instance.m_pinUpdateRequired = true;
        }
    }

    /// <summary>
    /// -1 means no colour. Every caller treats a negative value as "leave the default".
    /// </summary>
    private static int CorDe(ZNet.PlayerInfo jogador)
    {
        string conta = Conta(jogador);
        if (conta == null || !PorConta.TryGetValue(conta, out int cor))
        {
            return -1;
        }
        return cor;
    }

    /// <summary>
    /// Finds the local player's entry by matching its character ZDOID. Returns -1 when the player
    /// is not listed or has no colour yet.
    /// </summary>
    internal static int Minha()
    {
        Player jogador = Player.m_localPlayer;
        if (jogador == null || ZNet.instance == null)
        {
            return -1;
        }
        ZDOID id = jogador.GetZDOID();
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
        {
            if (info.m_characterID == id)
            {
                return CorDe(info);
            }
        }
        return -1;
    }

    internal static string Resumo()
    {
        int minha = Minha();
        return $"Your color: {(minha >= 0 ? Nomes[minha] : "none yet")}. Colors received for {PorConta.Count} players.";
    }

    /// <summary>Grava os ícones pintados lado a lado num PNG; devolve o caminho.</summary>
    internal static string GravarPeoes()
    {
        // Stops at the first sprite that cannot be made and returns null without writing anything.
        Sprite[] peoes = new Sprite[Paleta.Length];
        for (int i = 0; i < Paleta.Length; i++)
        {
            peoes[i] = Peao(i);
            if (peoes[i] == null)
            {
                return null;
            }
        }
        // Every tinted sprite comes from the same original icon, so the first one's size fits all.
        // For a 32×32 icon the strip is 320×32, and icon i starts at x = i×32.
        int largura = peoes[0].texture.width;
        int altura = peoes[0].texture.height;
        Texture2D textura = new(largura * Paleta.Length, altura, TextureFormat.RGBA32, false);
        for (int i = 0; i < Paleta.Length; i++)
        {
            textura.SetPixels32(i * largura, 0, largura, altura, peoes[i].texture.GetPixels32());
        }
        textura.Apply();
        string caminho = Path.Combine(Path.GetDirectoryName(Arquivo()), "player-icons.png");
        File.WriteAllBytes(caminho, ImageConversion.EncodeToPNG(textura));
        // Only the strip texture is destroyed. The cached sprites keep their own textures.
        Object.Destroy(textura);
        return caminho;
    }

    /// <summary>No cliente: mantém a posição pública, se pedido, e pinta a seta.</summary>
    internal static void AtualizarJogador()
    {
        if (Time.time < proximoJogador || Minimap.instance == null || ZNet.instance == null)
        {
            return;
        }
        proximoJogador = Time.time + IntervaloDoJogador;
        Toggle publico = Minimap.instance.m_publicPosition;
        // With the setting on, the position is made public each second and the toggle is locked
        // on. Turning the setting off only unlocks the toggle; it does not stop sharing.
        if (Plugin.JogadoresVisiveis.Value)
        {
            if (!ZNet.instance.IsReferencePositionPublic())
            {
                ZNet.instance.SetPublicReferencePosition(true);
            }
            if (publico != null)
            {
                publico.SetIsOnWithoutNotify(true);
                publico.interactable = false;
            }
        }
        else if (publico != null && !publico.interactable)
        {
            publico.interactable = true;
        }
        int cor = Minha();
        PintarSeta(Minimap.instance.m_smallMarker, cor);
        PintarSeta(Minimap.instance.m_largeMarker, cor);
    }

    private static void PintarSeta(RectTransform seta, int cor)
    {
        Image imagem = seta != null ? seta.GetComponent<Image>() : null;
        if (imagem == null)
        {
            return;
        }
        // The first arrow image seen sets the remembered colour for both arrows.
        if (!amareloDaSeta.HasValue)
        {
            amareloDaSeta = imagem.color;
        }
        Color desejada = cor >= 0 ? (Color)Paleta[cor] : amareloDaSeta.Value;
        // Assigns only when the colour differs, avoiding a UI change every second.
        if (imagem.color != desejada)
        {
            imagem.color = desejada;
        }
    }

    /// <summary>
    /// O ícone de jogador do jogo, com as partes vermelhas trocadas pela cor.
    /// Se falhar uma vez, desiste e fica só com nomes e seta coloridos.
    /// </summary>
    private static Sprite Peao(int cor)
    {
        if (Peoes[cor] != null)
        {
            return Peoes[cor];
        }
        // Gives up at once after a past failure or when there is no minimap.
        Sprite original = peaoFalhou || Minimap.instance == null
            ? null
            : Minimap.instance.GetSprite(Minimap.PinType.Player);
        if (original == null)
        {
            return null;
        }
        try
        {
            Color32[] pixels = Icones.LerPixels(original, out int largura, out int altura);
            Color32 tinta = Paleta[cor];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Only reddish pixels change: red must exceed both green and blue by more than 35.
                // Their red level scales the palette colour. For example, red 200 gives
                // 200/255×1.05 ≈ 0.82, so blue (30,110,235) becomes (24,90,193) after byte
                // truncation. Min clamps bright pixels, since red 255 gives a factor of 1.05.
                // Alpha is kept.
                if (p.a > 0 && p.r > p.g + 35 && p.r > p.b + 35)
                {
                    float brilho = p.r / 255f * 1.05f;
                    pixels[i] = new Color32(
                        (byte)Mathf.Min(255f, tinta.r * brilho),
                        (byte)Mathf.Min(255f, tinta.g * brilho),
                        (byte)Mathf.Min(255f, tinta.b * brilho),
                        p.a);
                }
            }
            Texture2D textura = new(largura, altura, TextureFormat.RGBA32, false);
            textura.wrapMode = TextureWrapMode.Clamp;
            textura.SetPixels32(pixels);
            textura.Apply();
            // Converts the pivot from pixels into the 0–1 fraction that Sprite.Create expects, so
            // the tinted icon sits on the map like the original.
            Vector2 pivo = new(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height);
            Sprite pintado = Sprite.Create(textura, new Rect(0f, 0f, largura, altura), pivo, original.pixelsPerUnit);
            pintado.name = "vc_player_" + Nomes[cor];
            Peoes[cor] = pintado;
            return pintado;
        }
        catch (System.Exception e)
        {
            // Any exception disables icon tinting for the rest of the session.
            peaoFalhou = true;
            Plugin.Log.LogWarning("Não consegui pintar o ícone dos jogadores (" + e.Message + "); só os nomes e a seta ficam coloridos");
            return null;
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private static class PintarJogadores
    {
        private static void Postfix(Minimap __instance)
        {
            List<Minimap.PinData> pinos = __instance.m_playerPins;
            List<ZNet.PlayerInfo> jogadores = __instance.m_tempPlayerInfo;
            // Pins and player infos are matched by position, so the postfix does nothing when the
            // counts differ.
            if (pinos.Count != jogadores.Count || PorConta.Count == 0)
            {
                return;
            }
            for (int i = 0; i < pinos.Count; i++)
            {
                int cor = CorDe(jogadores[i]);
                if (cor < 0)
                {
                    continue;
                }
                Minimap.PinData pino = pinos[i];
                Sprite peao = Peao(cor);
                // Both the pin data and its on-screen image are updated, and each only when it
                // differs.
                if (peao != null && pino.m_icon != peao)
                {
                    pino.m_icon = peao;
                }
                if (peao != null && pino.m_iconElement != null && pino.m_iconElement.sprite != peao)
                {
                    pino.m_iconElement.sprite = peao;
                }
                Color tinta = Paleta[cor];
                // Name pins can be absent, so the text is checked before it is coloured.
                if (pino.m_NamePinData?.PinNameText != null && pino.m_NamePinData.PinNameText.color != tinta)
                {
                    pino.m_NamePinData.PinNameText.color = tinta;
                }
            }
        }
    }
}
