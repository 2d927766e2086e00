/*
 * Stores three step sizes, for Z, depth and bevel, as JSON in a fixed file under the user's
 * application-data folder. Each step defaults to 1 through both the property initializers and the
 * OnDeserializing hook. The hook runs before the serializer fills the members it finds, so a file
 * missing one member still yields 1 for that member. LoadOrDefault returns defaults if the file is
 * absent or on any read or parse error. Save creates the folder, writes defaults for a null
 * argument, and overwrites the file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
	/// <summary>递进/单步按钮所代表的单次调整量（主界面公式选项设置后保存）。</summary>
	[DataContract]
	internal sealed class Shape3DTransformStepOptions
	{
		[DataMember]
		public float ZStepPt { get; set; } = 1f;

		[DataMember]
		public float DepthStepPt { get; set; } = 1f;

		[DataMember]
		public float BevelStepPt { get; set; } = 1f;

		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			ZStepPt = 1f;
			DepthStepPt = 1f;
			BevelStepPt = 1f;
		}

		/// <summary>
		/// Copies the three values into a new instance, so later edits to the copy leave this
		/// object unchanged.
		/// </summary>
		internal Shape3DTransformStepOptions Clone()
		{
			return new Shape3DTransformStepOptions
			{
				ZStepPt = ZStepPt,
				DepthStepPt = DepthStepPt,
				BevelStepPt = BevelStepPt
			};
		}
	}

	/// <summary>路径：%APPDATA%\ALVOFEN-LORVARA\shape-3d-transform-steps.json</summary>
	internal static class Shape3DTransformStepOptionsStore
	{
		internal static string GetPath()
		{
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"ALVOFEN-LORVARA",
				"shape-3d-transform-steps.json");
		}

		internal static Shape3DTransformStepOptions LoadOrDefault()
		{
			string path = GetPath();
			// Absence is handled before the try block, so only read and parse failures reach the
			// catch.
			if (!File.Exists(path))
				return new Shape3DTransformStepOptions();

			try
			{
				string json = File.ReadAllText(path, Encoding.UTF8);
				using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
				{
					var ser = new DataContractJsonSerializer(typeof(Shape3DTransformStepOptions));
					var obj = ser.ReadObject(ms) as Shape3DTransformStepOptions;
					// A non-matching root type makes the as-cast null, which is replaced with a
					// fresh default instance.
					return obj ?? new Shape3DTransformStepOptions();
				}
			}
			catch
			{
				return new Shape3DTransformStepOptions();
			}
		}

		internal static void Save(Shape3DTransformStepOptions options)
		{
			var dir = Path.GetDirectoryName(GetPath());
			// The empty check guards CreateDirectory, which cannot take an empty path.
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);

			using (var ms = new MemoryStream())
			{
				var ser = new DataContractJsonSerializer(typeof(Shape3DTransformStepOptions));
				ser.WriteObject(ms, options ?? new Shape3DTransformStepOptions());
				// The serialized bytes are decoded as UTF-8 and written as text, replacing any
				// earlier content.
				File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
			}
		}
	}
}
