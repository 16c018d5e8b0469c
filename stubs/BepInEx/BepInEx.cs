// Stand-in for the BepInEx loader library (BepInEx.dll), which is not on these machines: the plug-in
// attribute, the plug-in base class with its settings file and log, and nothing else. The settings
// file is a real .cfg file that a user can edit.
using System;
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
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>() ??
				throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}

		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		private readonly string _name;

		public ManualLogSource(string sourceName) => _name = sourceName;

		/// <summary>
		/// This stub writes straight to the console; BepInEx instead passes log events to its
		/// listeners, such as the console and the log file.
		/// </summary>
		public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigFile
	{
		private readonly string _path;
		private readonly Dictionary<(string, string), string> _stored = new();
		private readonly List<ConfigEntryBase> _entries = new();

		/// <summary>Reads the `Key = value` lines of an existing file under their [Section].</summary>
		public ConfigFile(string configPath)
		{
			_path = configPath;
			if (!File.Exists(_path)) return;
			var section = "";
			foreach (var raw in File.ReadAllLines(_path))
			{
				var line = raw.Trim();
				var equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
				else if (!line.StartsWith("#") && equals > 0)
					_stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>
		/// Takes the file's value when it parses, else the default, and writes the file back.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
			ConfigDescription configDescription)
		{
			// This stub makes a new entry on every call; BepInEx returns the entry already bound
			// to that section and key.
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			_entries.Add(entry);
			var value = defaultValue;
			try
			{
				if (_stored.TryGetValue((section, key), out var text))
					value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (FormatException) { }
			entry.Value = value;
			return entry;
		}

		internal void Save()
		{
			var text = new StringBuilder();
			// Only keys bound so far are written, with no setting-type line; BepInEx also writes a
			// type line and keeps orphaned keys.
			foreach (var section in _entries.GroupBy(entry => entry.Section))
			{
				text.Append($"[{section.Key}]\n\n");
				foreach (var entry in section) text.Append(entry.Describe()).Append('\n');
			}
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, text.ToString());
		}
	}

	public abstract class ConfigEntryBase
	{
		internal string Section = "";
		internal abstract string Describe();
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private readonly ConfigFile _file;
		private readonly string _key;
		private readonly T _default;
		private readonly ConfigDescription _description;
		private T _value;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue,
			ConfigDescription description)
		{
			(_file, Section, _key, _default, _value, _description) =
				(file, section, key, defaultValue, defaultValue, description);
		}

		/// <summary>Setting it clamps the value into its range and saves the file.</summary>
		public T Value
		{
			get => _value;
			// This stub saves on every set, even an unchanged one; BepInEx returns early when the
			// value is equal.
			set
			{
				_value = _description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
				_file.Save();
			}
		}

		internal override string Describe() =>
			$"## {_description.Description}\n# Default value: {Format(_default)}\n" +
			(_description.AcceptableValues is { } range ? $"# {range.Describe()}\n" : "") +
			$"{_key} = {Format(_value)}\n";

		internal static string Format(object? value) =>
			value is bool flag ? (flag ? "true" : "false")
				: Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
	}

	public sealed class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null,
			params object[] tags)
		{
			// The tags are dropped here; BepInEx keeps them in Tags.
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase? AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		internal abstract object Clamp(object value);
		internal abstract string Describe();
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		private readonly T _min, _max;

		public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

		internal override object Clamp(object value) =>
			_min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

		internal override string Describe() =>
			$"Acceptable value range: From {ConfigEntry<T>.Format(_min)} to {ConfigEntry<T>.Format(_max)}";
	}
}
