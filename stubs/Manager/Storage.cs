// Stand-in for the host program's API: region storage on an XML element (properties are attributes).
using System;
using System.Globalization;
using System.Xml;

namespace TalviMex.Manager
{
	/// <summary>Typed access to the attributes of a region's XML element.</summary>
	public class StorageProperties
	{
		private readonly XmlElement element;

		internal StorageProperties(XmlElement element) { this.element = element; }

		public void SetString(string key, string value) {
			if (value == null) element.RemoveAttribute(key);
			else element.SetAttribute(key, value);
		}
		public void SetInt32(string key, int value) { SetString(key, value.ToString(CultureInfo.InvariantCulture)); }
		public void SetBoolean(string key, bool value) { SetString(key, value ? "true" : "false"); }

		/// <summary>Null when the key is missing.</summary>
		public string GetString(string key) { return element.HasAttribute(key) ? element.GetAttribute(key) : null; }
		public string GetString(string key, string defaultValue) { return GetString(key) ?? defaultValue; }
		public bool TryGetValue(string key, out string value) {
			value = GetString(key);
			return value != null;
		}
		public int GetInt32(string key, int defaultValue) {
			int value;
			return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}
		public bool GetBoolean(string key, bool defaultValue = false) {
			bool value;
			return bool.TryParse(GetString(key), out value) ? value : defaultValue;
		}
	}

	public class StorageWriter
	{
		public StorageWriter(XmlElement element) { Element = element; Properties = new StorageProperties(element); }
		/// <summary>The region's element; child elements hold the region's content.</summary>
		public XmlElement Element { get; private set; }
		public StorageProperties Properties { get; private set; }
	}

	public class StorageReader
	{
		public StorageReader(XmlElement element) { Element = element; Properties = new StorageProperties(element); }
		public XmlElement Element { get; private set; }
		public StorageProperties Properties { get; private set; }
	}

	/// <summary>Session-wide defaults of the file being read or written.</summary>
	public class FileParsingContext
	{
		/// <summary>Takes the defaults of the given profile (of a default profile when null).</summary>
		public FileParsingContext(SessionProfile profile = null) {
			if (profile == null) profile = new SessionProfile();
			DecimalPlaces = profile.DecimalPlaces;
			SignificantDigitsMode = profile.SignificantDigits;
			Rounding = profile.RoundingMode;
			ExponentialThreshold = profile.ExponentialThreshold;
			TrailingZeros = profile.TrailingZeros;
		}
		public int DecimalPlaces { get; set; }
		public bool SignificantDigitsMode { get; set; }
		public MidpointRounding Rounding { get; set; }
		public int ExponentialThreshold { get; set; }
		public bool TrailingZeros { get; set; }
		public Version Version { get; set; } = new Version();
		public FractionsType FractionType { get; set; } = FractionsType.Default;
	}
}
