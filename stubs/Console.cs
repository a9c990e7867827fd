// Stand-in for Valheim's console, not the real game: the mods' commands, and the game's that stand for what a
// player does.
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public class Console
{
    public static Console instance { get; } = new();
    /// <summary>
    /// This always returns false here, whereas in Valheim it reports whether the console window is
    /// open.
    /// </summary>
    public static bool IsVisible() => false;

    /// <summary>
    /// This writes to standard output, whereas Valheim's Print adds the line to the in-game
    /// console.
    /// </summary>
    public void Print(string texto) => System.Console.WriteLine(texto);

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>O objeto do mundo mais perto de (x, z), a até 10 m, que passa no filtro.</summary>
    static ZDO MaisPerto(string[] a, System.Func<ZDO, bool> filtro)
    {
        var p = new Vector3(F(a[1]), 0, F(a[2]));
        return ZDOMan.instance.Objetos.Where(z => filtro(z) && Utils.DistanceXZ(z.GetPosition(), p) <= 10f)
            .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), p)).FirstOrDefault();
    }

    /// <summary>Roda uma linha: um comando de mod ou um do jogo.</summary>
    public void TryRunCommand(string linha)
    {
        var a = linha.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        var mod = CommandManager.Instance.Achar(a[0]);
        if (mod != null)
        {
            mod.Run(a.Skip(1).ToArray());
            return;
        }
        var jogador = Player.m_localPlayer;
        switch (a[0])
        {
            case "goto" when jogador != null:
                jogador.Ir(new Vector3(F(a[1]), a.Length > 3 ? F(a[3]) : 0f, F(a[2])));
                Print($"You are at {jogador.transform.position}");
                break;
            case "look" when jogador != null:
                jogador.Olhar(new Vector3(F(a[1]), F(a[2]), F(a[3])));
                var mira = jogador.GetHoverObject();
                Print("Looking at " + (mira != null ? mira.name : "nothing"));
                break;
            case "spawn":
                var modelo = ZNetScene.instance.GetPrefab(a[1]);
                if (modelo == null)
                {
                    Print("No prefab " + a[1]);
                    break;
                }
                var pos = new Vector3(F(a[2]), a.Length > 4 ? F(a[4]) : 0f, F(a[3]));
                ZDOMan.instance.CreateNewZDO(pos, a[1].GetStableHashCode());
                Print($"Spawned {a[1]} at {pos}");
                break;
            case "destroy":
                var alvo = MaisPerto(a, z => true);
                if (alvo != null) ZDOMan.instance.DestroyZDO(alvo);
                Print(alvo != null ? $"Destroyed {ZNetScene.instance.GetPrefab(alvo.GetPrefab())?.name} at {alvo.GetPosition()}" : "Nothing there");
                break;
            case "pick":
                var colher = MaisPerto(a, z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Pickable>() != null && !z.GetBool(ZDOVars.s_picked));
                colher?.Set(ZDOVars.s_picked, true);
                Print(colher != null ? $"Picked {ZNetScene.instance.GetPrefab(colher.GetPrefab()).name}" : "Nothing to pick there");
                break;
            case "map" when Minimap.instance != null:
                var mapa = Minimap.instance;
                mapa.SetMapMode(mapa.m_mode == Minimap.MapMode.Large ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                mapa.UpdatePins();
                foreach (var l in mapa.Descrever()) Print(l);
                break;
            case "build":
                var marreta = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                Print("Hammer pieces: " + string.Join(", ", marreta.m_pieces.Select(p => p.name)));
                break;
            case "save":
                ZNet.instance.Save();
                Print(ZNet.instance.IsServer() ? "World saved" : "Only the server saves the world");
                break;
            default:
                Print("Unknown command: " + linha);
                break;
        }
    }
}
