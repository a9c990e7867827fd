// Stand-in for Valheim's world (objects, zones, prefabs, pieces, the player, items, the console), not the real game.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gives the world's objects ids, prefab hashes, positions and bool values, and sends changes
/// through ZNet. Objects can be written to and read from ZPackage and file bytes. ZNetScene spawns
/// a coloured box from Prefabs for each object within two zones of the local player and destroys
/// boxes that have left that range. Prefabs holds the fixed name lists for ores, locations, build
/// pieces and items, and makes item icons. Game.Start creates the scene and the item database, and,
/// except on a dedicated server, also the player and the map. Piece, Location, Cover, Player and
/// Localization answer the game queries with simple geometry, raycasts and a small word table.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>Um hash que não muda entre execuções (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            var h = (int)2166136261;
            foreach (var c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public struct ZDOID
{
    public long UserID, ID;
    public ZDOID(long userID, long id) { UserID = userID; ID = id; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
}

public static class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
}

/// <summary>Um objeto do mundo: prefab, posição e valores, igual em todos os pares.</summary>
public class ZDO
{
    public ZDOID m_uid;
    int prefab;
    Vector3 posicao;
    readonly Dictionary<int, bool> bools = new();

    internal ZDO(ZDOID id, int prefab, Vector3 posicao) { m_uid = id; this.prefab = prefab; this.posicao = posicao; }
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => posicao;
    public bool GetBool(int chave, bool padrao = false) => bools.TryGetValue(chave, out var v) ? v : padrao;

    /// <summary>A mudança chega ao servidor e a todos os clientes.</summary>
    public void Set(int chave, bool valor)
    {
        bools[chave] = valor;
        ZNet.instance.ZdoMudou(this);
    }

    internal void Escrever(ZPackage p)
    {
        p.Write(m_uid.UserID);
        p.Write(m_uid.ID);
        p.Write(prefab);
        p.Write(posicao);
        p.Write(bools.Count);
        foreach (var par in bools) { p.Write(par.Key); p.Write(par.Value); }
    }

    internal static ZDO Ler(ZPackage p)
    {
        var z = new ZDO(new ZDOID(p.ReadLong(), p.ReadLong()), p.ReadInt(), p.ReadVector3());
        for (var n = p.ReadInt(); n > 0; n--) z.bools[p.ReadInt()] = p.ReadBool();
        return z;
    }

    internal void Copiar(ZDO outro)
    {
        prefab = outro.prefab;
        posicao = outro.posicao;
        bools.Clear();
        foreach (var par in outro.bools) bools[par.Key] = par.Value;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public System.Action<ZDO> m_onZDODestroyed;
    readonly Dictionary<ZDOID, ZDO> objetos = new();
    readonly long dono;
    long proximo;

    public ZDOMan(long dono)
    {
        this.dono = dono;
        instance = this;
    }

    internal IEnumerable<ZDO> Objetos => objetos.Values;

    public ZDO CreateNewZDO(Vector3 posicao, int prefab)
    {
        var z = new ZDO(new ZDOID(dono, ++proximo), prefab, posicao);
        objetos[z.m_uid] = z;
        ZNet.instance.ZdoMudou(z);
        return z;
    }

    public void DestroyZDO(ZDO z)
    {
        if (Remover(z.m_uid)) ZNet.instance.ZdoSumiu(z.m_uid);
    }

    /// <summary>Tira o objeto; no servidor avisa m_onZDODestroyed.</summary>
    internal bool Remover(ZDOID id)
    {
        if (!objetos.Remove(id, out var z)) return false;
        if (ZNet.instance.IsServer()) m_onZDODestroyed?.Invoke(z);
        return true;
    }

    internal void Aplicar(ZDO z)
    {
        if (objetos.TryGetValue(z.m_uid, out var ja)) ja.Copiar(z);
        else objetos[z.m_uid] = z;
    }

    /// <summary>Os objetos das zonas pedidas; uma zona já visitada não entra de novo.</summary>
    public void FindObjects(Vector2s setor, List<ZDO> achados, HashSet<ZoneSystem.SectorIndex> visitados)
    {
        if (!visitados.Add(new ZoneSystem.SectorIndex(setor))) return;
        achados.AddRange(objetos.Values.Where(z => ZoneSystem.GetZone(z.GetPosition()) is var g && g.x == setor.x && g.y == setor.y));
    }

    internal ZPackage Todos()
    {
        var p = new ZPackage();
        p.Write(objetos.Count);
        foreach (var z in objetos.Values) z.Escrever(p);
        return p;
    }

    internal void Receber(ZPackage p)
    {
        for (var n = p.ReadInt(); n > 0; n--) Aplicar(ZDO.Ler(p));
    }

    internal void Gravar(string caminho) => File.WriteAllBytes(caminho, Todos().GetArray());

    internal void Carregar(string caminho)
    {
        if (File.Exists(caminho)) Receber(new ZPackage(File.ReadAllBytes(caminho)));
    }
}

public static class ZoneSystem
{
    public const float ZoneSize = 64f;

    public struct SectorIndex
    {
        public short x, y;
        public SectorIndex(Vector2s s) { x = s.x; y = s.y; }
    }

    public static Vector2i GetZone(Vector3 p) => new(Mathf.FloorToInt((p.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2) / ZoneSize));
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.Objetos.Contains(m_zdo);
}

/// <summary>Os prefabs que o stand-in conhece: caixas de cor, com os componentes de cada tipo.</summary>
public static class Prefabs
{
    static readonly string[] Objetos =
    {
        "rock4_copper", "rock4_copper_frac", "MineRock_Tin", "silvervein", "silvervein_frac", "rock3_silver", "rock3_silver_frac",
        "MineRock_Obsidian", "mudpile_beacon", "mudpile", "mudpile_frac", "mudpile2", "mudpile2_frac", "mudpile_old",
        "giant_ribs", "giant_ribs_frac", "giant_skull", "giant_skull_frac", "giant_helmet1", "giant_helmet1_destruction",
        "giant_helmet2", "giant_helmet2_destruction", "giant_sword1", "giant_sword1_destruction", "giant_sword2",
        "giant_sword2_destruction", "giant_brain", "giant_brain_frac", "MineRock_Meteorite", "LeviathanLava", "goldvein",
        "goldvein_frac", "TrollFrost_Frac", "TrollFrost_Frac_arm", "TrollFrost_Frac_legs", "Spawner_GreydwarfNest",
        "BonePileSpawner", "BonePileSpawner_swamp", "Spawner_DraugrPile", "Spawner_CharredStone", "Spawner_CharredStone_Elite",
        "Spawner_CharredStone_event", "Spawner_CharredCross", "Spawner_Hole", "Spawner_Hole_double", "BlobMorkBig", "BlackIce_Core",
    };

    static readonly string[] Locais = new[]
    {
        "Crypt2", "Crypt3", "Crypt4", "SunkenCrypt4", "TrollCave02", "BearCave", "MountainCave01", "MountainCave02",
        "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2", "Mistlands_DvergrBossEntrance1", "MorkBorg", "TheHole01",
        "StoneHouse3", "StoneHouse4", "DN_hut01", "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04",
        "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09",
        "StoneTowerRuins10", "StoneTower1", "StoneTower3", "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2",
        "CharredTowerRuins3", "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
        "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower3_ruined_new", "Mistlands_Lighthouse1_new",
        "CombatRuin01", "Ruin1", "Ruin2", "Ruin3", "SwampRuin1", "SwampRuin2", "AshlandRuins", "CharredRuins1", "CharredRuins2",
        "CharredRuins3", "CharredRuins4", "FortressRuins", "Mistlands_Harbour1", "WoodVillage1", "WoodFarm1", "NorthVillage",
        "LumberCamp", "GoblinCamp2", "Greydwarf_camp1", "StoneCircle", "Dolmen01", "Dolmen02", "Dolmen03", "ShipSetting01",
        "ShipSetting02", "ShipSetting03", "NorthMemorialPlace", "SwampWell1", "MountainWell1", "CharredFortress", "ShipWreck01",
        "ShipWreck02", "ShipWreck03", "ShipWreck04", "ShipWreck01_DN", "ShipWreck02_DN", "FrozenShip01_DN", "FrozenShip02_DN",
        "FrozenShip03_DN", "Runestone_Boars", "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Greydwarfs", "Runestone_Draugr",
        "Runestone_Swamps", "Runestone_Mountains", "Runestone_Plains", "Runestone_Ashlands", "Runestone_DeepNorth",
        "Runestone_Mistlands", "DrakeLorestone", "DrakeNest01", "VoltureNest", "SulfurArch", "InfestedTree01", "TarPit1", "TarPit2",
        "TarPit3", "TarPit1_1", "TarPit2_1", "TarPit3_1", "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
        "FaderLocation", "Grave1", "FireHole", "CharredStone_Spawner",
    }.Concat(Enumerable.Range(1, 13).Select(i => "WoodHouse" + i)).Concat(Enumerable.Range(1, 5).Select(i => "SwampHut" + i))
     .Concat(Enumerable.Range(1, 6).Select(i => "StoneHenge" + i)).Concat(Enumerable.Range(1, 3).Select(i => "MorgenHole" + i))
     .Concat(Enumerable.Range(1, 3).Select(i => "Mistlands_Excavation" + i)).Concat(Enumerable.Range(1, 3).Select(i => "PlaceofMystery" + i)).ToArray();

    /// <summary>Peças da marreta: (nome, conforto, grupo, tamanho).</summary>
    static readonly (string nome, int conforto, Piece.ComfortGroup grupo, Vector3 tamanho)[] Pecas =
    {
        ("bed", 0, Piece.ComfortGroup.None, new Vector3(1, 0.5f, 2)),
        ("fire_pit", 1, Piece.ComfortGroup.Fire, new Vector3(1.5f, 0.5f, 1.5f)),
        ("piece_chair", 1, Piece.ComfortGroup.Chair, new Vector3(0.6f, 1, 0.6f)),
        ("piece_table", 1, Piece.ComfortGroup.Table, new Vector3(2, 1, 1)),
        ("wood_roof", 0, Piece.ComfortGroup.None, new Vector3(8, 0.2f, 8)),
        ("wood_wall", 0, Piece.ComfortGroup.None, new Vector3(4, 3, 0.2f)),
        ("piece_cartographytable", 0, Piece.ComfortGroup.None, new Vector3(2, 1, 1)),
    };

    public static readonly string[] Itens =
    {
        "CopperOre", "TinOre", "SilverOre", "Obsidian", "IronScrap", "BlackMarble", "CopperScrap", "Softtissue", "FlametalOreNew",
        "GoldOre", "GoblinTotem", "DragonEgg", "VoltureEgg", "SulfurStone", "Guck", "Tar", "TrophyEikthyr", "TrophyTheElder",
        "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophyFader", "TrophyGreydwarf", "TrophySkeleton",
        "TrophyDraugrElite", "TrophySurtling", "TrophyCharredMelee", "TrophyElaking", "TrophyBlob_Morkhalla", "TrophyJotunWarrior",
    };

    static List<GameObject> modelos;

    /// <summary>Os modelos, inativos, um por prefab.</summary>
    public static List<GameObject> Modelos => modelos ??= Objetos.Concat(Locais).Concat(Pecas.Select(p => p.nome))
        .Append("Pickable_VoltureEgg").Select(n => Criar(n, false)).ToList();

    /// <summary>Uma cor por nome, tirada do hash.</summary>
    public static Color32 Cor(string nome)
    {
        var h = (uint)nome.GetStableHashCode();
        return new Color32((byte)(40 + h % 200), (byte)(40 + (h >> 8) % 200), (byte)(40 + (h >> 16) % 200), 255);
    }

    public static GameObject Criar(string nome, bool ativo = true)
    {
        var go = new GameObject(nome);
        go.SetActive(ativo);
        var peca = Pecas.FirstOrDefault(p => p.nome == nome);
        var local = Locais.Contains(nome);
        var tamanho = peca.nome != null ? peca.tamanho : local ? new Vector3(10, 10, 10) : new Vector3(2, 2, 2);
        go.AddComponent<ZNetView>();
        var caixa = go.AddComponent<BoxCollider>();
        caixa.size = tamanho;
        caixa.center = Vector3.up * (tamanho.y / 2);
        var r = go.AddComponent<MeshRenderer>();
        r.size = tamanho;
        r.center = caixa.center;
        r.cor = Cor(nome);
        if (local) go.AddComponent<Location>().m_exteriorRadius = 10f;
        if (nome.StartsWith("Pickable_")) go.AddComponent<Pickable>();
        if (peca.nome != null)
        {
            var p = go.AddComponent<Piece>();
            p.m_name = "$piece_" + nome;
            p.m_comfort = peca.conforto;
            p.m_comfortGroup = peca.grupo;
            if (nome == "bed") go.AddComponent<Bed>();
        }
        return go;
    }

    /// <summary>Um ícone de item 64×64: um losango na cor do item, com borda escura, fundo transparente.</summary>
    internal static Sprite Icone(string nome, bool jogador = false)
    {
        const int n = 64;
        var tex = new Texture2D(n, n);
        var cor = jogador ? new Color32(200, 30, 30, 255) : Cor(nome);
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var d = jogador ? Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) : Mathf.Abs(x - 31.5f) + Mathf.Abs(y - 31.5f);
                tex.SetPixel(x, y, d < (jogador ? 14 : 24) ? cor : d < (jogador ? 20 : 28) ? (jogador ? new Color32(240, 240, 240, 255) : new Color32(30, 30, 30, 255)) : new Color32(0, 0, 0, 0));
            }
        var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        s.name = nome;
        return s;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs;
    public Dictionary<ZDO, ZNetView> m_instances = new();
    /// <summary>Zonas carregadas em volta do jogador, para cada lado.</summary>
    const int Alcance = 2;

    void Awake()
    {
        instance = this;
        m_prefabs = Prefabs.Modelos;
    }

    public GameObject GetPrefab(string nome) => m_prefabs.FirstOrDefault(p => p.name == nome);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);

    public bool IsAreaReady(Vector3 p)
    {
        var jogador = Player.m_localPlayer;
        if (jogador == null) return false;
        Vector2i a = ZoneSystem.GetZone(p), b = ZoneSystem.GetZone(jogador.transform.position);
        return System.Math.Abs(a.x - b.x) <= Alcance && System.Math.Abs(a.y - b.y) <= Alcance;
    }

    /// <summary>Carrega os objetos perto do jogador e descarrega os que sumiram ou ficaram longe.</summary>
    void Update()
    {
        var perto = ZDOMan.instance.Objetos.Where(z => IsAreaReady(z.GetPosition())).ToHashSet();
        foreach (var par in m_instances.Where(par => !perto.Contains(par.Key)).ToList())
        {
            m_instances.Remove(par.Key);
            Destroy(par.Value.gameObject);
        }
        foreach (var z in perto.Where(z => !m_instances.ContainsKey(z)))
        {
            var modelo = GetPrefab(z.GetPrefab());
            if (modelo == null) continue;
            var go = Prefabs.Criar(modelo.name);
            go.transform.position = z.GetPosition();
            var view = go.GetComponent<ZNetView>();
            view.m_zdo = z;
            m_instances[z] = view;
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    static readonly List<Piece> Todas = new();
    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    void Awake() => Todas.Add(this);
    void OnDestroy() => Todas.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float raio, List<Piece> pecas) =>
        pecas.AddRange(Todas.Where(x => Vector3.Distance(x.transform.position, p) < raio));

    public static void GetAllComfortPiecesInRadius(Vector3 p, float raio, List<Piece> pecas) =>
        pecas.AddRange(Todas.Where(x => x.m_comfort > 0 && Vector3.Distance(x.transform.position, p) < raio));
}

public class Bed : MonoBehaviour { }
public class Pickable : MonoBehaviour { }

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new();
    public float m_exteriorRadius = 10f;
    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);
}

public static class Cover
{
    /// <summary>
    /// Raios do ponto para cima, de 45° a 90°: a cobertura é a parte que bate em algo a até 30 m, e há teto
    /// quando o raio reto para cima bate.
    /// </summary>
    public static void GetCoverForPoint(Vector3 p, out float cover, out bool underRoof, float minCoverDistance = 0.5f)
    {
        var batem = 0;
        var total = 0;
        for (var elevacao = 45; elevacao < 90; elevacao += 15)
            for (var giro = 0; giro < 360; giro += 45)
            {
                var e = elevacao * Mathf.Deg2Rad;
                var g = giro * Mathf.Deg2Rad;
                var d = new Vector3((float)(System.Math.Cos(e) * System.Math.Cos(g)), (float)System.Math.Sin(e), (float)(System.Math.Cos(e) * System.Math.Sin(g)));
                total++;
                if (Physics.Raycast(p + d * minCoverDistance, d, out _, 30f)) batem++;
            }
        underRoof = Physics.Raycast(p + Vector3.up * minCoverDistance, Vector3.up, out _, 30f);
        total++;
        if (underRoof) batem++;
        cover = batem / (float)total;
    }
}

public static class Character
{
    /// <summary>Os interiores (masmorras) ficam a milhares de metros de altura.</summary>
    public static bool InInterior(Vector3 p) => p.y > 3000f;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal string nome = "";
    ZDOID id;
    internal Camera camera;

    public static Player Criar(string nome, long dono)
    {
        var p = new GameObject("Player").AddComponent<Player>();
        p.nome = nome;
        p.id = new ZDOID(dono, 0);
        p.camera = new GameObject("Main Camera").AddComponent<Camera>();
        m_localPlayer = p;
        p.Ir(Vector3.zero);
        return p;
    }

    public string GetPlayerName() => nome;
    public ZDOID GetZDOID() => id;

    /// <summary>A câmera fica nos olhos do jogador, olhando para onde ele olha.</summary>
    void Seguir()
    {
        camera.transform.position = transform.position + Vector3.up * 1.6f;
        camera.transform.forward = transform.forward;
    }

    public void Ir(Vector3 p)
    {
        transform.position = p;
        Seguir();
    }

    public void Olhar(Vector3 alvo)
    {
        transform.forward = (alvo - camera.transform.position).normalized;
        Seguir();
    }

    /// <summary>O objeto sob a mira, a até 50 m.</summary>
    public GameObject GetHoverObject() =>
        Physics.Raycast(camera.transform.position, transform.forward, out var hit, 50f) ? hit.collider.gameObject : null;

    /// <summary>O HUD de mensagens do jogo, no console.</summary>
    public void Message(MessageHud.MessageType tipo, string texto, int quantidade = 0, Sprite icone = null) =>
        System.Console.WriteLine($"[{tipo}] {Localization.instance.Localize(texto)}" + (icone != null ? $" (icon {icone.name})" : ""));

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public Sprite GetIcon() => m_shared.m_icons[0];

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    /// <summary>Os itens, cada um com seu ícone, e a marreta com as peças de construção.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var nome in Prefabs.Itens)
        {
            var item = new GameObject(nome);
            var drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + nome.ToLowerInvariant();
            drop.m_itemData.m_shared.m_icons = new[] { Prefabs.Icone(nome) };
            m_items.Add(item);
        }
        var marreta = new GameObject("Hammer");
        var tabela = marreta.AddComponent<PieceTable>();
        tabela.m_pieces.AddRange(Prefabs.Modelos.Where(m => m.GetComponent<Piece>() != null));
        var d = marreta.AddComponent<ItemDrop>();
        d.m_itemData.m_shared.m_buildPieces = tabela;
        d.m_itemData.m_shared.m_icons = new[] { Prefabs.Icone("Hammer") };
        m_items.Add(marreta);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB outro)
    {
        m_items = new List<GameObject>(outro.m_items);
        instance = this;
    }

    public GameObject GetItemPrefab(string nome) => m_items.FirstOrDefault(i => i != null && i.name == nome);
}

public class Localization
{
    public static Localization instance { get; } = new();

    readonly Dictionary<string, string> palavras = new()
    {
        ["enemy_goblin"] = "Fuling", ["enemy_eikthyr"] = "Eikthyr", ["enemy_gdking"] = "The Elder", ["enemy_bonemass"] = "Bonemass",
        ["enemy_dragon"] = "Moder", ["enemy_goblinking"] = "Yagluth", ["enemy_fader"] = "Fader", ["msg_pin_added"] = "Map location added",
    };

    public void AddWord(string chave, string texto) => palavras[chave] = texto;

    /// <summary>Troca cada $palavra conhecida pelo texto em inglês.</summary>
    public string Localize(string texto) => System.Text.RegularExpressions.Regex.Replace(texto ?? "", @"\$(\w+)",
        m => palavras.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    void Awake() => instance = this;

    /// <summary>Entrar no mundo: cena, itens e, fora do servidor dedicado, o jogador, a câmera e o mapa.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        if (ZNet.instance.IsDedicated()) return;
        Player.Criar(ZNet.NomeDoJogador, ZRoutedRpc.instance.m_id);
        new GameObject("_Minimap").AddComponent<Minimap>();
    }
}

// Interfaces do jogo que o stand-in não tem: nunca estão abertas.
public static class InventoryGui { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class Hud { public static bool IsPieceSelectionVisible() => false; }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}
