// Stand-in for Jotunn (the modding library), not the real one: console commands, localization, the sync of
// admin-only settings and the network compatibility check.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Utils;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Only IsAdminOnly exists here; Jotunn's class has further settings, such as Order and
        /// Browsable.
        /// </summary>
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Importado pelo mod; nada daqui é chamado.</summary>
    public static class Extensoes { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel nivel, VersionStrictness rigor) { EnforceModOnClients = nivel; EnforceSameVersion = rigor; }
    }

    /// <summary>A conferência feita quando um cliente entra: as versões dos plugins dos dois lados.</summary>
    public static class Compatibilidade
    {
        public static ZPackage Versoes()
        {
            var p = new ZPackage();
            p.Write(BaseUnityPlugin.Carregados.Count);
            foreach (var plugin in BaseUnityPlugin.Carregados)
            {
                p.Write(plugin.Info.GUID);
                p.Write(plugin.Info.Version.ToString());
            }
            return p;
        }

        /// <summary>No servidor: null se o cliente pode entrar, senão o motivo.</summary>
        public static string Conferir(ZPackage doCliente)
        {
            var dele = new Dictionary<string, System.Version>();
            for (var n = doCliente.ReadInt(); n > 0; n--) dele[doCliente.ReadString()] = System.Version.Parse(doCliente.ReadString());
            foreach (var plugin in BaseUnityPlugin.Carregados)
            {
                var regra = plugin.GetType().GetCustomAttribute<NetworkCompatibilityAttribute>();
                if (regra == null || regra.EnforceModOnClients == CompatibilityLevel.NotEnforced) continue;
                var meu = plugin.Info.Version;
                if (!dele.TryGetValue(plugin.Info.GUID, out var v))
                {
                    if (regra.EnforceModOnClients == CompatibilityLevel.EveryoneMustHaveMod) return $"{plugin.Info.Name} {meu} is missing on the client";
                    continue;
                }
                var difere = regra.EnforceSameVersion switch
                {
                    VersionStrictness.Major => v.Major != meu.Major,
                    VersionStrictness.Minor => v.Major != meu.Major || v.Minor != meu.Minor,
                    VersionStrictness.Patch => v.Major != meu.Major || v.Minor != meu.Minor || v.Build != meu.Build,
                    _ => false,
                };
                if (difere) return $"{plugin.Info.Name}: server has {meu}, client has {v}";
            }
            return null;
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomLocalization
    {
        /// <summary>O inglês vai direto para a localização do jogo, que é o idioma do stand-in.</summary>
        public void AddTranslation(string idioma, Dictionary<string, string> textos)
        {
            if (idioma != "English") return;
            foreach (var par in textos) Localization.instance.AddWord(par.Key, par.Value);
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        internal readonly Dictionary<string, ConsoleCommand> comandos = new();
        public void AddConsoleCommand(ConsoleCommand comando) => comandos[comando.Name] = comando;
        public ConsoleCommand Achar(string nome) => comandos.TryGetValue(nome, out var c) ? c : null;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization daMod = new();
        public CustomLocalization GetLocalization() => daMod;
    }

    public class ConfigurationSynchronizationEventArgs : System.EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public static class SynchronizationManager
    {
        public static event System.EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        static IEnumerable<ConfigEntryBase> SoAdmin() => BaseUnityPlugin.Carregados.SelectMany(p => p.Config.Entradas)
            .Where(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true));

        /// <summary>No servidor: os valores dos ajustes só de admin, para quem entra.</summary>
        public static ZPackage Valores()
        {
            var lista = SoAdmin().ToList();
            var p = new ZPackage();
            p.Write(lista.Count);
            foreach (var e in lista)
            {
                p.Write(e.ConfigFile.ConfigFilePath.Split('/', '\\').Last());
                p.Write(e.Section);
                p.Write(e.Key);
                p.Write(e.GetSerializedValue());
            }
            return p;
        }

        /// <summary>No cliente: aplica os valores do servidor, sem gravá-los no arquivo do jogador, e avisa.</summary>
        public static void Receber(ZPackage p)
        {
            var meus = SoAdmin().ToList();
            for (var n = p.ReadInt(); n > 0; n--)
            {
                var (arquivo, secao, chave, valor) = (p.ReadString(), p.ReadString(), p.ReadString(), p.ReadString());
                var e = meus.FirstOrDefault(x => x.ConfigFile.ConfigFilePath.EndsWith(arquivo) && x.Section == secao && x.Key == chave);
                if (e == null) continue;
                e.ConfigFile.naoGravar = true;
                e.SetSerializedValue(valor);
                e.ConfigFile.naoGravar = false;
            }
            // InitialSynchronization is always true here, whereas Jotunn sets it to true only for
            // the first sync after joining and to false for later updates.
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = true });
        }
    }
}
