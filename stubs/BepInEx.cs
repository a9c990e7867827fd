// Stand-in for BepInEx (the mod loader), not the real one: plugins, their log and their config files.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; set; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = System.Version.Parse(version); }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) => DependencyGUID = guid;
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>A pasta do jogo, dada pelo início (example/).</summary>
        public static void SetGameRoot(string raiz)
        {
            GameRootPath = Path.GetFullPath(raiz);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Os plugins carregados, na ordem em que o BepInEx os criou.</summary>
        internal static readonly List<BaseUnityPlugin> Carregados = new();
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
            Carregados.Add(this);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string nome) => SourceName = nome;
        public void LogInfo(object o) => Escrever("Info   ", o);
        public void LogWarning(object o) => Escrever("Warning", o);
        public void LogError(object o) => Escrever("Error  ", o);

        /// <summary>Na saída padrão e em BepInEx/LogOutput.log, como o console do BepInEx.</summary>
        void Escrever(string nivel, object o)
        {
            var linha = $"[{nivel}:{SourceName}] {o}";
            System.Console.WriteLine(linha);
            try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), linha + "\n"); }
            catch (IOException) { }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object valor);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : System.IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub accepts any pair, whereas BepInEx's constructor throws unless min is below
        /// max. With a reversed pair of 10 and 0, Clamp(5) returns 10, because the MinValue check
        /// comes first.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object valor) => MinValue.CompareTo(valor) > 0 ? MinValue : MaxValue.CompareTo(valor) < 0 ? MaxValue : valor;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Texto(MinValue)} to {ConfigFile.Texto(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string descricao, AcceptableValueBase faixa = null, params object[] tags)
        {
            Description = descricao;
            AcceptableValues = faixa;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public System.Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Texto(BoxedValue);
        /// <summary>
        /// Convert.ChangeType throws here on text it cannot parse and cannot produce enum types,
        /// whereas BepInEx converts such values with its own type converters and only logs a
        /// warning on a bad value.
        /// </summary>
        public void SetSerializedValue(string texto) => BoxedValue = System.Convert.ChangeType(texto.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T valor;
        public event System.EventHandler SettingChanged;

        /// <summary>Fica dentro da faixa aceita; uma mudança grava o arquivo e avisa quem ouve.</summary>
        public T Value
        {
            get => valor;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(valor, value)) return;
                valor = value;
                ConfigFile.AoMudar();
                SettingChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Iniciar(T v) => valor = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>O arquivo .cfg no formato de texto do BepInEx.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> lidos = new();
        readonly List<ConfigEntryBase> entradas = new();
        readonly BepInPlugin dono;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Ligado enquanto o Jotunn aplica os valores do servidor, que não vão para o arquivo do jogador.</summary>
        internal bool naoGravar;

        public ConfigFile(string caminho, bool saveOnInit, BepInPlugin dono = null)
        {
            ConfigFilePath = caminho;
            this.dono = dono;
            Reload();
            if (saveOnInit) Save();
        }

        public IEnumerable<ConfigEntryBase> Entradas => entradas;

        internal static string Texto(object o) => o is bool b ? (b ? "true" : "false") : System.Convert.ToString(o, CultureInfo.InvariantCulture);

        /// <summary>
        /// This only refills the table of values read from the file, so entries that are already
        /// bound keep their current values; BepInEx's Reload also sets those entries from the file
        /// and raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            var secao = "";
            foreach (var bruta in File.ReadAllLines(ConfigFilePath))
            {
                var linha = bruta.Trim();
                if (linha.StartsWith("[") && linha.EndsWith("]")) secao = linha[1..^1];
                else if (!linha.StartsWith("#") && linha.Contains('='))
                {
                    var i = linha.IndexOf('=');
                    lidos[(secao, linha[..i].Trim())] = linha[(i + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao) => Bind(secao, chave, padrao, new ConfigDescription(descricao));

        /// <summary>
        /// Each call adds a new entry, even when the same section and key are already bound,
        /// whereas BepInEx returns the existing entry for a repeated key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, ConfigDescription descricao)
        {
            var e = new ConfigEntry<T> { ConfigFile = this, Section = secao, Key = chave, Description = descricao, SettingType = typeof(T), DefaultValue = padrao };
            e.Iniciar(padrao);
            if (lidos.TryGetValue((secao, chave), out var texto))
            {
                try { e.Iniciar((T)System.Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture)); }
                catch (System.FormatException) { }
            }
            entradas.Add(e);
            if (SaveOnConfigSet) Save();
            return e;
        }

        internal void AoMudar()
        {
            if (SaveOnConfigSet && !naoGravar) Save();
        }

        /// <summary>
        /// Only bound entries are written, in binding order, so a key that was read from the file
        /// but never bound is dropped; BepInEx keeps such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            var s = new StringBuilder();
            if (dono != null) s.Append($"## Settings file was created by plugin {dono.Name} v{dono.Version}\n## Plugin GUID: {dono.GUID}\n");
            foreach (var grupo in entradas.GroupBy(e => e.Section))
            {
                s.Append($"\n[{grupo.Key}]\n");
                foreach (var e in grupo)
                {
                    s.Append($"\n## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Texto(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) s.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    s.Append($"{e.Key} = {e.GetSerializedValue()}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, s.ToString());
        }
    }
}
