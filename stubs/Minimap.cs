// Stand-in for Valheim's map (Minimap), not the real game: explored bits, pins with their UI, player pins.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a grid of explored map pixels and a fog texture, and turns world positions into pixels
/// with the world centre at the middle of the grid. Each Update explores a circle around the local
/// player, then keeps one player pin for each other player whose position is public. It then gives
/// every pin a UI element whose size and name visibility follow the map mode. ResetAndExplore
/// rebuilds the fog from given bits. Descrever reads that state back as text lines for a console
/// command.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public BitArray m_explored, m_exploredOthers;
    public Texture2D m_fogTexture;
    public bool m_hasGenerated;
    public MapMode m_mode = MapMode.Small;
    public bool m_pinUpdateRequired;
    public float m_pinSizeSmall = 20f, m_pinSizeLarge = 30f;
    public readonly List<PinData> m_pins = new();
    public readonly List<PinData> m_playerPins = new();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new();
    public Toggle m_publicPosition;
    public RectTransform m_smallMarker, m_largeMarker;
    readonly Dictionary<PinType, Sprite> sprites = new();
    MapMode modoDosPinos;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_publicPosition = new GameObject("PublicPosition").AddComponent<Toggle>();
        m_smallMarker = Seta("SmallMarker");
        m_largeMarker = Seta("LargeMarker");
    }

    static RectTransform Seta(string nome)
    {
        var go = new GameObject(nome, typeof(RectTransform));
        go.AddComponent<Image>().color = Color.yellow;
        return (RectTransform)go.transform;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode modo) => m_mode = modo;

    public Sprite GetSprite(PinType tipo)
    {
        if (!sprites.TryGetValue(tipo, out var s) || s == null) sprites[tipo] = s = Prefabs.Icone(tipo.ToString(), tipo == PinType.Player);
        return s;
    }

    public PinData AddPin(Vector3 pos, PinType tipo, string nome, bool save, bool isChecked)
    {
        var pino = new PinData { m_pos = pos, m_type = tipo, m_name = nome, m_save = save, m_checked = isChecked, m_icon = GetSprite(tipo) };
        m_pins.Add(pino);
        return pino;
    }

    public void RemovePin(PinData pino)
    {
        if (pino.m_uiElement != null) Destroy(pino.m_uiElement.gameObject);
        m_pins.Remove(pino);
    }

    public void Explore(Vector3 p, float raio)
    {
        var r = Mathf.FloorToInt(raio / m_pixelSize);
        var (cx, cy) = Pixel(p);
        var mudou = false;
        for (var y = cy - r; y <= cy + r; y++)
            for (var x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    mudou |= Explore(x, y);
        if (mudou) m_fogTexture.Apply();
    }

    (int, int) Pixel(Vector3 p) => (Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f));

    /// <summary>Liga o bit (x, y) e clareia a névoa ali; false se já estava explorado.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        var i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0, 0, 0, 0));
        return true;
    }

    /// <summary>Refaz a névoa do zero a partir dos bits dados.</summary>
    public void ResetAndExplore(BitArray explorado, BitArray dosOutros)
    {
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(dosOutros);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        for (var i = 0; i < explorado.Length; i++)
            if (explorado[i]) Explore(i % m_textureSize, i / m_textureSize);
    }

    void Update()
    {
        m_hasGenerated = true;
        var jogador = Player.m_localPlayer;
        if (jogador != null) Explore(jogador.transform.position, m_exploreRadius);
        m_publicPosition.isOn = ZNet.instance.IsReferencePositionPublic();
        AtualizarJogadores();
        UpdatePins();
    }

    /// <summary>Um pino por outro jogador de posição pública, pareado pelo índice com m_tempPlayerInfo.</summary>
    void AtualizarJogadores()
    {
        var eu = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : default;
        m_tempPlayerInfo = ZNet.instance.GetPlayerList().Where(j => j.m_publicPosition && j.m_characterID != eu).ToList();
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            RemovePin(m_playerPins[^1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        while (m_playerPins.Count < m_tempPlayerInfo.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (var i = 0; i < m_playerPins.Count; i++)
        {
            m_playerPins[i].m_name = m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_pos = m_tempPlayerInfo[i].m_position;
        }
    }

    /// <summary>Dá a cada pino seu elemento de interface, no tamanho do modo, com ícone e nome.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        var refazer = m_pinUpdateRequired || modoDosPinos != m_mode;
        m_pinUpdateRequired = false;
        modoDosPinos = m_mode;
        var tamanho = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (var pino in m_pins)
        {
            if (pino.m_uiElement == null)
            {
                var go = new GameObject("pin", typeof(RectTransform));
                pino.m_uiElement = (RectTransform)go.transform;
                pino.m_iconElement = go.AddComponent<Image>();
                var nome = new GameObject("name");
                nome.transform.SetParent(go.transform);
                pino.m_NamePinData = new PinNameData { PinNameGameObject = nome, PinNameText = nome.AddComponent<Text>() };
                refazer = true;
            }
            if (refazer)
            {
                pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tamanho);
                pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, tamanho);
                pino.m_NamePinData.PinNameGameObject.SetActive(m_mode == MapMode.Large);
                pino.m_NamePinData.PinNameText.color = Color.white;
            }
            pino.m_iconElement.sprite = pino.m_icon;
            pino.m_NamePinData.PinNameText.text = Localization.instance.Localize(pino.m_name);
        }
    }

    static string Icone(Image i) => i.sprite == null ? "none" : $"{i.sprite.name} {i.sprite.texture.width}x{i.sprite.texture.height}";

    /// <summary>O que o mapa mostra, para o comando map: parte explorada, pinos e jogadores.</summary>
    internal IEnumerable<string> Descrever()
    {
        var explorados = 0;
        foreach (bool b in m_explored) if (b) explorados++;
        yield return $"Map ({m_mode}): explored {100.0 * explorados / m_explored.Length:0.0000}% ({explorados} of {m_explored.Length} pixels)";
        foreach (var p in m_pins.Where(p => p.m_type != PinType.Player && p.m_uiElement != null))
        {
            var nome = p.m_NamePinData.PinNameGameObject.activeSelf ? p.m_NamePinData.PinNameText.text : "(name hidden)";
            yield return $"  pin {nome} at {p.m_pos}, icon {Icone(p.m_iconElement)}, size {p.m_uiElement.rect.width:0}";
        }
        foreach (var p in m_playerPins.Where(p => p.m_uiElement != null))
            yield return $"  player {p.m_NamePinData.PinNameText.text} at {p.m_pos}, name color {(Color32)p.m_NamePinData.PinNameText.color}, icon {Icone(p.m_iconElement)}";
        yield return $"  own arrow color {(Color32)m_smallMarker.GetComponent<Image>().color}; public position {(m_publicPosition.isOn ? "on" : "off")}" +
            (m_publicPosition.interactable ? "" : " (locked)");
    }
}
