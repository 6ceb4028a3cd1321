// Stand-in for Revit's appearance assets (see Document.cs): named properties that can be found
// and set, edited in place within an edit scope.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
	public class Asset
	{
		private readonly List<AssetProperty> properties;

		internal Asset(string name, params AssetProperty[] props)
		{
			Name = name;
			properties = props.ToList();
		}

		public string Name { get; }
		public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

		internal Asset Copy() => new Asset(Name, properties.Select(p => p.Copy()).ToArray());
	}

	public class AssetProperty
	{
		private Asset connected;

		internal AssetProperty(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public Asset GetSingleConnectedAsset() => connected;

		public void AddConnectedAsset(string schemaId)
		{
			connected = schemaId == "UnifiedBitmap" ? UnifiedBitmap.NewAsset() : new Asset(schemaId);
		}

		internal AssetProperty Copy()
		{
			var p = (AssetProperty)MemberwiseClone();
			p.connected = connected?.Copy();
			return p;
		}
	}

	public class AssetPropertyDoubleArray4d : AssetProperty
	{
		internal AssetPropertyDoubleArray4d(string name) : base(name) { }

		private Color color = new Color(0, 0, 0);

		public void SetValueAsColor(Color value) => color = value;
	}

	public class AssetPropertyDouble : AssetProperty
	{
		internal AssetPropertyDouble(string name) : base(name) { }

		public double Value { get; set; }
	}

	public class AssetPropertyDistance : AssetProperty
	{
		internal AssetPropertyDistance(string name) : base(name) { }

		public double Value { get; set; }
	}

	public class AssetPropertyString : AssetProperty
	{
		internal AssetPropertyString(string name) : base(name) { }

		public string Value { get; set; } = "";
	}

	public class AssetPropertyBoolean : AssetProperty
	{
		internal AssetPropertyBoolean(string name) : base(name) { }

		public bool Value { get; set; }
	}

	public static class UnifiedBitmap
	{
		public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
		public static string TextureURepeat => "texture_URepeat";
		public static string TextureVRepeat => "texture_VRepeat";
		public static string TextureScaleLock => "texture_ScaleLock";
		public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
		public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
		public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
		public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";

		internal static Asset NewAsset() => new Asset("UnifiedBitmap",
			new AssetPropertyString(UnifiedbitmapBitmap),
			new AssetPropertyBoolean(TextureURepeat) { Value = true },
			new AssetPropertyBoolean(TextureVRepeat) { Value = true },
			new AssetPropertyBoolean(TextureScaleLock) { Value = true },
			new AssetPropertyDistance(TextureRealWorldScaleX),
			new AssetPropertyDistance(TextureRealWorldScaleY),
			new AssetPropertyDistance(TextureRealWorldOffsetX),
			new AssetPropertyDistance(TextureRealWorldOffsetY));
	}

	public class AppearanceAssetEditScope : System.IDisposable
	{
		private readonly Document doc;

		public AppearanceAssetEditScope(Document document)
		{
			doc = document;
		}

		/// <summary>
		/// Start here returns the element's own rendering asset, so property edits take effect at
		/// once, and Commit and Dispose do nothing; in Revit, edits made within the scope are
		/// discarded unless Commit is called.
		/// </summary>
		public Asset Start(ElementId assetElemId) => ((AppearanceAssetElement)doc.GetElement(assetElemId)).GetRenderingAsset();
		public ElementId Commit(bool updateMaterialEditor) => ElementId.InvalidElementId;
		public void Dispose() { }
	}
}
