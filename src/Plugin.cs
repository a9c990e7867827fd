/*
 * BepInEx entry point built on Jotunn, declaring that every client and the server need the mod,
 * with versions matched up to the minor number. Awake binds the config entries, registers
 * translations and console commands, hooks Mesa's events and applies every Harmony patch in the
 * assembly. Update does nothing until a world exists. After that it runs the server step every
 * frame on every peer, and the client steps only when the game is not a dedicated server. The
 * server data is saved when the application quits.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Cartografo
{
    /// <summary>Cliente e servidor: o mesmo mod nos dois lados, e a versão é conferida.</summary>
    [BepInPlugin(Guid, Nome, Versao)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so the patches can be identified by this id.
        /// </summary>
        public const string Guid = "evlalin.cartographer";
        public const string Nome = "Valheim Cartographer: Shared Map & Auto Discover";
        public const string Versao = "1.0.0";
        internal static ManualLogSource Log;
        private readonly Harmony harmony = new Harmony(Guid);

        internal static ConfigEntry<bool> MapaCompartilhado;
        internal static ConfigEntry<bool> RemoverMesa;
        internal static ConfigEntry<bool> JogadoresVisiveis;
        internal static ConfigEntry<float> TempoOlhando;
        internal static ConfigEntry<float> TamanhoContrasteAlto;
        internal static ConfigEntry<float> TamanhoContrasteNormal;
        internal static ConfigEntry<float> TamanhoContrasteBaixo;
        internal static ConfigEntry<float> CentroDaTela;
        internal static ConfigEntry<float> DistanciaDeSpawn;
        internal static ConfigEntry<bool> NomesNoMinimapa;
        internal static ConfigEntry<bool> AvisoAoDescobrir;
        internal static ConfigEntry<bool> CapturaInvertida;
        internal static ConfigEntry<bool> LogDeDescobertas;

        /// <summary>
        /// Options built with this are marked admin-only through Jotunn. A null faixa leaves the
        /// option without a range.
        /// </summary>
        private static ConfigDescription SoAdmin(string descricao, AcceptableValueBase faixa = null)
        {
            return new ConfigDescription(descricao, faixa, new ConfigurationManagerAttributes {IsAdminOnly = true});
        }

        private void Awake()
        {
            Log = Logger;

            // IsAdminOnly: quem hospeda controla, e nenhum jogador muda a opção de outro.
            MapaCompartilhado = Config.Bind("1 - Shared map", "Shared explored map", true,
                SoAdmin("Everything any player explores shows up explored for everyone. The server keeps the combined map."));
            RemoverMesa = Config.Bind("1 - Shared map", "Remove cartography table", true,
                SoAdmin("Removes the Cartography Table from the build menu, since the map is already shared. Tables already built stay in the world."));
            JogadoresVisiveis = Config.Bind("1 - Shared map", "Players always visible on map", true,
                SoAdmin("Turns on the map's \"Visible to other players\" option for every player and keeps it locked on, so everyone sees everyone. Each person always shows in their own color, given by the server."));
            // BepInEx keeps values inside an AcceptableValueRange, so a value outside it, for
            // example 0.1 seconds, is held at 0.25.
            TempoOlhando = Config.Bind("2 - Visibility", "Seconds looking", 1.5f,
                SoAdmin("How long a place must stay clearly visible, without interruption, before it is marked.", new AcceptableValueRange<float>(0.25f, 10f)));
            TamanhoContrasteAlto = Config.Bind("2 - Visibility", "Minimum size, high contrast (%)", 1.5f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place that stands out strongly from its surroundings, like a drake nest on snow or a tower against the sky.", new AcceptableValueRange<float>(0.1f, 50f)));
            TamanhoContrasteNormal = Config.Bind("2 - Visibility", "Minimum size, normal contrast (%)", 5f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place with normal contrast.", new AcceptableValueRange<float>(0.1f, 50f)));
            TamanhoContrasteBaixo = Config.Bind("2 - Visibility", "Minimum size, low contrast (%)", 8f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place that blends in: camouflaged, at night or in fog.", new AcceptableValueRange<float>(0.1f, 50f)));
            CentroDaTela = Config.Bind("2 - Visibility", "Screen center area (%)", 50f,
                SoAdmin("Width and height of the central screen area, in percent of the screen, where a place must be to count as looked at.", new AcceptableValueRange<float>(10f, 100f)));
            DistanciaDeSpawn = Config.Bind("2 - Visibility", "Spawner and bed distance (m)", 10f,
                SoAdmin("Getting this close to a monster spawner or to a base bed marks it even without looking.", new AcceptableValueRange<float>(1f, 50f)));
            // The display and troubleshooting options do not use SoAdmin, so each player sets them
            // locally.
            NomesNoMinimapa = Config.Bind("3 - Display", "Names on minimap", false,
                "Also shows the marker names on the small minimap. They always show on the large map.");
            AvisoAoDescobrir = Config.Bind("3 - Display", "Message on discovery", true,
                "Shows the game's \"Map location added\" message when you discover a new point.");
            CapturaInvertida = Config.Bind("3 - Display", "Flip screen capture", false,
                "Only for troubleshooting the contrast check: turn on if the vc_capture console command saves an upside-down image.");
            LogDeDescobertas = Config.Bind("4 - Troubleshooting", "Log discoveries", true,
                "Writes each discovery to the BepInEx log with how it was found: distance, on-screen size, required size, contrast and visible parts.");

            Traducoes.Registrar();
            Comandos.Registrar();
            Mesa.Ligar();
            // Patches every [HarmonyPatch] class in the assembly, including the nested postfixes
            // for UpdatePins, ObjectDB.Awake and CopyOtherDB.
            harmony.PatchAll();
            Log.LogInfo($"{Nome} {Versao} carregado");
        }

        /// <summary>A cada quadro: o servidor e, fora do servidor dedicado, a parte do cliente.</summary>
        private void Update()
        {
            // ZNet.instance is null in the main menu, so no step runs before a world is loaded.
            if (ZNet.instance == null)
            {
                return; // fora do jogo
            }
            Servidor.Atualizar();
            // A dedicated server has no local player or map, so only listen hosts and clients run
            // the client-side steps.
            if (!ZNet.instance.IsDedicated())
            {
                Rede.AtualizarCliente();
                Exploracao.Atualizar();
                Detector.Atualizar();
                Captura.Atualizar();
                Cores.AtualizarJogador();
            }
        }

        private void OnApplicationQuit()
        {
            Servidor.Salvar();
        }
    }
}
