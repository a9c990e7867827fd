/*
 * Keeps the discovered points as minimap pins, keyed by point id, with each point's type, position
 * and pin. A Harmony postfix on Minimap.UpdatePins resizes these pins and shows or hides their
 * names based on the map mode. Mesa removes the cartography table from every build menu while its
 * option is on, and restores exactly the entries it removed when the option is off. This is
 * re-applied when ObjectDB wakes or copies, when the option changes, and after config sync.
 * Traducoes registers the English text for the catalog labels.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Cartografo
{
    /// <summary>Os pinos: um por ponto descoberto.</summary>
    internal static class Marcadores
    {
        private const float TamanhoNoMapa = 36f;
        private const float TamanhoNoMinimapa = 18f;
        internal static readonly Dictionary<int, Ponto> Pontos = new Dictionary<int, Ponto>();

        internal sealed class Ponto
        {
            internal int Id;
            internal Tipo Tipo;
            internal Vector3 Pos;
            /// <summary>
            /// Stays null when the point was added while no minimap existed, so every use of it
            /// checks for null first.
            /// </summary>
            internal Minimap.PinData Pino;
        }

        internal static void Limpar()
        {
            // RemovePin só com o minimapa existindo
            foreach (Ponto ponto in Pontos.Values)
            {
                if (ponto.Pino != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(ponto.Pino);
                }
            }
            // Clears the records even without a minimap. In that case pins are not removed here.
            Pontos.Clear();
        }

        internal static void Adicionar(int id, string tipoId, Vector3 posicao)
        {
            // A repeated id or an unknown type id is ignored. The first record for an id is never
            // overwritten.
            if (Pontos.ContainsKey(id) || !Catalogo.PorId.TryGetValue(tipoId, out Tipo tipo))
            {
                return;
            }
            var ponto = new Ponto {Id = id, Tipo = tipo, Pos = posicao};
            Pontos[id] = ponto;
            if (Minimap.instance != null)
            {
                ponto.Pino = Minimap.instance.AddPin(posicao, Minimap.PinType.None, tipo.Rotulo, false, false);
                // When Obter has no icon (a failure or a missing resource), the game's Icon3
                // sprite is used instead, so the pin is never left without an image.
                ponto.Pino.m_icon = Icones.Obter(tipo) ?? Minimap.instance.GetSprite(Minimap.PinType.Icon3);
            }
        }

        internal static void Remover(int id)
        {
            if (!Pontos.TryGetValue(id, out Ponto ponto))
            {
                return;
            }
            Pontos.Remove(id);
            if (ponto.Pino != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(ponto.Pino);
            }
        }

        internal static bool Conhecido(Tipo tipo, Vector3 posicao)
        {
            foreach (Ponto ponto in Pontos.Values)
            {
                // Distance is measured on the horizontal plane only. Example: with Raio 20, a
                // point 15 m away and 30 m higher counts as already known.
                if (ponto.Tipo == tipo && Utils.DistanceXZ(ponto.Pos, posicao) < tipo.Raio)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>O mapa grande usa pino maior e sempre mostra os nomes; o minimapa só mostra os nomes com a opção ligada.</summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class TamanhoENomes
        {
            /// <summary>
            /// Runs after the game's own pin update on every call, so sizes and name visibility are
            /// set again after the game has laid out the pins.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                bool mapaGrande = __instance.m_mode == Minimap.MapMode.Large;
                bool mostrarNomes = mapaGrande || Plugin.NomesNoMinimapa.Value;
                float tamanho = mapaGrande ? TamanhoNoMapa : TamanhoNoMinimapa;
                foreach (Ponto ponto in Pontos.Values)
                {
                    Minimap.PinData pino = ponto.Pino;
                    if (pino?.m_uiElement == null)
                    {
                        continue;
                    }
                    // Resizes only when the width is off by more than half a unit, which avoids
                    // layout calls on every update. Both axes get the same size, but only the
                    // width is checked.
                    if (Mathf.Abs(pino.m_uiElement.rect.width - tamanho) > 0.5f)
                    {
                        pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tamanho);
                        pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, tamanho);
                    }
                    GameObject nome = pino.m_NamePinData?.PinNameGameObject;
                    // SetActive is called only on a change, since the postfix runs repeatedly.
                    if (nome != null && nome.activeSelf != mostrarNomes)
                    {
                        nome.SetActive(mostrarNomes);
                    }
                }
            }
        }
    }

    /// <summary>A mesa de cartografia: sai dos menus de construção com a opção ligada, e volta com ela desligada.</summary>
    internal static class Mesa
    {
        private const string Prefab = "piece_cartographytable";

        /// <summary>Cada entrada tirada e o menu de onde saiu, para devolvê-la depois.</summary>
        private static readonly List<(PieceTable tabela, GameObject peca)> Tiradas = new List<(PieceTable, GameObject)>();

        internal static void Ligar()
        {
            // Both handlers apply the option to the current ObjectDB.instance. Tirar returns early
            // on null, so a change made before a world loads does nothing until ObjectDB wakes.
            Plugin.RemoverMesa.SettingChanged += (_, __) => Aplicar(ObjectDB.instance);
            // a opção vem do servidor no fim da sincronização: aí ela é aplicada de novo
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => Aplicar(ObjectDB.instance);
        }

        /// <remarks>Chamado de novo a cada cópia do banco do jogo, que desfaz o que tiver sido feito.</remarks>
        internal static void Aplicar(ObjectDB banco)
        {
            if (Plugin.RemoverMesa.Value)
            {
                Tirar(banco);
            }
            else
            {
                Devolver();
            }
        }

        private static void Tirar(ObjectDB banco)
        {
            if (banco == null)
            {
                return;
            }
            foreach (GameObject item in banco.m_items)
            {
                PieceTable tabela = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (tabela == null)
                {
                    continue;
                }
                // The loop runs backwards so RemoveAt does not shift entries that are still to be
                // checked. Every entry whose name matches exactly is removed and recorded.
                for (int i = tabela.m_pieces.Count - 1; i >= 0; i--)
                {
                    GameObject peca = tabela.m_pieces[i];
                    if (peca != null && peca.name == Prefab)
                    {
                        tabela.m_pieces.RemoveAt(i);
                        Tiradas.Add((tabela, peca));
                        Plugin.Log.LogInfo($"Mesa de cartografia retirada do menu de {item.name}");
                    }
                }
            }
        }

        private static void Devolver()
        {
            foreach ((PieceTable tabela, GameObject peca) in Tiradas)
            {
                // The null checks skip tables or prefabs Unity has destroyed, and Contains stops a
                // double add. The piece is appended, so it goes back at the end of the menu rather
                // than in its old place.
                if (tabela != null && peca != null && !tabela.m_pieces.Contains(peca))
                {
                    tabela.m_pieces.Add(peca);
                }
            }
            // The list is cleared even for entries that were skipped, so Tiradas only ever holds
            // removals that have not been restored yet.
            Tiradas.Clear();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AoAbrir
        {
            private static void Postfix(ObjectDB __instance)
            {
                // Applies the option as soon as the item database exists.
                Mesa.Aplicar(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class AoCopiar
        {
            private static void Postfix(ObjectDB __instance)
            {
                // A copied database brings the table back, so the removal is done again on the new
                // copy.
                Mesa.Aplicar(__instance);
            }
        }
    }

    /// <summary>Os textos em inglês dos rótulos ($vc_...) do catálogo.</summary>
    internal static class Traducoes
    {
        /// <summary>
        /// Keys have no leading $ here. Only English is registered, so other languages get no text
        /// from this table.
        /// </summary>
        internal static void Registrar()
        {
            // The game's own tokens in labels and messages ($enemy_..., $msg_pin_added) come from the
            // game's localization.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                {"vc_copper", "Copper"}, {"vc_tin", "Tin"}, {"vc_silver", "Silver"}, {"vc_obsidian", "Obsidian"},
                {"vc_iron", "Iron"}, {"vc_marble", "Black marble"}, {"vc_scrap", "Copper scrap"}, {"vc_tissue", "Soft tissue"},
                {"vc_flametal", "Flametal"}, {"vc_gammeltroll", "Gammeltroll"}, {"vc_crypt", "Crypt"}, {"vc_cave", "Cave"},
                {"vc_mine", "Infested mine"}, {"vc_citadel", "Citadel"}, {"vc_hole", "Morgen hole"}, {"vc_morkhalla", "Morkhalla"},
                {"vc_tunnels", "Tunnels"}, {"vc_structure", "Structure"}, {"vc_village", "Village"}, {"vc_camp", "Camp"},
                {"vc_stones", "Standing stones"}, {"vc_well", "Well"}, {"vc_dig", "Excavation"}, {"vc_fortress", "Fortress"},
                {"vc_wreck", "Shipwreck"}, {"vc_rune", "Runestone"}, {"vc_mystery", "Place of mystery"}, {"vc_eggs", "Dragon eggs"},
                {"vc_nest", "Vulture nest"}, {"vc_sulfur", "Sulfur"}, {"vc_guck", "Guck"}, {"vc_tar", "Tar pit"}, {"vc_boss", "Boss:"},
                {"vc_spawn_greydwarf", "Greydwarf nest"}, {"vc_spawn_skeleton", "Bone pile"}, {"vc_spawn_draugr", "Draugr pile"},
                {"vc_spawn_surtling", "Surtling fire hole"}, {"vc_spawn_charred", "Charred spawner"}, {"vc_spawn_elaking", "Elaking hole"},
                {"vc_spawn_pulp", "Pulp spawner"}, {"vc_spawn_krigen", "Krigen spawner"}, {"vc_base", "Base"},
            });
        }
    }
}
