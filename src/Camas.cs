/*
 * Looks up which prefabs are beds and estimates the comfort level at a point, using the game's
 * cover test and its query for comfort pieces within 10 m.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cartografo;

internal static class Camas
{
    internal const int ConfortoDaBase = 4;
    static HashSet<int> hashes;

    internal static HashSet<int> Hashes
    {
        get
        {
            // The set is built on the first read after the scene exists. Before that the shared
            // empty set is returned and nothing is cached, so a later read tries again.
            if (hashes == null && ZNetScene.instance != null)
            {
                hashes = new HashSet<int>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                    if (prefab != null && prefab.GetComponent<Bed>() != null)
                        hashes.Add(prefab.name.GetStableHashCode());
            }
            return hashes ?? Vazio;
        }
    }

    internal static int Conforto(Vector3 posicao)
    {
        Cover.GetCoverForPoint(posicao + Vector3.up, out var cobertura, out var coberto, 0.5f);
        // Open or poorly covered spots score 1 without counting any pieces.
        if (cobertura < 0.8f || !coberto) return 1;

        Pecas.Clear();
        MelhorPorGrupo.Clear();
        Piece.GetAllComfortPiecesInRadius(posicao, 10f, Pecas);
        foreach (var peca in Pecas)
        {
            // Pieces in one comfort group count once, at their highest value. Ungrouped pieces are
            // keyed by name, so copies of one piece also count once. Example: two fires worth 1
            // and 2 in one group plus a chair worth 1 give 2 + 2 + 1 = 5.
            var chave = peca.m_comfortGroup != Piece.ComfortGroup.None
                ? "g" + (int)peca.m_comfortGroup : "n" + peca.m_name;
            if (!MelhorPorGrupo.TryGetValue(chave, out var atual) || peca.m_comfort > atual)
                MelhorPorGrupo[chave] = peca.m_comfort;
        }
        var conforto = 2;
        foreach (var c in MelhorPorGrupo.Values) conforto += c;
        return conforto;
    }

    static readonly HashSet<int> Vazio = new();
    static readonly List<Piece> Pecas = new();
    static readonly Dictionary<string, int> MelhorPorGrupo = new();
}
