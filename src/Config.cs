/*
 * Loads the plugin's settings from a JSON file in the host's configs directory and saves them
 * back. The constructor tries the main file, then a ".bak" copy, then defaults. In the last two
 * cases it calls Save at once so that a main file is written. Save writes to a ".tmp" file and
 * then swaps it in, so a crash mid-write does not leave a half-written main file.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
	public sealed class Config
	{
		private const string ConfigFileName = "SmartKitchenScreen.config.json";

		/// <summary>
		/// Resolved again on each access through the host's configs directory, so no path is
		/// cached.
		/// </summary>
		private static string ConfigFilePath => Path.GetFullPath(Path.Combine(Resto.Front.Api.PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName));
		/// <summary>
		/// Filled by File.Replace during Save, which moves the previous main file here, e.g.
		/// "SmartKitchenScreen.config.json.bak".
		/// </summary>
		private static string BackupFilePath => ConfigFilePath + ".bak";

		public ConfigData data = new ConfigData();

		/// <summary>
		/// Never throws for a missing or unreadable file. Each failure is logged by TryLoad and
		/// leads to the next source.
		/// </summary>
		public Config()
		{
			if (TryLoad(ConfigFilePath, out var loadedData))
			{
				data = loadedData;
				return;
			}

			// Reached only when the main file is missing or could not be read or parsed.
			if (TryLoad(BackupFilePath, out loadedData))
			{
				data = loadedData;
				Resto.Front.Api.PluginContext.Log.Warn("Основной файл настроек поврежден. Настройки восстановлены из резервной копии.");
				Save();
				return;
			}

			data = new ConfigData();
			Resto.Front.Api.PluginContext.Log.Info("Файл настроек не найден или поврежден. Используются настройки по умолчанию.");
			Save();
		}

		/// <summary>
		/// Unlike the constructor, this has no fallback. A missing or invalid file throws to the
		/// caller and leaves data unchanged, since the assignment runs only after a successful
		/// read.
		/// </summary>
		public void Load()
		{
			data = LoadFromFile(ConfigFilePath);
		}

		public void Save()
		{
			string tempPath = ConfigFilePath + ".tmp";

			try
			{
				if (data == null)
				{
					data = new ConfigData();
				}

				string json = JsonConvert.SerializeObject(data, Formatting.Indented);
				string directoryPath = Path.GetDirectoryName(ConfigFilePath);
				if (!string.IsNullOrEmpty(directoryPath))
				{
					Directory.CreateDirectory(directoryPath);
				}

				using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
				using (var writer = new StreamWriter(stream))
				{
					writer.Write(json);
					writer.Flush();
					// Flush(true) forces the bytes to disk before the temp file takes the main
					// file's place.
					stream.Flush(true);
				}

				// File.Replace needs an existing destination, so the first save moves the temp
				// file instead.
				if (File.Exists(ConfigFilePath))
				{
					File.Replace(tempPath, ConfigFilePath, BackupFilePath);
				}
				else
				{
					File.Move(tempPath, ConfigFilePath);
				}

				PluginDebugLog.Info("Configuration saved to " + ConfigFilePath);
			}
			catch (Exception ex)
			{
				// Errors are logged, not rethrown. The leftover temp file is removed on a
				// best-effort basis.
				Resto.Front.Api.PluginContext.Log.Error("Ошибка сохранения настроек плагина.", ex);
				TryDelete(tempPath);
			}
		}

		/// <summary>
		/// A missing file returns false without logging. Read or parse errors are logged and also
		/// return false.
		/// </summary>
		private static bool TryLoad(string path, out ConfigData loadedData)
		{
			loadedData = null;
			if (!File.Exists(path))
			{
				return false;
			}

			try
			{
				loadedData = LoadFromFile(path);
				return true;
			}
			catch (Exception ex)
			{
				Resto.Front.Api.PluginContext.Log.Error("Не удалось загрузить настройки плагина из " + path + ".", ex);
				return false;
			}
		}

		private static ConfigData LoadFromFile(string path)
		{
			string json;
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (var reader = new StreamReader(stream))
			{
				json = reader.ReadToEnd();
			}

			var loadedData = JsonConvert.DeserializeObject<ConfigData>(json);
			// A file holding the JSON literal null deserializes to null. Throwing makes TryLoad
			// count it as a failed load.
			if (loadedData == null)
			{
				throw new JsonSerializationException("Configuration contains a null JSON value.");
			}

			return loadedData;
		}

		private static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch
			{
			}
		}

		public sealed class ConfigData
		{
			public int VirtualDevicesCount { get; set; }
			public bool DebugMode { get; set; }
			/// <summary>
			/// Stays DateTime.MinValue when the JSON omits the property.
			/// </summary>
			public DateTime LastLicenseServerResponseDateTime { get; set; } = DateTime.MinValue;
		}
	}
}
