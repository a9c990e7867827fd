/*
 * Detects discoveries on the client. Every 0.25 s, while no menu is open and the network is ready,
 * it checks the object under the crosshair, sight-triggered spawners, catalogued locations and
 * beds with enough comfort. Each of these is reported once through Rede.Achei. Being inside an
 * area reports at once. Otherwise an object must pass the on-screen size test on consecutive
 * passes until TempoOlhando is reached, and missing one pass resets its time. Every second it also
 * revisits known base markers and reports Rede.Acabou when no comfortable bed remains. Caches for
 * object lists, shapes and comfort are refreshed on their own timers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cartografo;

/// <summary>
/// Descobrir é ver o objeto grande o bastante por um tempo, olhar para ele
/// com a mira ou entrar na área dele.
/// </summary>
static class Detector
{
    /// <summary>
    /// Period of the main pass and the time added per successful sighting. With TempoOlhando at 3
    /// s, an object needs 12 passes in a row.
    /// </summary>
    private const float Passo = 0.25f;
    /// <summary>
    /// Beds farther than this horizontally are not considered as bases.
    /// </summary>
    private const float DistanciaDasCamas = 200f;
    /// <summary>
    /// Radius around a bed whose pieces form the base shape tested for sight.
    /// </summary>
    private const float RaioDaCasa = 12f;

    /// <summary>
    /// Instance id mapped to accumulated viewing seconds.
    /// </summary>
    private static readonly Dictionary<int, float> Olhando = new();
    /// <summary>
    /// Ids that passed the size test this pass. Any Olhando entry missing here is dropped at the
    /// end of the pass.
    /// </summary>
    private static readonly HashSet<int> VistosAgora = new();
    private static readonly List<int> Esquecer = new();
    /// <summary>
    /// Instance ids already reported, skipped until Reiniciar. Marcadores.Conhecido also filters
    /// places that are already marked.
    /// </summary>
    private static readonly HashSet<int> Enviados = new();

    /// <summary>
    /// Base marker ids already reported as gone, never checked again until Reiniciar.
    /// </summary>
    private static readonly HashSet<int> BasesPerdidas = new();
    /// <summary>
    /// Marker id mapped to the time the player first stood within 40 m of it with the area loaded.
    /// </summary>
    private static readonly Dictionary<int, float> PertoDesde = new();
    private static readonly List<(ZNetView obj, Tipo tipo)> Spawns = new();
    private static readonly List<ZNetView> CamasCarregadas = new();
    /// <summary>
    /// Instance id mapped to (shape, root). The root lets Limpar drop shapes of destroyed objects.
    /// </summary>
    private static readonly Dictionary<int, (Geometria forma, Transform raiz)> Formas = new();
    /// <summary>
    /// Bed instance id mapped to (time measured, comfort). Values are reused for 2 s.
    /// </summary>
    private static readonly Dictionary<int, (float cuidado, int conforto)> Confortos = new();
    /// <summary>
    /// Scratch list filled by Visao.Testar and read by Visao.Contraste within one evaluation.
    /// </summary>
    private static readonly List<Vector3> PontosVistos = new();
    private static readonly List<Piece> Pecas = new();

    internal static string Ultima = "";

    private static float proximo;
    private static float proximaLista;
    private static float proximaLimpeza;
    private static float proximaConferencia;

    /// <summary>
    /// Resets caches and reports. The pass timers and Ultima keep their values.
    /// </summary>
    internal static void Reiniciar()
    {
        Olhando.Clear();
        Enviados.Clear();
        BasesPerdidas.Clear();
        PertoDesde.Clear();
        Spawns.Clear();
        CamasCarregadas.Clear();
        Formas.Clear();
        Confortos.Clear();
    }

    /// <summary>
    /// O passo do cliente: mira, spawners, locais e bases a cada Passo; o tempo de quem sumiu da
    /// vista é esquecido.
    /// </summary>
    internal static void Atualizar()
    {
        Player jogador = Player.m_localPlayer;
        Camera camera = Camera.main;
        if (jogador == null || camera == null || MenuAberto() || !Rede.Pronto || Time.time < proximo)
        {
            return;
        }
        proximo = Time.time + Passo;
        Mira(jogador);
        // The object scan runs every 2 s, while each 0.25 s pass reuses its lists.
        if (Time.time >= proximaLista)
        {
            proximaLista = Time.time + 2f;
            ListarObjetos();
        }
        Vector3 aqui = jogador.transform.position;
        VistosAgora.Clear();
        foreach ((ZNetView view, Tipo tipo) in Spawns)
        {
            if (view != null)
            {
                Vector3 onde = view.transform.position;
                // A spawner counts as entered within DistanciaDeSpawn horizontally.
                Avaliar(view.GetInstanceID(), tipo, onde, view.transform,
                    Utils.DistanceXZ(onde, aqui) <= Plugin.DistanciaDeSpawn.Value, camera);
            }
        }
        foreach (Location local in Location.s_allLocations)
        {
            if (local != null && Catalogo.PorLocal.TryGetValue(Utils.GetPrefabName(local.gameObject), out Tipo tipo))
            {
                Vector3 onde = local.transform.position;
                // A location counts as entered within its own exterior radius.
                Avaliar(local.GetInstanceID(), tipo, onde, local.transform,
                    Utils.DistanceXZ(onde, aqui) <= local.m_exteriorRadius, camera);
            }
        }
        Bases(aqui, camera);
        // "Without interruption": time gathered for what was not seen in this pass is dropped.
        Esquecer.Clear();
        foreach (int chave in Olhando.Keys)
        {
            if (!VistosAgora.Contains(chave))
            {
                Esquecer.Add(chave);
            }
        }
        Esquecer.ForEach(chave => Olhando.Remove(chave));
        // Base checks run every second and cache cleanup every 30 s, both from the same pass.
        if (Time.time >= proximaConferencia)
        {
            proximaConferencia = Time.time + 1f;
            ConferirBases(aqui);
        }
        if (Time.time >= proximaLimpeza)
        {
            proximaLimpeza = Time.time + 30f;
            Limpar();
        }
    }

    /// <summary>Tira dos caches as formas de objetos destruídos e os confortos de camas fora da lista.</summary>
    private static void Limpar()
    {
        // Iterates over a copy of the keys, because removing from a dictionary while enumerating
        // it throws.
        foreach (int chave in new List<int>(Formas.Keys))
        {
            if (Formas[chave].raiz == null)
            {
                Formas.Remove(chave);
            }
        }
        HashSet<int> camas = new();
        // A destroyed bed maps to key 0. Comfort entries for beds no longer in the list are
        // removed.
        CamasCarregadas.ForEach(cama => camas.Add(cama != null ? cama.GetInstanceID() : 0));
        foreach (int chave in new List<int>(Confortos.Keys))
        {
            if (!camas.Contains(chave))
            {
                Confortos.Remove(chave);
            }
        }
    }

    private static bool MenuAberto()
    {
        // Any open menu, map, console, build menu or focused chat pauses detection completely.
        return InventoryGui.IsVisible()
            || Minimap.IsOpen()
            || Menu.IsVisible()
            || StoreGui.IsVisible()
            || TextInput.IsVisible()
            || Console.IsVisible()
            || Hud.IsPieceSelectionVisible()
            || (Chat.instance != null && Chat.instance.HasFocus());
    }

    /// <summary>Olhar o objeto com a mira conta na hora.</summary>
    private static void Mira(Player jogador)
    {
        GameObject mira = jogador.GetHoverObject();
        ZNetView view = mira != null ? mira.GetComponentInParent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            return;
        }
        // Only catalogued prefabs whose trigger is aim count. Beds and other objects are ignored
        // here.
        if (!Catalogo.PorObjeto.TryGetValue(view.GetZDO().GetPrefab(), out Tipo tipo)
            || tipo.Gatilho != Gatilho.Mira)
        {
            return;
        }
        Vector3 onde = view.transform.position;
        int chave = view.GetInstanceID();
        // Objects inside interiors, objects already reported and places already marked are
        // ignored.
        if (Character.InInterior(onde) || Enviados.Contains(chave) || Marcadores.Conhecido(tipo, onde))
        {
            return;
        }
        Reportar(tipo, onde, chave, "crosshair");
    }

    /// <summary>Marca como enviado e avisa a rede da descoberta.</summary>
    private static void Reportar(Tipo tipo, Vector3 onde, int chave, string como)
    {
        // Recorded before sending, so later passes never report the same instance twice.
        Enviados.Add(chave);
        Rede.Achei(tipo, onde);
        if (Plugin.LogDeDescobertas.Value && Player.m_localPlayer != null)
        {
            float d = Vector3.Distance(Player.m_localPlayer.transform.position, onde);
            Plugin.Log.LogInfo($"Descoberta {tipo.Id} a {d:0} m ({como})");
        }
    }

    /// <summary>
    /// Uma varredura só em vez de perguntar por objeto a cada quadro: vai
    /// direto ao que o jogo guarda dos prefabs. Camas carregadas saem de
    /// brinde — servem às duas detecções.
    /// </summary>
    private static void ListarObjetos()
    {
        Spawns.Clear();
        CamasCarregadas.Clear();
        if (ZNetScene.instance == null)
        {
            return;
        }
        // Sight-triggered catalogued prefabs go to Spawns. Because of the else-if, only
        // uncatalogued-or-other prefabs are checked against bed hashes.
        HashSet<int> camas = Camas.Hashes;
        foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
        {
            if (view == null || !view.IsValid())
            {
                continue;
            }
            int prefab = view.GetZDO().GetPrefab();
            if (Catalogo.PorObjeto.TryGetValue(prefab, out Tipo tipo) && tipo.Gatilho == Gatilho.Visao)
            {
                Spawns.Add((view, tipo));
            }
            else if (camas.Contains(prefab))
            {
                CamasCarregadas.Add(view);
            }
        }
    }

    /// <summary>
    /// Dentro da área conta na hora; senão, acumula tempo enquanto o objeto
    /// aparece grande o bastante na tela.
    /// </summary>
    private static void Avaliar(
        int chave, Tipo tipo, Vector3 onde, Transform raiz, bool dentro, Camera camera,
        System.Func<Geometria> criarForma = null)
    {
        // Same filters as Mira, so aim, entry and sight share one "already handled" rule.
        if (Enviados.Contains(chave) || Character.InInterior(onde) || Marcadores.Conhecido(tipo, onde))
        {
            return;
        }
        if (dentro)
        {
            Reportar(tipo, onde, chave, "entered the area");
            return;
        }
        // Testar returns the screen rect and the obstruction fraction. False means the shape is
        // not visible at all.
        if (!Visao.Testar(Forma(chave, raiz, criarForma), camera, PontosVistos, out Rect r, out float obstrucao))
        {
            return;
        }
        Captura.Pedir(camera);
        float contraste = Visao.Contraste(camera, r, PontosVistos);
        // The required size depends on the measured contrast, and Ultima records both for
        // diagnostics.
        float minimo = Visao.Limite(contraste);
        Ultima = $"{tipo.Id}: size {obstrucao * 100f:0.0}% / needs {minimo * 100f:0.0}% "
            + $"(contrast {(contraste < 0 ? "n/a" : contraste.ToString("0"))}, "
            + $"parts seen {Visao.UltimasVistas}/{Visao.UltimasAmostras})";
        // Too small: the id is not added to VistosAgora, so its accumulated time is discarded at
        // the end of this pass.
        if (obstrucao < minimo)
        {
            return;
        }
        VistosAgora.Add(chave);
        // Example with TempoOlhando at 1 s: 0.25, 0.5, 0.75, then 1.0 reports on the fourth
        // consecutive pass.
        float acumulado = (Olhando.TryGetValue(chave, out float a) ? a : 0f) + Passo;
        if (acumulado >= Plugin.TempoOlhando.Value)
        {
            Olhando.Remove(chave);
            Reportar(tipo, onde, chave, "seen: " + Ultima);
            return;
        }
        Olhando[chave] = acumulado;
    }

    private static Geometria Forma(int chave, Transform raiz, System.Func<Geometria> criarForma)
    {
        if (Formas.TryGetValue(chave, out var formaSalva))
        {
            // Shapes built from a root are kept until Limpar removes them. Shapes from criarForma
            // (bases) are rebuilt after 10 s, so building changes are picked up.
            if (criarForma == null || Time.time - formaSalva.forma.Criada < 10f)
            {
                return formaSalva.forma;
            }
        }
        var forma = criarForma != null ? criarForma() : Visao.DeRaiz(raiz);
        Formas[chave] = (forma, raiz);
        return forma;
    }

    private static int Conforto(ZNetView cama)
    {
        int chave = cama.GetInstanceID();
        // Comfort is recomputed when missing or older than 2 s. Bases and ConferirBases share this
        // cache.
        if (!Confortos.TryGetValue(chave, out var salvo) || Time.time - salvo.cuidado > 2f)
        {
            salvo = (Time.time, Camas.Conforto(cama.transform.position));
            Confortos[chave] = salvo;
        }
        return salvo.conforto;
    }

    /// <summary>
    /// Base: cama com conforto suficiente perto do jogador; a forma vista é
    /// a das peças ao redor da cama.
    /// </summary>
    private static void Bases(Vector3 aqui, Camera camera)
    {
        foreach (ZNetView cama in CamasCarregadas)
        {
            if (cama == null)
            {
                continue;
            }
            Vector3 onde = cama.transform.position;
            float distancia = Utils.DistanceXZ(onde, aqui);
            if (distancia > DistanciaDasCamas)
            {
                continue;
            }
            int chave = cama.GetInstanceID();
            // Cheap set and marker checks run before the cached comfort lookup.
            if (Enviados.Contains(chave) || Marcadores.Conhecido(Catalogo.Base, onde)
                || Conforto(cama) < Camas.ConfortoDaBase)
            {
                continue;
            }
            // Being within DistanciaDeSpawn counts as entering. Otherwise the shape tested is the
            // pieces within 12 m of the bed.
            Avaliar(chave, Catalogo.Base, onde, cama.transform, distancia <= Plugin.DistanciaDeSpawn.Value, camera, () =>
            {
                Pecas.Clear();
                Piece.GetAllPiecesInRadius(onde, RaioDaCasa, Pecas);
                return Visao.DePecas(Pecas);
            });
        }
    }

    /// <summary>
    /// A base que ficou pra trás: chega perto, a área terminou de carregar
    /// e não tem cama com conforto suficiente — avisa que a base acabou.
    /// </summary>
    private static void ConferirBases(Vector3 aqui)
    {
        if (ZNetScene.instance == null)
        {
            return;
        }
        foreach (Marcadores.Ponto ponto in Marcadores.Pontos.Values)
        {
            if (ponto.Tipo != Catalogo.Base || BasesPerdidas.Contains(ponto.Id))
            {
                continue;
            }
            // Leaving 40 m, or the area not being loaded, restarts the wait.
            if (Utils.DistanceXZ(ponto.Pos, aqui) > 40f || !ZNetScene.instance.IsAreaReady(ponto.Pos))
            {
                PertoDesde.Remove(ponto.Id);
                continue;
            }
            if (!PertoDesde.TryGetValue(ponto.Id, out float desde))
            {
                PertoDesde[ponto.Id] = Time.time;
                continue;
            }
            // The player must stay near the marker, with the area loaded, for 10 s before judging
            // the base. This keeps a half-loaded area from looking empty.
            if (Time.time - desde < 10f)
            {
                continue;
            }
            bool dePe = false;
            foreach (ZNetView cama in CamasCarregadas)
            {
                // One bed within the base radius with enough comfort keeps the base standing.
                if (cama != null && Utils.DistanceXZ(cama.transform.position, ponto.Pos) <= Catalogo.Base.Raio
                    && Conforto(cama) >= Camas.ConfortoDaBase)
                {
                    dePe = true;
                    break;
                }
            }
            if (!dePe)
            {
                // Recorded before sending, so each marker is reported as gone only once.
                BasesPerdidas.Add(ponto.Id);
                Rede.Acabou(ponto.Id);
            }
        }
    }
}
