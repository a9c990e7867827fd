/*
 * Defines the catalogue of things the mod can mark, indexed three ways: by id, by stable hash of
 * object prefab names, and by location prefab name. Each entry is a Tipo holding a label token, an
 * icon item, how it is found and a radius. The static constructor fills all three tables on first
 * use of Catalogo. Ores and spawners go in as objects and places as locations, and a few ids gain
 * extra prefabs afterwards through PorId. Base is reachable by id but by no prefab.
 */
using System.Collections.Generic;

namespace Cartografo;

/// <summary>
/// How a catalogued type is found: by aiming at it, or by looking at it long enough.
/// </summary>
internal enum Gatilho
{
    Mira,
    Visao,
}

/// <summary>
/// An immutable catalogue entry. Restos holds prefab names kept with it: the object prefabs for
/// ores and spawners, the egg pickable for the nest, and null for places. SoNaoColhidos is set only
/// for the nest.
/// </summary>
internal sealed class Tipo
{
    internal readonly string Id;
    internal readonly string Rotulo;
    internal readonly string ItemDoIcone;
    internal readonly Gatilho Gatilho;
    /// <summary>
    /// Radius given at creation: 15 to 30 for ores, 15 for spawners and the nest, 20 for places, 30
    /// for Base.
    /// </summary>
    internal readonly float Raio;
    internal readonly string[] Restos;
    internal readonly bool SoNaoColhidos;

    internal Tipo(string id, string rotulo, string itemDoIcone, Gatilho gatilho, float raio,
        string[] restos = null, bool soNaoColhidos = false)
    {
        Id = id;
        Rotulo = rotulo;
        ItemDoIcone = itemDoIcone;
        Gatilho = gatilho;
        Raio = raio;
        Restos = restos;
        SoNaoColhidos = soNaoColhidos;
    }
}

internal static class Catalogo
{
    internal static readonly Dictionary<string, Tipo> PorId = new();
    /// <summary>
    /// Keys are GetStableHashCode of the prefab name, the same hashing Camas uses for bed prefabs,
    /// so lookups must hash the name the same way.
    /// </summary>
    internal static readonly Dictionary<int, Tipo> PorObjeto = new();
    /// <summary>
    /// Keyed by the plain location prefab name, not a hash.
    /// </summary>
    internal static readonly Dictionary<string, Tipo> PorLocal = new();

    /// <summary>
    /// Every entry is created here, so every Tipo is in PorId; a repeated id would replace the
    /// earlier entry. Adding it to the object or location tables is a separate step.
    /// </summary>
    static Tipo Novo(string id, string rotulo, string item, Gatilho gatilho, float raio,
        string[] restos = null, bool soNaoColhidos = false)
    {
        var tipo = new Tipo(id, rotulo, item, gatilho, raio, restos, soNaoColhidos);
        PorId[id] = tipo;
        return tipo;
    }

    /// <summary>
    /// A prefab name registered twice keeps the last Tipo given.
    /// </summary>
    static void Objetos(Tipo tipo, params string[] prefabs)
    {
        foreach (var p in prefabs) PorObjeto[p.GetStableHashCode()] = tipo;
    }

    static void Locais(Tipo tipo, params string[] prefabs)
    {
        foreach (var p in prefabs) PorLocal[p] = tipo;
    }

    /// <summary>
    /// The range is inclusive: Numerados("WoodHouse", 1, 13) yields WoodHouse1 through WoodHouse13,
    /// thirteen names.
    /// </summary>
    static string[] Numerados(string prefixo, int de, int ate, string sufixo = "")
    {
        var nomes = new string[ate - de + 1];
        for (var i = de; i <= ate; i++) nomes[i - de] = prefixo + i + sufixo;
        return nomes;
    }

    /// <summary>
    /// Ores are found by aiming. Their prefab names go both into Restos and into PorObjeto.
    /// </summary>
    static void Minerio(string id, string rotulo, string item, float raio, params string[] prefabs)
    {
        var tipo = Novo(id, rotulo, item, Gatilho.Mira, raio, prefabs);
        Objetos(tipo, prefabs);
    }

    /// <summary>
    /// Spawners are found by sight with a fixed radius of 15. The Tipo is returned so callers can
    /// also attach location names to it.
    /// </summary>
    static Tipo Spawn(string id, string rotulo, string item, params string[] prefabs)
    {
        var tipo = Novo(id, rotulo, item, Gatilho.Visao, 15f, prefabs);
        Objetos(tipo, prefabs);
        return tipo;
    }

    /// <summary>
    /// Places are keyed only by location name and carry no Restos.
    /// </summary>
    static void Local(string id, string rotulo, string item, params string[] prefabs)
    {
        var tipo = Novo(id, rotulo, item, Gatilho.Visao, 20f, null);
        Locais(tipo, prefabs);
    }

    static Catalogo()
    {
        // Each ore id lists all of its prefab variants, so any of them resolves to the same entry.
        Minerio("cobre", "$vc_copper", "CopperOre", 15f, "rock4_copper", "rock4_copper_frac");
        Minerio("estanho", "$vc_tin", "TinOre", 30f, "MineRock_Tin");
        Minerio("prata", "$vc_silver", "SilverOre", 15f, "silvervein", "silvervein_frac", "rock3_silver", "rock3_silver_frac");
        Minerio("obsidiana", "$vc_obsidian", "Obsidian", 30f, "MineRock_Obsidian");
        Minerio("ferro", "$vc_iron", "IronScrap", 15f, "mudpile_beacon", "mudpile", "mudpile_frac", "mudpile2", "mudpile2_frac", "mudpile_old");
        Minerio("marmore", "$vc_marble", "BlackMarble", 15f, "giant_ribs", "giant_ribs_frac", "giant_skull", "giant_skull_frac");
        Minerio("sucata", "$vc_scrap", "CopperScrap", 15f, "giant_helmet1", "giant_helmet1_destruction", "giant_helmet2", "giant_helmet2_destruction",
            "giant_sword1", "giant_sword1_destruction", "giant_sword2", "giant_sword2_destruction");
        Minerio("tecido", "$vc_tissue", "Softtissue", 15f, "giant_brain", "giant_brain_frac");
        Minerio("flametal", "$vc_flametal", "FlametalOreNew", 20f, "MineRock_Meteorite", "LeviathanLava");
        Minerio("gammeltroll", "$vc_gammeltroll", "GoldOre", 15f, "goldvein", "goldvein_frac", "TrollFrost_Frac", "TrollFrost_Frac_arm", "TrollFrost_Frac_legs");

        // Several of these ids share a label token but remain separate entries.
        Local("cripta", "$vc_crypt", null, "Crypt2", "Crypt3", "Crypt4");
        Local("cripta_afundada", "$vc_crypt", null, "SunkenCrypt4");
        Local("caverna_troll", "$vc_cave", null, "TrollCave02");
        Local("caverna_urso", "$vc_cave", null, "BearCave");
        Local("caverna_gelo", "$vc_cave", null, "MountainCave01", "MountainCave02");
        Local("mina", "$vc_mine", null, "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2");
        Local("cidadela", "$vc_citadel", null, "Mistlands_DvergrBossEntrance1");
        Local("buraco", "$vc_hole", null, Numerados("MorgenHole", 1, 3));
        Local("morkhalla", "$vc_morkhalla", null, "MorkBorg");
        Local("tuneis", "$vc_tunnels", null, "TheHole01");

        Local("casa", "$vc_structure", null, "StoneHouse3", "StoneHouse4", "DN_hut01",
            "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04");
        // Extra names are added to the existing entry through PorId, which works only because casa
        // is registered on the line above.
        Locais(PorId["casa"], Numerados("WoodHouse", 1, 13));
        Locais(PorId["casa"], Numerados("SwampHut", 1, 5));
        Local("torre", "$vc_structure", null, "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09", "StoneTowerRuins10",
            "StoneTower1", "StoneTower3", "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2", "CharredTowerRuins3",
            "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new",
            "Mistlands_GuardTower3_ruined_new", "Mistlands_Lighthouse1_new");
        Local("ruina", "$vc_structure", null, "CombatRuin01", "Ruin1", "Ruin2", "Ruin3", "SwampRuin1", "SwampRuin2",
            "AshlandRuins", "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "FortressRuins", "Mistlands_Harbour1");
        Local("vila", "$vc_village", null, "WoodVillage1", "WoodFarm1", "NorthVillage", "LumberCamp");
        Local("fuling", "$enemy_goblin", "GoblinTotem", "GoblinCamp2");
        Local("acampamento", "$vc_camp", null, "Greydwarf_camp1");
        Local("pedras", "$vc_stones", null, "StoneCircle", "Dolmen01", "Dolmen02", "Dolmen03",
            "ShipSetting01", "ShipSetting02", "ShipSetting03", "NorthMemorialPlace");
        Locais(PorId["pedras"], Numerados("StoneHenge", 1, 6));
        Local("poco", "$vc_well", null, "SwampWell1", "MountainWell1");
        Local("escavacao", "$vc_dig", null, Numerados("Mistlands_Excavation", 1, 3));
        Local("fortaleza", "$vc_fortress", null, "CharredFortress");
        Local("naufragio", "$vc_wreck", null, "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04",
            "ShipWreck01_DN", "ShipWreck02_DN", "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN");
        Local("runa", "$vc_rune", null, "Runestone_Boars", "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Greydwarfs",
            "Runestone_Draugr", "Runestone_Swamps", "Runestone_Mountains", "Runestone_Plains", "Runestone_Ashlands", "Runestone_DeepNorth", "Runestone_Mistlands",
            "DrakeLorestone");
        Local("misterio", "$vc_mystery", null, Numerados("PlaceofMystery", 1, 3));
        Local("ovos", "$vc_eggs", "DragonEgg", "DrakeNest01");
        // The nest is built directly with Novo because it needs soNaoColhidos and a Restos naming
        // the egg pickable, and Local passes neither.
        Locais(Novo("ninho", "$vc_nest", "VoltureEgg", Gatilho.Visao, 15f, new[] { "Pickable_VoltureEgg" }, soNaoColhidos: true), "VoltureNest");
        Local("enxofre", "$vc_sulfur", "SulfurStone", "SulfurArch");
        Local("gosma", "$vc_guck", "Guck", "InfestedTree01");
        Local("piche", "$vc_tar", "Tar", "TarPit1", "TarPit2", "TarPit3", "TarPit1_1", "TarPit2_1", "TarPit3_1");

        // Chefes
        Local("chefe_eikthyr", "$vc_boss $enemy_eikthyr", "TrophyEikthyr", "Eikthyrnir");
        Local("chefe_anciao", "$vc_boss $enemy_gdking", "TrophyTheElder", "GDKing");
        Local("chefe_massa", "$vc_boss $enemy_bonemass", "TrophyBonemass", "Bonemass");
        Local("chefe_moder", "$vc_boss $enemy_dragon", "TrophyDragonQueen", "Dragonqueen");
        Local("chefe_yagluth", "$vc_boss $enemy_goblinking", "TrophyGoblinKing", "GoblinKing");
        Local("chefe_fader", "$vc_boss $enemy_fader", "TrophyFader", "FaderLocation");

        // Spawners
        Spawn("anao", "$vc_spawn_greydwarf", "TrophyGreydwarf", "Spawner_GreydwarfNest");
        Spawn("esqueleto", "$vc_spawn_skeleton", "TrophySkeleton", "BonePileSpawner", "BonePileSpawner_swamp");
        // This spawner is also reachable as a place: the Tipo returned by Spawn is registered
        // under a location name too.
        Locais(Spawn("draugr", "$vc_spawn_draugr", "TrophyDraugrElite", "Spawner_DraugrPile"),
            "Grave1");
        // Registered only as a place, not as an object.
        Local("surtling", "$vc_spawn_surtling", "TrophySurtling", "FireHole");
        Locais(Spawn("carbonizado", "$vc_spawn_charred", "TrophyCharredMelee", "Spawner_CharredStone", "Spawner_CharredStone_Elite", "Spawner_CharredStone_event"),
            "CharredStone_Spawner");
        // Shares the charred label but is its own id, with no icon item.
        Spawn("efigie", "$vc_spawn_charred", null, "Spawner_CharredCross");
        Spawn("elaking", "$vc_spawn_elaking", "TrophyElaking", "Spawner_Hole", "Spawner_Hole_double");
        Spawn("massa", "$vc_spawn_pulp", "TrophyBlob_Morkhalla", "BlobMorkBig");
        Spawn("krigen", "$vc_spawn_krigen", "TrophyJotunWarrior", "BlackIce_Core");

        // No prefab maps to Base, so it is reached only through this field or PorId.
        Base = Novo("base", "$vc_base", null, Gatilho.Visao, 30f, null);
    }

    internal static Tipo Base;
}
