// Stand-in for Revit's geometry, DirectShapes and shape builders (see Document.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
	public class XYZ
	{
		public static readonly XYZ Zero = new XYZ(0, 0, 0);
		public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

		public XYZ(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; }
		public double Y { get; }
		public double Z { get; }

		public double GetLength() => Math.Sqrt(DotProduct(this));
		public XYZ Normalize() => this / GetLength();
		public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
		public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
		public double DistanceTo(XYZ o) => (this - o).GetLength();

		public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
		public static XYZ operator *(double d, XYZ a) => a * d;
		public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
	}

	public class UV
	{
		public UV(double u, double v)
		{
			U = u;
			V = v;
		}

		public double U { get; }
		public double V { get; }

		public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
		public static UV operator /(UV a, double d) => new UV(a.U / d, a.V / d);
	}

	public class BoundingBoxUV
	{
		public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
		{
			Min = new UV(minU, minV);
			Max = new UV(maxU, maxV);
		}

		public UV Min { get; }
		public UV Max { get; }
	}

	public class BoundingBoxXYZ
	{
		public XYZ Min { get; set; }
		public XYZ Max { get; set; }
	}

	public class Outline
	{
		public Outline(XYZ minimumPoint, XYZ maximumPoint)
		{
			MinimumPoint = minimumPoint;
			MaximumPoint = maximumPoint;
		}

		public XYZ MinimumPoint { get; private set; }
		public XYZ MaximumPoint { get; private set; }

		public void AddPoint(XYZ p)
		{
			MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
			MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
		}
	}

	public class Transform
	{
		/// <summary>
		/// Holds no matrix here, and DirectShape.CreateElementInstance ignores the transform it is
		/// given.
		/// </summary>
		public static Transform Identity => new Transform();
	}

	public class Options
	{
	}

	public abstract class GeometryObject
	{
		public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
	}

	public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
	{
		private readonly List<GeometryObject> objects;

		internal GeometryElement(IEnumerable<GeometryObject> geometry)
		{
			objects = geometry.ToList();
		}

		public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class GeometryInstance : GeometryObject
	{
		private readonly GeometryElement symbol;

		internal GeometryInstance(GeometryElement symbolGeometry)
		{
			symbol = symbolGeometry;
		}

		public GeometryElement GetInstanceGeometry() => symbol;
	}

	public abstract class Curve : GeometryObject
	{
		public abstract XYZ GetEndPoint(int index);
	}

	public class Line : Curve
	{
		private readonly XYZ start;
		private readonly XYZ end;

		private Line(XYZ endpoint1, XYZ endpoint2)
		{
			start = endpoint1;
			end = endpoint2;
		}

		public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
		{
			if (endpoint1.DistanceTo(endpoint2) < 0.00256)
				throw new ArgumentException("The curve length is too small for Revit's tolerance.");
			return new Line(endpoint1, endpoint2);
		}

		public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
	}

	public class PolyLine : GeometryObject
	{
		private readonly List<XYZ> coordinates;

		private PolyLine(IList<XYZ> points)
		{
			coordinates = points.ToList();
		}

		public IList<XYZ> GetCoordinates() => coordinates;
	}

	public class CurveLoop : IEnumerable<Curve>
	{
		private readonly List<Curve> curves = new List<Curve>();

		public void Append(Curve curve) => curves.Add(curve);
		public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public abstract class Surface
	{
		public abstract BoundingBoxUV GetBoundingBoxUV();
	}

	public class Plane : Surface
	{
		private BoundingBoxUV bounds = new BoundingBoxUV(0, 0, 0, 0);

		private Plane(XYZ origin, XYZ xVec, XYZ yVec)
		{
			Origin = origin;
			XVec = xVec;
			YVec = yVec;
		}

		public XYZ Origin { get; }
		public XYZ XVec { get; }
		public XYZ YVec { get; }

		public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
		{
			var x = (point2 - point1).Normalize();
			var normal = x.CrossProduct(point3 - point1).Normalize();
			return new Plane(point1, x, normal.CrossProduct(x));
		}

		internal UV Project(XYZ p) => new UV((p - Origin).DotProduct(XVec), (p - Origin).DotProduct(YVec));
		internal XYZ Evaluate(UV uv) => Origin + XVec * uv.U + YVec * uv.V;

		internal Plane Bounded(IEnumerable<XYZ> points)
		{
			var uvs = points.Select(Project).ToList();
			return new Plane(Origin, XVec, YVec) { bounds = new BoundingBoxUV(uvs.Min(p => p.U), uvs.Min(p => p.V), uvs.Max(p => p.U), uvs.Max(p => p.V)) };
		}

		public override BoundingBoxUV GetBoundingBoxUV() => bounds;
	}

	/// <summary>
	/// A planar face bounded by one loop of straight edges.
	/// </summary>
	public class Face : GeometryObject
	{
		private readonly Plane plane;
		private readonly List<XYZ> loop;

		internal Face(Plane surface, IList<XYZ> points, ElementId materialId)
		{
			plane = surface.Bounded(points);
			loop = points.ToList();
			MaterialElementId = materialId;
		}

		public ElementId MaterialElementId { get; }
		internal ElementId OwnerId = ElementId.InvalidElementId;
		public Reference Reference => new Reference(OwnerId, this);

		public Surface GetSurface() => plane;
		public XYZ Evaluate(UV @params) => plane.Evaluate(@params);

		public IList<CurveLoop> GetEdgesAsCurveLoops()
		{
			var cl = new CurveLoop();
			for (int i = 0; i < loop.Count; i++)
				cl.Append(Line.CreateBound(loop[i], loop[(i + 1) % loop.Count]));
			return new List<CurveLoop> { cl };
		}

		public Mesh Triangulate(double levelOfDetail)
		{
			// The level of detail is ignored; each face becomes a fan of triangles from its first
			// vertex, reusing the loop's points as the mesh vertices.
			return new Mesh(loop, Enumerable.Range(1, loop.Count - 2).Select(i => new[] { 0, i, i + 1 }).ToList(), MaterialElementId);
		}
	}

	public class FaceArray : IEnumerable<Face>
	{
		private readonly List<Face> faces;

		internal FaceArray(IEnumerable<Face> list)
		{
			faces = list.ToList();
		}

		public int Size => faces.Count;
		public Face this[int index] => faces[index];
		public IEnumerator<Face> GetEnumerator() => faces.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Solid : GeometryObject
	{
		internal Solid(IEnumerable<Face> faces)
		{
			Faces = new FaceArray(faces);
		}

		public FaceArray Faces { get; }
		public double SurfaceArea => Faces.Sum(f => f.Triangulate(0).Area);
	}

	public class MeshTriangle
	{
		private readonly Mesh mesh;
		private readonly int[] indices;

		internal MeshTriangle(Mesh owner, int[] triangle)
		{
			mesh = owner;
			indices = triangle;
		}

		public uint get_Index(int idx) => (uint)indices[idx];
		public XYZ get_Vertex(int idx) => mesh.Vertices[indices[idx]];
	}

	public class Mesh : GeometryObject
	{
		private readonly List<int[]> triangles;

		internal Mesh(IList<XYZ> vertices, List<int[]> triangleIndices, ElementId materialId)
		{
			Vertices = vertices;
			triangles = triangleIndices;
			MaterialElementId = materialId;
		}

		public IList<XYZ> Vertices { get; }
		public int NumTriangles => triangles.Count;
		public ElementId MaterialElementId { get; }
		public MeshTriangle get_Triangle(int idx) => new MeshTriangle(this, triangles[idx]);

		internal double Area => triangles.Sum(t => (Vertices[t[1]] - Vertices[t[0]]).CrossProduct(Vertices[t[2]] - Vertices[t[0]]).GetLength() / 2);
	}

	public class DirectShapeType : ElementType
	{
		internal List<GeometryObject> Shape = new List<GeometryObject>();

		private DirectShapeType(Document doc, BuiltInCategory category) : base(doc, category) { }

		public static DirectShapeType Create(Document document, string name, ElementId categoryId)
		{
			return new DirectShapeType(document, (BuiltInCategory)categoryId.Value) { Name = name };
		}

		public void SetShape(IList<GeometryObject> shape) => Shape = shape.ToList();
	}

	public class DirectShape : Element
	{
		private DirectShape(Document doc, BuiltInCategory category) : base(doc, category) { }

		public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform trf)
		{
			// The definition id and transform are ignored here; Revit places the type's geometry
			// by the transform.
			return new DirectShape(document, (BuiltInCategory)categoryId.Value) { TypeId = typeId };
		}

		public static bool IsValidCategoryId(ElementId categoryId, Document document)
		{
			return Category.GetCategory(document, (BuiltInCategory)categoryId.Value)?.CategoryType == CategoryType.Model;
		}

		public void SetName(string name) => Name = name;

		/// <summary>
		/// One instance of the type's shape, whose faces refer back to this element.
		/// </summary>
		public override GeometryElement get_Geometry(Options options)
		{
			var shape = (Document.GetElement(TypeId) as DirectShapeType)?.Shape ?? new List<GeometryObject>();
			foreach (var solid in shape.OfType<Solid>())
				foreach (Face f in solid.Faces)
					f.OwnerId = Id;
			return new GeometryElement(new[] { new GeometryInstance(new GeometryElement(shape)) });
		}
	}

	public class DirectShapeLibrary
	{
		private readonly Dictionary<string, ElementId> types = new Dictionary<string, ElementId>();

		public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => document.DirectShapes;
		public bool ContainsType(string definitionId) => types.ContainsKey(definitionId);
		public ElementId FindDefinitionType(string definitionId) => types.TryGetValue(definitionId, out var id) ? id : ElementId.InvalidElementId;
		public void AddDefinitionType(string definitionId, ElementId typeId) => types[definitionId] = typeId;
	}

	public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
	public enum TessellatedShapeBuilderFallback { Abort, Mesh, Salvage }

	public class TessellatedFace
	{
		public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
		{
			Vertices = outerLoopVertices.ToList();
			MaterialId = materialId;
		}

		internal List<XYZ> Vertices { get; }
		internal ElementId MaterialId { get; }
	}

	public class TessellatedShapeBuilderResult
	{
		private readonly IList<GeometryObject> objects;

		internal TessellatedShapeBuilderResult(IList<GeometryObject> geometry)
		{
			objects = geometry;
		}

		public IList<GeometryObject> GetGeometricalObjects() => objects;
	}

	/// <summary>
	/// Builds meshes, one per material, from the faces added.
	/// </summary>
	public class TessellatedShapeBuilder : IDisposable
	{
		private readonly List<TessellatedFace> faces = new List<TessellatedFace>();
		private TessellatedShapeBuilderResult result;

		public TessellatedShapeBuilderTarget Target { get; set; }
		public TessellatedShapeBuilderFallback Fallback { get; set; }
		public bool IsFaceSetOpen { get; private set; }

		/// <summary>
		/// isSolid is ignored here.
		/// </summary>
		public void OpenConnectedFaceSet(bool isSolid) => IsFaceSetOpen = true;

		public void CloseConnectedFaceSet()
		{
			if (!IsFaceSetOpen)
				throw new InvalidOperationException("No face set is open.");
			IsFaceSetOpen = false;
		}

		public void AddFace(TessellatedFace face) => faces.Add(face);

		public void Build()
		{
			// Target and Fallback are not consulted: the result is always meshes, even where Revit
			// would build a solid, and each face is fanned from its first vertex.
			var meshes = new List<GeometryObject>();
			foreach (var byMaterial in faces.GroupBy(f => f.MaterialId))
			{
				var vertices = new List<XYZ>();
				var triangles = new List<int[]>();
				foreach (var f in byMaterial)
				{
					int first = vertices.Count;
					vertices.AddRange(f.Vertices);
					for (int i = 1; i < f.Vertices.Count - 1; i++)
						triangles.Add(new[] { first, first + i, first + i + 1 });
				}
				meshes.Add(new Mesh(vertices, triangles, byMaterial.Key));
			}
			result = new TessellatedShapeBuilderResult(meshes);
		}

		public TessellatedShapeBuilderResult GetBuildResult() => result;
		public void Dispose() { }
	}

	public enum BRepType { OpenShell, Solid, Void }

	public class BRepBuilderGeometryId
	{
		internal BRepBuilderGeometryId(int id)
		{
			Id = id;
		}

		internal int Id { get; }
	}

	public class BRepBuilderSurfaceGeometry
	{
		private BRepBuilderSurfaceGeometry(Surface surface)
		{
			Surface = surface;
		}

		internal Surface Surface { get; }

		/// <summary>
		/// The face domain is ignored; each face's UV bounds come instead from the points of its
		/// loop when Face is made.
		/// </summary>
		public static BRepBuilderSurfaceGeometry Create(Surface surface, BoundingBoxUV pFaceDomain) => new BRepBuilderSurfaceGeometry(surface);
	}

	public class BRepBuilderEdgeGeometry
	{
		private BRepBuilderEdgeGeometry(XYZ start, XYZ end)
		{
			Start = start;
			End = end;
		}

		internal XYZ Start { get; }
		internal XYZ End { get; }

		public static BRepBuilderEdgeGeometry Create(XYZ startPoint, XYZ endPoint) => new BRepBuilderEdgeGeometry(startPoint, endPoint);
	}

	/// <summary>
	/// Builds a solid of planar faces, each bounded by the co-edges of its first loop.
	/// </summary>
	public class BRepBuilder : IDisposable
	{
		private readonly Dictionary<int, (Plane Plane, ElementId Material, List<XYZ> Loop)> faces = new Dictionary<int, (Plane, ElementId, List<XYZ>)>();
		private readonly Dictionary<int, BRepBuilderEdgeGeometry> edges = new Dictionary<int, BRepBuilderEdgeGeometry>();
		private readonly Dictionary<int, int> loops = new Dictionary<int, int>();
		private int next;
		private Solid result;

		/// <summary>
		/// The BRep type is ignored, so open shells and voids come out as a Solid.
		/// </summary>
		public BRepBuilder(BRepType bRepType) { }

		public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed)
		{
			// bFaceIsReversed is ignored, so a face's orientation comes only from its plane.
			faces[++next] = ((Plane)surfaceGeometry.Surface, ElementId.InvalidElementId, new List<XYZ>());
			return new BRepBuilderGeometryId(next);
		}

		public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId)
		{
			var f = faces[faceId.Id];
			faces[faceId.Id] = (f.Plane, materialId, f.Loop);
		}

		public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry)
		{
			edges[++next] = edgeGeometry;
			return new BRepBuilderGeometryId(next);
		}

		public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
		{
			loops[++next] = faceId.Id;
			return new BRepBuilderGeometryId(next);
		}

		public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed)
		{
			var e = edges[edgeId.Id];
			// Only the co-edge's start point, or its end when reversed, is kept as a vertex of the
			// face's loop.
			faces[loops[loopId.Id]].Loop.Add(bCoEdgeIsReversed ? e.End : e.Start);
			return new BRepBuilderGeometryId(++next);
		}

		public void FinishLoop(BRepBuilderGeometryId loopId) { }
		public void FinishFace(BRepBuilderGeometryId faceId) { }

		public void Finish()
		{
			result = new Solid(faces.Values.Select(f => new Face(f.Plane, f.Loop, f.Material)));
		}

		public Solid GetResult() => result;
		public void Dispose() { }
	}
}
