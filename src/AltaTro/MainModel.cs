using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Visual;
using static AltaTro.CombinatoricEnumeration;
using System.ComponentModel;
using Newtonsoft.Json;
using TorbeLor.Core;
using System.Text;
using System.Diagnostics;

namespace AltaTro
{
	public class MainModel
	{
		public Document Doc { get;set; }
		DirectShapeLibrary DSLib;
		ProjectLocation OriginalLoc;

		const string OriginFileName = "Lokalt nullpunkt.txt";
		const string AllDataFileName = "Alle data.dxf";
		const string VegetationFileName = "Vegetasjon.skp";
		List<ElementId> IdsToMoveToExisting = new List<ElementId>();

		Regex MetricDwg = new Regex(@"autocad_release\d{0,4}_([a-z ]+_{0,1}[a-z ]+)_[a-z0-9_ ]+(_meters\.dwg)$", RegexOptions.IgnoreCase);
		Regex OrtofotoJpg = new Regex(@"Ortofoto_scale_x([-\d]+)mm_y([-\d]+)mm_offset_x[-\d]+mm_y[-\d]+mm\.jpg", RegexOptions.IgnoreCase);

		XYZ MoveVec = XYZ.Zero;

		public MainModel(Document doc)
		{
			Doc = doc;
			DSLib = DirectShapeLibrary.GetDirectShapeLibrary(Doc);
		}

		/// <summary>
		/// Returns the easting and northing of the project
		/// </summary>
		/// <returns></returns>
		public (double easting, double northing) GetProjectLocation()
		{
			var pos = Doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);

			double east = CompUnits.ConvertFromInternalToMeters(pos.EastWest);
			double north = CompUnits.ConvertFromInternalToMeters(pos.NorthSouth);

			return (east,north);
		}

		/// <summary>
		/// Processes the zip on the basis of the information in the DXF and Origin file
		/// </summary>
		/// <param name="vm"></param>
		/// <param name="packagePath">The local path to the zip file</param>
		public void ProcessPackage(MainVM vm, string packagePath)
		{
			vm.Tasks.Clear();

			vm.Prefix = Path.GetFileNameWithoutExtension(packagePath) + "_";

			var outputDir = Path.GetTempPath();

			try
			{
				using (var archive = ZipFile.OpenRead(packagePath))
				{
					var blgTask = new NkTask("Objekter","", TaskType.Generic, true);

					foreach (var entry in archive.Entries)
					{
						bool isSubTask = false;
						string name = entry.Name;

						if(name == OriginFileName)
						{
							//Origin file
							var destination = Path.Combine(outputDir,name);
							entry.ExtractToFile(destination, true);
							(vm.EWNewLoc, vm.NSNewLoc, vm.Lat, vm.Lon, vm.TrueNorth, vm.System, vm.Coordinatesystem) = ProcessOriginFile(destination);
						}
						else if (name == AllDataFileName)
						{
							//Extract well known data
							string path = Path.Combine(outputDir, name);
							entry.ExtractToFile(path,true);
							vm.Tasks.Add(new NkTask("2D-kart (FKB)", path, TaskType.TwoDee, true) { CustomActionDescription = "Egendefinert handling: Legg til egenskapslinjer i 2D og 3D (Eiendomsgrense)" } );
						}
						else if(OrtofotoJpg.IsMatch(name))
						{
							// The ortofoto is extracted next to the package rather than into temp,
							// because its path becomes the texture path for the material.
							string path = Path.Combine(Path.GetDirectoryName(packagePath), vm.Prefix + "Ortofoto.jpg");
							entry.ExtractToFile(path,true);

							var ortofoto = new NkTask("Ortofoto", path, TaskType.Ortofoto, true);
							var scaleMatch = OrtofotoJpg.Match(name).Groups;
                            ortofoto.Metadata["scaleX"] = scaleMatch[1].Value;
                            ortofoto.Metadata["scaleY"] = scaleMatch[2].Value;
							vm.Tasks.Add(ortofoto);
						}
						else if (name == VegetationFileName)
						{
							var destination = Path.Combine(outputDir, name);
							entry.ExtractToFile(destination, true);

							var veg = new NkTask("Vegetasjon", destination, TaskType.Vegetation,false);
							vm.Tasks.Add(veg);
						}
						else if (!name.Contains("Alle data") && MetricDwg.IsMatch(name))
						{
							string path = Path.Combine(outputDir, name);
							string title = MetricDwg.Match(name).Groups[1].Value;
							TaskType tt = TaskType.Generic;

							switch (title.ToLower())
							{
								case "bygning":
									tt = TaskType.Building;
									break;
								case string s when s.StartsWith("terreng"):
									title = "Terreng";
									tt = TaskType.Terrain;
									break;
								case string s when s.StartsWith("objekter_"):
									// This drops the 9-character "objekter_" prefix. Each such
									// file becomes a subtask under the single "Objekter" task,
									// which is only added if it has any subtasks.
									title = title.Substring(9);
									isSubTask = true;
									break;
							}

							var task = new NkTask(title, path, tt, false);

							if(tt == TaskType.Building)
							{
								task.FillBuildingTask();

								task.HideMaterial = true;
							}
							if (tt == TaskType.Terrain)
							{
								task.CustomActionDescription = "Egendefinert handling: Generer en statisk DirectShape (raskere, men kan ikke redigeres)";
								task.HideCategory = true;
							}

							if (isSubTask)
							{
								blgTask.Subtasks.Add(task);
							}
							else
							{
								vm.Tasks.Add(task);
							}

							// Extraction happens after the task is queued. The task path is fixed
							// before the file exists, and an exception here leaves the task in the
							// list.
							entry.ExtractToFile(path, true);
						}
					}

					if (blgTask.Subtasks.Any())
					{
						vm.Tasks.Add(blgTask);
					}
				}

				vm.PrepareTasks();
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,"Error"); 
			}
		}

		private (double Easting, double Northing, double Latitude, double Longitude, double trueNorth,
			string MapProjection, string Coordinatesystem) ProcessOriginFile(string originFilePath)
		{
			double easting = 0, northing = 0, lat = 0, lon = 0, trueNorth = 0;
			string proj = "", coordinatesystem = "";

			var lines = File.ReadLines(originFilePath);
			foreach (var line in lines)
			{
				if (line.StartsWith("Globalt nullpunkt nord"))
				{
					// Digits, minus signs and the decimal point are matched, as for lat and lon below.
					double.TryParse(Regex.Match(line, @"[-\d.]+").Value,NumberStyles.Any, CultureInfo.InvariantCulture, out northing);
				}
				else if (line.StartsWith("Globalt nullpunkt øst"))
				{
					double.TryParse(Regex.Match(line, @"[-\d.]+").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out easting);
				}

				if (line.StartsWith("Global lat"))
				{
					double.TryParse(Regex.Match(line, @"[-\d.]+").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out lat);
				}
				else if (line.StartsWith("Global lon"))
				{
					double.TryParse(Regex.Match(line, @"[-\d.]+").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out lon);
				}
				else if (line.StartsWith("Meridiankonvergens"))
				{
					if (double.TryParse(Regex.Match(line, @"[-\d.]+").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var angle))
					{
						// Meridian convergence in degrees becomes radians measured from the east
						// axis: 90 minus the angle, times pi over 180. For example, 2 degrees
						// gives 88/180·π ≈ 1.536 rad.
						trueNorth = ((90 - angle) / 180) * Math.PI;
					}
				}
				else if(line.StartsWith("Kartprojeksjon") || line.StartsWith("Sone"))
				{
					int idx = line.IndexOf(':') + 1;

					if (!string.IsNullOrWhiteSpace(proj))
						proj += " ";
					proj += line.Substring(idx, line.Length - idx).Trim();
				}
				else if (line.StartsWith("Koordinatsystem"))
				{
					int idx = line.IndexOf(':') + 1;
					coordinatesystem = line.Substring(idx).Trim();
				}
			}

			return (easting, northing, lat, lon, trueNorth, proj, coordinatesystem);
		}

		private void SetSiteCoordinates(MainVM vm)
		{
			ProjectLocation projLoc = null;

			foreach (ProjectLocation pl in this.Doc.ProjectLocations)
			{
				if (pl.Name == NkSiteName)
				{
					projLoc = pl;
					break;
				}
			}

			//Setup of the temporary site for export
			this.OriginalLoc = Doc.ActiveProjectLocation;
			var sl = this.Doc.ActiveProjectLocation.GetSiteLocation();
			sl.Latitude = vm.Lat / 180 * Math.PI;
			sl.Longitude = vm.Lon / 180 * Math.PI;
			if (projLoc == null)
			{
				projLoc = ProjectLocation.Create(this.Doc, sl.Id, NkSiteName);
			}

			double easting = CompUnits.ConvertToInternalFromMeters(vm.EWNewLoc);
			double northing = CompUnits.ConvertToInternalFromMeters(vm.NSNewLoc);
			// The Site placement imports files at real-world coordinates. This location puts the
			// project origin at the package's local origin, so the geometry lands near the model
			// origin.
			MoveVec = new XYZ(easting, northing, 0);

			projLoc.SetProjectPosition(XYZ.Zero,
				new ProjectPosition(easting, northing, 0, 0));
			this.Doc.ActiveProjectLocation = projLoc;
		}

		private void AddExportSiteCoordinates(MainVM vm)
		{
			ProjectLocation projLoc = null;

			foreach (ProjectLocation pl in this.Doc.ProjectLocations)
			{
				if (pl.Name == ExportSiteName)
				{
					projLoc = pl;
					break;
				}
			}

			//Setup of the temporary site for export
			var sl = this.Doc.ActiveProjectLocation.GetSiteLocation();
			sl.Latitude = vm.Lat / 180 * Math.PI;
			sl.Longitude = vm.Lon / 180 * Math.PI;
			if (projLoc == null)
			{
				projLoc = ProjectLocation.Create(this.Doc, sl.Id, ExportSiteName);
			}

			projLoc.SetProjectPosition(XYZ.Zero,
				new ProjectPosition(0, 0, 0, vm.TrueNorth));
		}

		private void ProcessTask(NkTask t, DWGImportOptions dwgLinkOpt, string prefix)
		{
			// A container task with no resource of its own just processes its checked subtasks, or
			// those with an unset check, recursively.
			if (string.IsNullOrWhiteSpace(t.ResourcePath) && !t.IsSubTask)
			{
				foreach(var st in t.Subtasks.Where(x => x.IsChecked != false))
				{
					ProcessTask(st, dwgLinkOpt, prefix);
				}

				return;
			}

			ElementId linkId;
			if (t.IsVegetationTask)
			{
				SKPImportOptions options = new SKPImportOptions()
				{
					Unit = ImportUnit.Foot,
					Placement = ImportPlacement.Origin
					// All the rest of the properties are omitted for clarity
				};

				// The vegetation file is placed at the origin in feet, unlike the DWGs, which use
				// site placement.
				linkId = Doc.Link(t.ResourcePath, options, Doc.ActiveView);
			}
			else
			{
				//Place DXF / SKP link
				if (!Doc.Link(t.ResourcePath, dwgLinkOpt, Doc.ActiveView, out linkId))
				{
					return;
				}
			}

			var el = Doc.GetElement(linkId);
			el.Pinned = false;
			var geo = el.get_Geometry(new Options());

			// For vegetation, solid faces are triangulated as well, since the imported model
			// contains solids, not meshes.
			var meshes = GetMeshes(geo, null, t.IsVegetationTask);

			int j = 1;
			List<ElementId> vegetationIds = new List<ElementId>();
			foreach (var m in meshes)
			{
				vegetationIds.AddRange(ProcessMesh(m, t, prefix, ref j));
			}

			if (t.IsVegetationTask)
			{
				SelectionFilterElement filter = new FilteredElementCollector(Doc).OfClass(typeof(SelectionFilterElement))
					.FirstOrDefault(e =>  e.Name == "Nk_Vegetation") as SelectionFilterElement;

				if (filter == null)
				{
					filter = SelectionFilterElement.Create(Doc, "Nk_Vegetation");
				}
				else
				{
					filter.Clear();
				}

				// The filter is refilled on every import with the vegetation DirectShape ids, so
				// it always shows only the latest set.
				filter.AddSet(vegetationIds);
			}

			// The type id must be read before the link is deleted. Deleting the type may fail if
			// it is still used, and that failure is ignored.
			var typeId = Doc.GetElement(linkId).GetTypeId();

			ProgressWin.Increment();
			Doc.Delete(linkId);
			try
			{
				Doc.Delete(typeId);
			}catch { }
		}

		private ElementId PlaceDXFLink(NkTask t, DWGImportOptions dwgLinkOpt, MainVM vm)
		{
			var lnkOptions = new DWGImportOptions(dwgLinkOpt);
			lnkOptions.Placement = ImportPlacement.Origin;

			var path = Path.Combine(Path.GetDirectoryName(vm.PackagePath), vm.Prefix + AllDataFileName);

			FixDXFContent(t.ResourcePath, path);

			if (!Doc.Link(path, lnkOptions, Doc.ActiveView, out ElementId linkId))
			{
				throw new Exception("Failed to link DXF.");
			}

			return linkId;
		}

		private void FixDXFContent(string sourcePath, string savePath)
		{
			{
				using (var writer = new StreamWriter(savePath))
				{
					var lines = File.ReadLines(sourcePath);
					foreach (var line in lines)
					{
						string text = line;
						// Lines beginning with NaN are replaced with 0.0 before the DXF is linked.
						if (line.StartsWith("NaN"))
						{
							text = "0.0";
						}

						writer.WriteLine(text);
					}
				}
			}
		}

		private Element CreateTopography(FaceGroup grp, IList<XYZ> verts, NkTask t, 
			string prefix, ref int j)
		{
			Toposolid topo = null;
			try
			{
				var comment = $"{prefix}{t.Name}_{j}";
				var prts = grp.Vertices.Select(i => verts[i]).ToList();
				var pts = GetUniquePoints(prts);
				var cl = TerrainPtsConvexHull2d(pts);
				var level = GetBaseLevel();
				var id = GetTopoTypeId(t.SelectedMaterial.Id);

				// This throws when the hull is null or the points are degenerate. The catch then
				// deletes any partial topo and returns null so the caller builds a DirectShape
				// instead.
				topo = Toposolid.Create(Doc, cl, pts, id, level.Id);
				topo.get_Parameter(BuiltInParameter.DISPLAY_COMMENT).Set(comment);

				IdsToMoveToExisting.Add(topo.Id);
			}
			catch
			{
				//Some errors can be safely ignored
				if (topo != null)
				{
					Doc.Delete(topo.Id);
					topo = null;
				}
			}

			if (topo != null)
			{
				//Pin the object. Moving it with ElementTransform doesn't work, as that just moved the vertices. This makes sure everything
				//keeps its relationship in a more robust manner
				topo.Pinned = true;

				// Only the last successful toposolid id is stored. The ortofoto step applies the
				// texture to that one solid.
				t.Metadata["topoId"] = topo.UniqueId;
			}

			return topo;
		}

		private ElementId GetTopoTypeId(ElementId matId)
		{
			var col = new FilteredElementCollector(Doc)
				.OfClass(typeof(ToposolidType));
			var topoType = col.Cast<ToposolidType>()
				.FirstOrDefault(t => t.Name == "Nk_Topo");

			if (topoType == null)
			{
				// This duplicates an arbitrary existing toposolid type. The document must contain
				// at least one.
				topoType = ((ToposolidType)col.FirstElement()).Duplicate("Nk_Topo") as ToposolidType;
			}

			var struc = topoType.GetCompoundStructure();
			// The type is reset on every call: a 0.1 ft finish layer in the chosen material over a
			// 9.7425 ft structure layer. The last call therefore sets the material for all
			// toposolids of type Nk_Topo.
			struc.SetLayers(new[] {
				new CompoundStructureLayer(0.1, MaterialFunctionAssignment.Finish1, matId),
				new CompoundStructureLayer(9.7425, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)
			});

			topoType.SetCompoundStructure(struc);

			return topoType.Id;
		}

		private List<XYZ> GetUniquePoints(IList<XYZ> meshVertices)
		{
			var groups = new Dictionary<string, List<XYZ>>();

			// Iterate over each point in the list
			foreach (var vert in meshVertices)
			{
				// Points are bucketed by X and Y rounded to whole feet, and each bucket is
				// replaced by its average. For example, (10.2, 5.4) and (9.8, 4.6) both key to "10
				// 5" and merge to (10.0, 5.0). Z is averaged but never keyed, so stacked points
				// collapse into one.
				string key = $"{vert.X:f0} {vert.Y:f0}";

				if (!groups.TryGetValue(key, out var matches))
				{
					matches = new List<XYZ>();
					groups[key] = matches;
				}

				matches.Add(vert);
			}

			var ret = new List<XYZ>();
			foreach(var g in groups.Values)
			{
				if(g.Count == 1)
				{
					ret.Add(g[0]);
				}
				else
				{
					XYZ avg = XYZ.Zero;
					foreach(var v in g) avg += v;
					avg /= g.Count;
					ret.Add(avg);
				}
			}

			return ret;
		}

		private bool IsConvex(XYZ o, XYZ a, XYZ b)
		{
			// Cross product of o→a and o→b. A non-positive value, with a 1e-6 tolerance, means a
			// right turn or collinear points. Either way the middle point is popped, so the hull
			// keeps only strict left turns.
			return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X) <= 1e-6;
		}
		private bool IsColinear(XYZ last, XYZ next, XYZ ahead)
		{
			// A dot product of at least 0.99995 between unit directions means the turn is under
			// about 0.6 degrees, so the middle point adds no corner.
			return (next - last).Normalize().DotProduct((ahead - next).Normalize()) >= 0.99995;
		}

		/// <summary>
		/// Gets a convex hull around the supplied points
		/// </summary>
		/// <param name="pts"></param>
		/// <returns></returns>
		private List<CurveLoop> TerrainPtsConvexHull2d(IList<XYZ> pts)
		{
			int n = pts.Count;
			// Three or fewer points return null. Toposolid.Create then throws, and
			// CreateTopography falls back to a DirectShape.
			if (n <= 3)
			{
				return null;
			}

			// The second OrderBy is a stable sort, so the final order is by X, then by Y among
			// equal X. This is the order the monotone-chain hull expects.
			var sorted = pts.OrderBy(p => p.Y).OrderBy(p => p.X).ToList();

			var lower = new List<XYZ>();
			var upper = new List<XYZ>();

			for (int i = 0; i < n; i++)
			{
				int j = n - 1 - i;
				while (lower.Count >= 2 && IsConvex(lower[lower.Count - 2], lower[lower.Count - 1], sorted[i]))
				{
					lower.RemoveAt(lower.Count - 1);
				}

				lower.Add(sorted[i]);

				while (upper.Count >= 2 && IsConvex(upper[upper.Count - 2], upper[upper.Count - 1], sorted[j]))
				{
					upper.RemoveAt(upper.Count - 1);
				}

				upper.Add(sorted[j]);
			}

			// The last point of each chain is the first point of the other chain, so it is dropped
			// before the two chains are joined.
			lower.RemoveAt(lower.Count - 1);
			upper.RemoveAt(upper.Count - 1);

			var loop = new CurveLoop();

			XYZ last = null;
			// The first hull point is appended again to close the ring. The collinearity pass
			// wraps its look-ahead index with modulo so the closing edge is also checked.
			var allPts = lower.Concat(upper).Append(lower[0]).ToList();
			var curves = new List<XYZ>(){ allPts[0]};
			int m = allPts.Count;

			for (int i = 1; i < m; i++)
			{
				XYZ l = curves.Last();
				int j = (i + 1) % m;

				if (!IsColinear(l, allPts[i], allPts[j]))
				{
					curves.Add(allPts[i]);
				}
			}

			foreach(var pt in curves)
			{
				var endPt = new XYZ(pt.X, pt.Y, 0);

				if (last == null)
				{
					last = endPt;
				}
				else
				{
					//Create line in grid y-plane from previous point to new point
					var l = Line.CreateBound(last, endPt);

					loop.Append(l);

					last = endPt;
				}
			}

			return new List<CurveLoop>() { loop};
		}

		private List<Mesh> GetMeshes(GeometryElement ge, List<Mesh> meshes = null, bool extractSolids = false)
		{
			if (meshes == null)
			{
				meshes = new List<Mesh>();
			}

			foreach(var obj in ge)
			{
				if(obj is Mesh m)
				{
					meshes.Add(m);
				}

				if (extractSolids)
				{
					if (obj is Solid s && s.SurfaceArea > 0)
					{
						foreach(Face f in s.Faces)
						{
							meshes.Add(f.Triangulate(0));
						}
					}
				}

				if (obj is GeometryInstance gi)
				{
					this.GetMeshes(gi.GetInstanceGeometry(), meshes, extractSolids);
				}
			}

			return meshes;
		}

		private List<ElementId> ProcessMesh(Mesh m, NkTask t, string prefix, ref int j)
		{
			var ids = new List<ElementId>();

			var Faces = new List<int[]>(m.NumTriangles);
			for (int i = 0; i < m.NumTriangles; i++)
			{
				var tri = m.get_Triangle(i);
				Faces.Add(new int[]
				{
					(int)tri.get_Index(0),
                    (int)tri.get_Index(1),
                    (int)tri.get_Index(2)
				});
			}

			var verts = m.Vertices;

			var groups = new List<FaceGroup>();
			foreach(var tri in Faces)
			{
				bool found = false;
				foreach(var grp in groups)
				{
					// A triangle joins the first group that shares a vertex with it. Later groups
					// it also touches are joined by MergeSubGroups.
					if (grp.Overlaps(tri))
					{
						grp.Add(tri);
						found = true;
						break;
					}
				}

				if (!found)
				{
					groups.Add(new FaceGroup(tri));
				}
			}

			var timer = Stopwatch.StartNew();
			// Each merge pass may join groups whose vertex sets touched only through a group that
			// was already merged. Passes repeat until nothing changes, capped at 30 s for very
			// large meshes.
			while (timer.ElapsedMilliseconds < 30000 && MergeSubGroups(ref groups)) { }

			foreach(var grp in groups)
			{
				if(t.Type == TaskType.Terrain && !t.CustomAction)
				{
					if(CreateTopography(grp, verts, t, prefix, ref j) == null)
					{
						ids.Add(CreateDirectShape(grp, verts, t, j, prefix));
					}
				}
				else
				{
					ids.Add(CreateDirectShape(grp, verts, t, j, prefix));
				}

				j++;
			}

            return ids;
		}

		private List<CurveLoop> GetCurveLoops(List<int[]> Faces, IList<XYZ> verts, out bool loopsArePinched)
		{
			// FIND OUTER LOOP
			var Edges = new Dictionary<FGEdge, int>();
			//preparation for topologic equivalence test; 
			foreach (var face in Faces)
			{
				//break triangle into 3 edges
				var edge0 = new FGEdge(face[0], face[1]);
				var edge1 = new FGEdge(face[1], face[2]);
				var edge2 = new FGEdge(face[2], face[0]);

				//TEST TOPOLOGIC SUPERSET  - The net for the top is made of Many cell,wall, and but have isolated edges that appear multiple time (they count addition to the appearance frequency)
				Edges.TryGetValue(edge0, out int v1);
				Edges[edge0] = v1 + 1;

				Edges.TryGetValue(edge1, out int v2);
				Edges[edge1] = v2 + 1;

				Edges.TryGetValue(edge2, out int v3);
				Edges[edge2] = v3 + 1;
			}

			// Single edge get only three faces(, or less as the pbr mesh contains 'wasted' edges)
			var conflictedEdges = Edges.Where(e => e.Value == 1).Select(e => e.Key).ToArray();

			// If a group has no boundary edges, for example a closed mesh, conflictedEdges is
			// empty and indexing element 0 throws.
			var groups = new List<List<FGEdge>>()
			{
				new List<FGEdge>() { conflictedEdges[0] }
			};

			var visited = new HashSet<int>() { 0 };

			while (visited.Count < conflictedEdges.Length)
			{
				bool matchFound = false;
				int? firstUnvisited = null;
				for (int i = 1; i < conflictedEdges.Length; i++)
				{
					if (!visited.Contains(i)) //Only interested in unvisited edges
					{
						var e = conflictedEdges[i];
						bool eMatched = false;

						//Compare with the currently built shape on both ends and add/insert the edge as necessary
						foreach (var grp in groups)
						{
							var firstEdge = grp[0];
							var lastEdge = grp[grp.Count - 1];

							// Edges are chained head to tail. An edge is flipped with Reverse when
							// needed, so every group stays a directed path from grp[0].A to
							// grp[last].B.
							if (e.A == lastEdge.B)
							{
								grp.Add(e);
								eMatched = true;
								break;
							}
							else if (e.B == lastEdge.B)
							{
								grp.Add(e.Reverse());
								eMatched = true;
								break;
							}
							else if (e.A == firstEdge.A)
							{
								grp.Insert(0, e.Reverse());
								eMatched = true;
								break;
							}
							else if (e.B == firstEdge.A)
							{
								grp.Insert(0, e);
								eMatched = true;
								break;
							}
						}

						//If the edge matches with some previously built shape, add it to visited list and keep looking at the end of the list
						if (eMatched)
						{
							visited.Add(i);
							matchFound = true;
							break;
						}
						else if(firstUnvisited == null)
						{
							// Keep an references to the first unvisited edge in case we need to start a new grouping
							firstUnvisited = i;
						}
					}
				}

				if (!matchFound)
				{
					//If no match was found, start a new grouping based on the first unvisited edge
					int start = firstUnvisited.Value;

					groups.Add(new List<FGEdge>() { conflictedEdges[start] });
					visited.Add(start);
				}
			}

			var curveLoops = new List<CurveLoop>();
			var loopGrps = new List<List<int>>();
			foreach (var grp in groups)
			{
				// A group counts only if it closes on itself and has at least 10 edges. Shorter
				// closed chains are skipped.
				if (grp[0].A == grp[grp.Count - 1].B //Only actual loops
					&& grp.Count >= 10) //Floor plates (z=0) can only ever contain 4 edges, but other geometry could still be errors
				{
					//We need to remove duplicate edges
					(var c,var a) = GenerateSimplifiedCurveLoop(grp, verts);

					curveLoops.Add(c);
					loopGrps.Add(a);
				}
			}

			loopsArePinched = false;
			if(curveLoops.Count > 1)
			{
				//Need to check if any of the groupings share adjacent verts. if they do then things break.
				loopsArePinched = loopGrps.Combinations(2).Any(c => c[0].Intersect(c[1]).Any());
			}

			return curveLoops;
		}

		private Level GetBaseLevel()
		{
			return new FilteredElementCollector(Doc)
				.OfClass(typeof(Level))
				.Cast<Level>()
				.OrderBy(x => Math.Abs(x.Elevation))
				.First();
		}

		private FamilySymbol GetDebugSymbol(string famName)
		{
			var id = new FilteredElementCollector(Doc)
				.OfClass(typeof(Family))
				.Cast<Family>()
				.FirstOrDefault(f => f.Name == famName)
				.GetFamilySymbolIds().First();

			return Doc.GetElement(id) as FamilySymbol;
		}

		private (CurveLoop, List<int>) GenerateSimplifiedCurveLoop(List<FGEdge> edges, IList<XYZ> verts)
		{
			var startPt = edges[0].B;
			var startNode = verts[startPt];

			var ptList = new List<XYZ>(){ new XYZ(startNode.X, startNode.Y,0)};
			var indexList = new List<int>() { startPt };

			XYZ last = null;

			for (int i = 1; i < edges.Count; i++)
			{
				var nextPt = edges[i].B;
				var nextNode = verts[nextPt];
				var nextVec = new XYZ(nextNode.X, nextNode.Y, 0);

				var ptIdx = ptList.Count - 1;
				var lastPt = ptList[ptIdx];

				if(i > 1 && last == null)
				{
					last = (lastPt - ptList[ptIdx-1]).Normalize();
				}

				var vec = (nextVec - lastPt).Normalize();

				// The first step has no previous direction yet. After that, if the new segment is
				// within about 0.26 degrees of the previous one, either forward or back, the last
				// point is moved instead of a new point being added.
				if (i > 1 ? Math.Abs(last.DotProduct(vec)) >= 0.99999 : false)
				{
					//Check if next vector is colinear. If it is, we can remove an entire point
					ptList[ptIdx] = nextVec;
					indexList[ptIdx] = nextPt;

					last = null;
				}
				//Otherwise just check that the next vec isn't too close to the last one. If it is, average it out
				else if (lastPt.DistanceTo(nextVec) < 0.01 /*m*/* 3.28084 /*ft*/ )
				{
					ptList[ptIdx] = (nextVec + lastPt) / 2d;
					indexList[ptIdx] = nextPt;
				}
				else
				{
					ptList.Add(nextVec);
					indexList.Add(nextPt);
				}
			}

			var uniqueIdx = new HashSet<int>();
			var newIdxs = new List<int>();
			var newPts = new List<XYZ>();

			//In some cases we have united edges that share a line or leave and go away as extremely narrow or long bridges
			//We remove any unique vertex repeats in our loop in order to make sure that our loop eventually creates a loop that never crosses itself
			for (int i = 0; i < ptList.Count; i++)
			{
				var iLoc = indexList[i];

				if (uniqueIdx.Contains(iLoc))
				{
					// On a repeated vertex index, everything after its first occurrence is cut
					// off. This removes the spur or bridge so the loop does not cross itself.
					var start = newIdxs.IndexOf(iLoc)+1;

					newPts.RemoveRange(start, newPts.Count - start);
					newIdxs.RemoveRange(start, newIdxs.Count - start);

				}
				else
				{
					uniqueIdx.Add(iLoc);
					newIdxs.Add(iLoc);
					newPts.Add(ptList[i]);
				}
			}

			ptList = newPts;
			indexList = newIdxs;

			var cl = new CurveLoop();

			for (int i = 1; i < ptList.Count; i++)
			{
				var ln = Line.CreateBound(ptList[i - 1], ptList[i]);
				cl.Append(ln);
			}

			// The closing segment is added explicitly. If the first and last points coincide,
			// Line.CreateBound throws.
			cl.Append(Line.CreateBound(ptList.Last(),ptList[0]));

			return (cl,indexList);
		}

		/// <summary>
		/// because multiple face groups are connected (by a linear edge for instance), we may want to clump them toger
		/// </summary>
		/// <param name="groups">A list of vertex indices that represent faces as a set. Note: Passed by reference and replaced if any merging is done</param>
		/// <returns></returns>
		private bool MergeSubGroups(ref List<FaceGroup> groups)
		{
			int l = groups.Count;
			// The loop caller stops on false. A list with one group can never merge further.
			if(l == 1) return false;

			// For each of the groups
			List<FaceGroup> dest = new List<FaceGroup>() { groups[0] };
			for (int i = 1; i < l; i++)
			{
				var cur = groups[i];
				bool safe = false;

				foreach(var g in dest)
				{
					//Determine if the group has at least one face attached to one of the destination set
					if (g.Vertices.Overlaps(cur.Vertices))
					{
						safe = true;
						g.Merge(cur);
						break;
					}
				}

				//If it doesn't, just add it to the outer list to represent multiple faces instead if one
				if (!safe)
				{
					dest.Add(cur);
				}
			}

			//If we've joined things this time, return true so the method can be run again
			if (dest.Count < l)
			{
				groups = dest;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Takes in an array of vertices and their reference to the vertex index, in addition to the set of points that make up a face
		/// Returns ElementId of a built direct shape
		/// </summary>
		/// <param name="grp">Vertex indices of all faces. Integer arrays with 3 integers are triangles, and three integer arrays with 4 ints are quads</param>
		/// <param name="verts">An arrau of vertex points</param>
		/// <param name="t"></param>
		/// <param name="j">The index iterator of the current direct shape in the processed dxf for debug purposes (to see which entry raises an issue)</param>
		/// <returns></returns>
		private ElementId CreateDirectShape(FaceGroup grp, IList<XYZ> verts, NkTask t, int j, string prefix)
		{
			var shapes = new List<GeometryObject>();

			if (t.IsBuildingTask)
			{
				BuildBuildingShape(grp, verts, t, shapes);
            }
            else
            {
                //Dealing with terrain, building, or generic geometry. Terrain, and generic geo cant be evaluated by whether they point up or
                //horizontally, but they also can't be broken into three meshes by their direction (as some terrain is tiered to reflect different levels)
                shapes.AddRange(BuildShape(grp, verts, t));
            }

			//Make categories / types / names
			string komment = $"{prefix}{t.Name}_{j}";
			var id = t.SelectedCategory?.Id ?? new ElementId(BuiltInCategory.OST_GenericModel);
			ElementId res = null;
			// DirectShape types are reused by the komment name, prefix + task + index.
			// Re-importing the same package replaces the shape of the existing type rather than
			// creating a duplicate.
			if (DSLib.ContainsType(komment)) // try to reuse same direct type data
			{
				res = DSLib.FindDefinitionType(komment);
				var dst = Doc.GetElement(res) as DirectShapeType;
				if(dst == null)
				{
					res = null;
				}
				else
				{
					dst.SetShape(shapes);
				}
            }
			if (res == null) // or create a new one
			{
				var dst = DirectShapeType.Create(Doc, komment, id);
				dst.SetShape(shapes);
				res = dst.Id;
				DSLib.AddDefinitionType(komment, res);
			}

			var ds = DirectShape.CreateElementInstance(Doc, res, id, komment, Transform.Identity);
			IdsToMoveToExisting.Add(ds.Id);
			ds.SetName(t.Name);

			if(t.Name == "Veg" || t.Name == "Vann" || t.Name == "Jernbane")
			{
				//0.1 m in feet
				ElementTransformUtils.MoveElement(Doc, ds.Id, new XYZ(0, 0, 0.328084));
			}

            return ds.Id;
		}

		private IList<GeometryObject> BuildShape(FaceGroup grp, IList<XYZ> verts, NkTask t)
		{
			//Build up lists dynamically. Have to use a construct here (because there's no invisible material by default), 
			//but we're going to apply only one material to this object.
			var tp = new TessellatedShapeBuilder();
			List<XYZ> loop = new List<XYZ>(3);
			tp.OpenConnectedFaceSet(true);
			ElementId materialId = t.SelectedMaterial?.Id ?? ElementId.InvalidElementId;

			foreach (var f in grp.Faces)
			{
				loop.Clear();
				loop.AddRange(f.Select(i => verts[i]));
				tp.AddFace(new TessellatedFace(loop, materialId));
			}

			tp.CloseConnectedFaceSet();
			tp.Target = TessellatedShapeBuilderTarget.AnyGeometry;
			tp.Fallback = TessellatedShapeBuilderFallback.Mesh;

			tp.Build();

			var result = tp.GetBuildResult();

			return result.GetGeometricalObjects();
        }

		private void BuildBuildingShape(FaceGroup grp, IList<XYZ> verts, NkTask t, List<GeometryObject> shapes)
		{
			var tps = new[] { new TessellatedShapeBuilder(), new TessellatedShapeBuilder(), new TessellatedShapeBuilder() };
            int[] sf = new int[3];
			List<XYZ> loop = new List<XYZ>(3);

			foreach (var f in grp.Faces)
			{
				loop.Clear();
				loop.AddRange(f.Select(i => verts[i]));

				var materialId = EvaluateFace(t, loop, out int dir);
				var tp = tps[dir];
				sf[dir]++;
				if (!tp.IsFaceSetOpen)
				{
					tp.OpenConnectedFaceSet(true);
				}

				tp.AddFace(new TessellatedFace(loop, materialId));
			}

			for(int i = 0; i < 3; i++)
			{
				var tp = tps[i];
				
				// Builders that received no faces are disposed without Build, because closing a
				// face set that was never opened would throw.
				if(sf[i] == 0)
				{
					tp.Dispose();
					continue;
				}

				tp.CloseConnectedFaceSet();
				tp.Target = TessellatedShapeBuilderTarget.AnyGeometry;
				tp.Fallback = TessellatedShapeBuilderFallback.Mesh;

				tp.Build();

				var result = tp.GetBuildResult();

				shapes.AddRange(result.GetGeometricalObjects());
			}
		}

		private ElementId EvaluateFace(NkTask t, List<XYZ> loop, out int dir)
		{
			dir = 0;
			//Create a normal vec from the loop vertices
			var normVec = (loop[1] - loop[0]).CrossProduct(loop[2] - loop[0]).Normalize();

			//What angle do we have?
			double ang = Math.Abs(XYZ.BasisZ.DotProduct(normVec));

			DisplayElem mat = null;
			//If we're perpendicular to the z-axis (aka flat), we'll want the first child (Flate, aka flat)
			if (ang <= 0.0001)
			{
				mat = t.Subtasks[0].SelectedMaterial;
			}
			//If we're parallel with the z-axis ()
			else if(ang >= 0.9999)
			{
                mat = t.Subtasks[1].SelectedMaterial;
				dir = 1;
			}
			//Anything in the middle
			else
			{
                mat = t.Subtasks[2].SelectedMaterial;
				dir = 2;
			}

			return mat?.Id ?? ElementId.InvalidElementId;
		}

		private class FaceGroup
		{
			public HashSet<int> Vertices = new HashSet<int>();
			public List<int[]> Faces = new List<int[]>();

			public FaceGroup(int[] f)
			{
				this.Add(f);
			}

			public void Add(int[] f)
			{
				Faces.Add(f);
				Vertices.UnionWith(f);
			}

			public void Merge(FaceGroup other)
			{
				Vertices.UnionWith(other.Vertices);
				Faces.AddRange(other.Faces);
			}

			public bool Overlaps(int[] f)
			{
				return Vertices.Overlaps(f);
			}
		}

		private struct FGEdge
		{
			public int A;
			public int B;

			public FGEdge(int a, int b)
			{
				A = a;
				B = b;
			}

			public FGEdge Reverse()
			{
				return new FGEdge(B, A);
			}

			public override bool Equals(object obj)
			{
				if (obj is FGEdge e)
				{
					// Equality ignores direction. Edge counting depends on this so that both
					// windings of a shared edge hit the same dictionary key.
					return A == e.A && B == e.B || A == e.B && B == e.A;
				}

				return false;
			}

			public override int GetHashCode()
			{
				// The hash is order-independent (A+B), which matches Equals treating (a,b) and
				// (b,a) as the same edge.
				return A.GetHashCode() + B.GetHashCode();
			}
		}

		internal List<ElementId> IsolateSelect(bool editable = false)
		{
			// screen translation helper
			UIDocument selectedUiDoc = new UIDocument(Doc);
			var ids = selectedUiDoc.Selection.GetElementIds();

			//Do Direct Shapes exist in our current
			var directShapeFilter = new ElementClassFilter(typeof(DirectShape));
			var selectedDirectShapes = ids.Where(id => directShapeFilter.PassesFilter(Doc, id)).ToList();

			//User can choose to select some of these as they wish
			if (selectedDirectShapes.Count > 0) return selectedDirectShapes;


			//Get out current view on the dom.
			View view = Doc.ActiveView;
			var opt = new Options();

			//Find relevant item we wish to isolate
			var dsIds = new FilteredElementCollector(Doc, view.Id).
                WhereElementIsNotElementType().
                OfClass(typeof(DirectShape)).ToElementIds();

			//However sometimes people mean to select other shapes (for example for wall types to clone)
			//So we look for only those that have actual solids.
			if (editable)
			{
				dsIds = dsIds.Where(i => DirectShapeHasSolids(i, opt)).ToList();
			}
			else
			{
				dsIds = dsIds.Where(i => !DirectShapeHasSolids(i, opt)).ToList();
			}

			//Isolate those we actually wish to interact with
			if (dsIds.Count > 0)
			{
				//Solely to allow the user to interact with these objects, the exclusive tool is used (even if this also modifies certain filters)
				using (var t = new Transaction(Doc, "Pelvavo: isolate in view"))
				{
					t.Start();

					// Any existing temporary isolation is cleared first, because
					// IsolateElementsTemporary applies on top of the current mode.
					if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
						view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
					view.IsolateElementsTemporary(dsIds);

					t.Commit();
				}

				try
				{
					//Prompt user to pick objects
					return selectedUiDoc.Selection.PickObjects(ObjectType.Element, "Pick the items you would like to edit and press Finish.").Select(r => r.ElementId).ToList();
				}
				catch
				{
					return null;
				}
				finally
				{
					//We just reverse all actions we've performed
					using var t = new Transaction(Doc, "Pelvavo: isolate in view");
					t.Start();
					if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
						view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
					t.Commit();
				}
			}

			return null;
		}

		internal void Update(PaintWinVM paintWinVM)
		{
			foreach(Material mat in new FilteredElementCollector(Doc).OfClass(typeof(Material)))
			{
				paintWinVM.Materials.Add(new MaterialItem(mat));
			}

			paintWinVM.Materials.Sort((a, b) => a.Name.CompareTo(b.Name));
		}

		internal DisplayElem TransparentMat;
		internal const string NkSiteName = "Riktig plassering i Norge – Reelle koordinater";
		internal const string ExportSiteName = "Eksportér modell til Caltetra 3D Solforhold";

		/// <summary>
		/// Edits a definition type based on the selected faces
		/// </summary>
		/// <param name="materialId"></param>
		internal void SelectPaintFaces(ElementId materialId)
		{
			//Filter out solid containing direct shapes
			var opt = new Options();
			var view = Doc.ActiveView;
			var dsIds = new FilteredElementCollector(Doc, view.Id).
				WhereElementIsNotElementType().
				OfClass(typeof(DirectShape)).ToElementIds().Where(i => DirectShapeHasSolids(i, opt)).ToList();

			if (dsIds.Count == 0)
			{
				MessageBox.Show("No editable items found. Please make sure to use 'Make Editable' on the items you would like to modify.",
					"Error", MessageBoxButton.OK);
				return;
			}

			IList<Reference> faces;
			using (var t = new Transaction(Doc, "Pelvavo: isolate in view"))
			{
				t.Start();
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view.IsolateElementsTemporary(dsIds);
                t.Commit();
			}

			try
			{
				// screen translation helper
				UIDocument selectedUiDoc = new UIDocument(Doc);
				faces = selectedUiDoc.Selection.PickObjects(ObjectType.Face, new SelectFacesFilter(dsIds), "Select the faces you would like to delete");
				if (faces.Count == 0) return;
			}
			catch
			{
				return;
			}
			finally
			{
				using (var t = new Transaction(Doc, "Pelvavo: isolate in view"))
				{
					t.Start();
                    if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    t.Commit();
				}
			}

			// Edit DElems

			var dict = new Dictionary<ElementId, List<Reference>>();
			foreach (var f in faces)
			{
				List<Reference> lis;
				if (!dict.TryGetValue(f.ElementId, out lis))
				{
					lis = new List<Reference>();
					dict[f.ElementId] = lis;
				}
				lis.Add(f);
			}

			using (var t = new Transaction(Doc, "Caltetra: delete faces"))
			{
				t.Start();
				BRepBuilder bRepBuilder = null;

				foreach (var kv in dict)
				{
					var elem = Doc.GetElement(kv.Key);
					var pts = new List<XYZ>();
					foreach (var f in kv.Value)
					{
						var face = elem.GetGeometryObjectFromReference(f) as Face;
						if (face != null)
						{
							var box = face.GetSurface().GetBoundingBoxUV();
							var uv = (box.Min + box.Max) / 2.0;
							var center = face.Evaluate(uv);
							pts.Add(center);
						}
					}

					var geom = elem.get_Geometry(opt);
					var goList = new List<GeometryObject>();

					var gi = geom.FirstOrDefault() as GeometryInstance;
					if (gi != null)
					{
						foreach (var go in gi.GetInstanceGeometry())
						{
							var solid = go as Solid;
							if (solid != null)
							{
								var solidFaces = solid.Faces;
								if (solidFaces.Size >= 1)
								{
									var face = solidFaces[0];
									var box = face.GetSurface().GetBoundingBoxUV();
									var uv = (box.Min + box.Max) / 2.0;
									var ogCenter = face.Evaluate(uv);

									//Rebuild the picked faces with the new material, keep the others as they are
									if (pts.Any(p => p.IsAlmostEq(ogCenter, 0.1)))
									{
										// The face is rebuilt from the first three corners of its
										// outer loop as one triangle. The layout follows
										// MakeEditable's one-triangle shells.
										var facePts = face.GetEdgesAsCurveLoops().FirstOrDefault().Select(c => c.GetEndPoint(0)).ToList();

										bRepBuilder = new BRepBuilder(BRepType.OpenShell);
										var plane = Plane.CreateByThreePoints(facePts[0], facePts[1], facePts[2]);
										var faceId = bRepBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(plane, null), false);
										bRepBuilder.SetFaceMaterialId(faceId, materialId);
										var edge1 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(facePts[0], facePts[1]));
										var edge2 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(facePts[1], facePts[2]));
										var edge3 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(facePts[2], facePts[0]));
										var loopId = bRepBuilder.AddLoop(faceId);
										bRepBuilder.AddCoEdge(loopId, edge1, false);
										bRepBuilder.AddCoEdge(loopId, edge2, false);
										bRepBuilder.AddCoEdge(loopId, edge3, false);
										bRepBuilder.FinishLoop(loopId);
										bRepBuilder.FinishFace(faceId);
										bRepBuilder.Finish();
										goList.Add(bRepBuilder.GetResult());

										bRepBuilder.Dispose();
									}
									else
									{
										goList.Add(solid);
									}
								}
							}
							else
							{
								goList.Add(go);
							}
						}

						//Apply new face(s) to its ruleset
						(Doc.GetElement(elem.GetTypeId()) as DirectShapeType).SetShape(goList);
					}
				}
				t.Commit();
			}
		}

		internal void SelectDeleteFaces(List<ElementId> validIds)
		{
			//Solely to allow the user to interact with these objects, the exclusive tool is used (even if this also modifies certain filters)
			var view = Doc.ActiveView;
			using (var t = new Transaction(Doc, "Pelvavo: isolate in view"))
			{
				t.Start();
				if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
				{
					view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
				}

				view.IsolateElementsTemporary(validIds);
				t.Commit();
			}

			//Face Selection occurs...
			IList<Reference> faces;
			try
			{
				// screen translation helper
				UIDocument selectedUiDoc = new UIDocument(Doc);
				faces = selectedUiDoc.Selection.PickObjects(ObjectType.Face, new SelectFacesFilter(validIds), "Select the faces you would like to delete");
				if (faces.Count == 0) return;
			}
			catch
			{
				return;
			}
			finally
			{
				//Reversing the earlier change is required here
				using (var t = new Transaction(Doc, "Pelvavo: isolate in view"))
				{
					t.Start();
					if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
					{
						view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
					}

					t.Commit();
				}
			}

			// Transpose the faces into their ids
			var dict = new Dictionary<ElementId, List<Reference>>();
			foreach (var f in faces)
			{
				List<Reference> lis;
				if (!dict.TryGetValue(f.ElementId, out lis))
				{
					lis = new List<Reference>();
					dict[f.ElementId] = lis;
				}
				lis.Add(f);
			}

			var opt = new Options();
			using (var t = new Transaction(Doc, "Caltetra: delete faces"))
			{
				t.Start();

				foreach (var kv in dict)
				{
					var elem = Doc.GetElement(kv.Key);
					var pts = new List<XYZ>();
					foreach(var r in kv.Value)
					{
						var face = elem.GetGeometryObjectFromReference(r) as Face;
						if(face != null)
						{
							var box = face.GetSurface().GetBoundingBoxUV();
							var uv = (box.Min + box.Max) / 2.0;
							var center = face.Evaluate(uv);
							pts.Add(center);
						}
					}

					var geom = elem.get_Geometry(opt);
					var goList = new List<GeometryObject>();

					var gi = geom.FirstOrDefault() as GeometryInstance;
					if (gi != null)
					{
						foreach (var go in gi.GetInstanceGeometry())
						{
							var solid = go as Solid;

							if (solid != null)
							{
								var solidFaces = solid.Faces;
								if (solidFaces.Size >= 1)
								{
									var face = solidFaces[0];
									var box = face.GetSurface().GetBoundingBoxUV();
									var uv = (box.Min + box.Max) / 2.0;
									var ogCenter = face.Evaluate(uv);

									//Maintain all faces that do not intersect with our picked face
									if (!pts.Any(p => p.IsAlmostEq(ogCenter, 0.1)))
									{
										goList.Add(solid);
									}
								}
							}
							else
							{
								goList.Add(go);
							}
						}


						//Apply new face(s) to its ruleset
						(Doc.GetElement(elem.GetTypeId()) as DirectShapeType).SetShape(goList);
					}
				}

				t.Commit();
			}
		}

		internal bool DirectShapeHasSolids(ElementId id, Options opt)
		{
			var e = Doc.GetElement(id);
			if (e == null) return false;

			var geo = e.get_Geometry(opt).FirstOrDefault() as GeometryInstance;
			if (geo == null) return false;

			return geo.GetInstanceGeometry().Any(g => g is Solid);
		}

		internal void MakeEditable(List<ElementId> items)
		{
			var opt = new Options();
			using (var t = new Transaction(Doc, "Pelvavo: make items editable"))
			{
				t.Start();

				foreach(var i in items)
				{
					MakeEditable(i, opt);
				}


				t.Commit();
			}
		}

		/// <summary>
		/// Revit stores 'not editable' DirectShape items as meshes (which aren't editable by the UI). To make them editable, we extrapolate the
		/// vertices and faces and create solids/faces out of that
		/// </summary>
		/// <param name="id"></param>
		private void MakeEditable(ElementId id, Options opt)
		{
			// get element and its mesh make sure its a mesh and its a direct shape
			var ds = Doc.GetElement(id);
			var geo = ds.get_Geometry(opt);

			var pts = new List<XYZ>(3);
			BRepBuilder bRepBuilder = null;
			var goList = new List<GeometryObject>(); // collects new face/geom to apply to our direct shape

			var gi = geo.FirstOrDefault() as GeometryInstance;
			if (gi == null) return;
			foreach (var go in gi.GetInstanceGeometry())
			{
				//If a solid exists, we don't have to do any conversion. The element is already editable
				if (go is Solid)
				{
					// A single solid means the shape is already editable, so nothing is changed.
					// The shape is not mixed with meshes.
					return;
				}

				//If the object is a mesh, convert it into solid pieces because we don't want to replace the entire geometry
				//necessarily (and we can't add a 'solid' to the geometry stored anyway)
				if (go is Mesh m)
				{
					var mat = m.MaterialElementId;
					for (int i = 0; i < m.NumTriangles; i++)
					{
						pts.Clear();
						var tri = m.get_Triangle(i);
						for (int j = 0; j < 3; j++)
						{
							pts.Add(tri.get_Vertex(j));
						}

						// Each mesh triangle becomes its own open-shell BRep, so single faces can
						// later be picked, repainted or removed one by one.
						bRepBuilder = new BRepBuilder(BRepType.OpenShell);
						var plane = Plane.CreateByThreePoints(pts[0], pts[1], pts[2]);
						var faceId = bRepBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(plane, null), false);
						bRepBuilder.SetFaceMaterialId(faceId, mat);
						var edge1 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(pts[0], pts[1]));
						var edge2 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(pts[1], pts[2]));
						var edge3 = bRepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(pts[2], pts[0]));
						var loopId = bRepBuilder.AddLoop(faceId);
						bRepBuilder.AddCoEdge(loopId, edge1, false);
						bRepBuilder.AddCoEdge(loopId, edge2, false);
						bRepBuilder.AddCoEdge(loopId, edge3, false);
						bRepBuilder.FinishLoop(loopId);
						bRepBuilder.FinishFace(faceId);
						bRepBuilder.Finish();
						goList.Add(bRepBuilder.GetResult());

						bRepBuilder.Dispose();
					}
				}
			}

			(Doc.GetElement(ds.GetTypeId()) as DirectShapeType).SetShape(goList);
		}

		internal (List<DisplayElem>,List<DisplayElem>) GetRevitData()
		{
			var mats = new List<DisplayElem>();
			//Materials
			foreach (Element mat in new FilteredElementCollector(Doc).OfClass(typeof(Material)))
			{
				mats.Add(new DisplayElem(mat));
			}
			mats.Sort((a, b) => a.Name.CompareTo(b.Name));

			//Categories
			var cats = new List<DisplayElem>();

			foreach (Category c in Doc.Settings.Categories)
			{
				if (DirectShape.IsValidCategoryId(c.Id, Doc))
				{
					cats.Add(new DisplayElem(c.Name, c.Id));
				}
			}
			cats.Sort((a, b) => a.Name.CompareTo(b.Name));

			return (mats, cats);
		}

		internal bool VerifyPackage(string packagePath)
		{
			if (!File.Exists(packagePath))
			{
				return false;
			}

			bool allDataFound = false;
			bool dwgFound = false;

			try
			{
				using (var archive = ZipFile.OpenRead(packagePath))
				{
					foreach (var entry in archive.Entries)
					{
						string name = entry.Name;

						if (name == OriginFileName)
						{
							allDataFound = true;
						}
						else if (!name.Contains("Alle data") && MetricDwg.IsMatch(name))
						{
							dwgFound = true;
						}

						// Non-short-circuit AND; both flags must be set before the scan stops
						// early.
						if(allDataFound & dwgFound)
						{
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "Error");
			}

			return allDataFound && dwgFound;
		}

		internal void Import(MainVM vm)
		{
			var errors = new List<string>();
			if (vm.NoAssetsFound)
			{
				errors.Add("Render assets could not be set because this document contains no source assets.");
			}
			ElementId importedId = null; //Ties light direction to the imported geometry

			using (var t = new Transaction(Doc, "link"))
			{
				var options = t.GetFailureHandlingOptions()
					.SetFailuresPreprocessor(new IgnoreSpecificWarnings());
				t.SetFailureHandlingOptions(options);

				t.Start();
				//Setup of the temporary site for export
				SetSiteCoordinates(vm);

				//File paths of each respective task (except for Ortofoto)
				NkTask ortofotoTask = null;

				//Setup of default DWG options so that it's consitently stored
				var dwgLinkOpt = new DWGImportOptions()
				{
					AutoCorrectAlmostVHLines = false,
					Placement = ImportPlacement.Site,
					Unit = ImportUnit.Meter,
					ThisViewOnly = false
					// All the rest of the properties are omitted for clarity
				};

				//Link each file in their respective categories
				foreach (var task in vm.Tasks)
				{
					if (task.IsChecked == false)
					{
						continue;
					}

					try
					{
						switch (task.Type)
						{
							case TaskType.TwoDee:
								var id = PlaceDXFLink(task, dwgLinkOpt, vm);

								if (task.CustomAction)
								{
									//We need these certain type properties to assign them to layers. 
									importedId = id;
								}
								ProgressWin.Increment();
								break;

							case TaskType.Ortofoto:
								//Ortofoto is dependent on terrain (if checked)
								//so we apply these using a bit of a delayed order
								ortofotoTask = task;
								break;

							default:
								ProcessTask(task, dwgLinkOpt, vm.Prefix);
								break;
						}
					}
					catch (Exception e)
					{
						errors.Add(task.Name + ": " + e.Message);
					}
				}

				//Create material for ortofoto if exists
				if (ortofotoTask != null)
				{
					try
					{
						// The ortofoto runs after all other tasks because it needs the toposolid
						// id stored by the terrain task.
						AddOrtofotoMaterial(ortofotoTask, vm);
					}
					catch (Exception e)
					{
						errors.Add(ortofotoTask.Name + ": " + e.Message);
					}

					ProgressWin.Increment();
				}

				//Restore site coordinates to original position
				if (!RestoreSiteCoordinates(vm))
				{
					errors.Add("Failed to set project coordinates relative to '" + vm.Coordinatesystem + "'.");
				}

				//Put all the generated topography into the existing phase so they don't become gray in renderings
				var existingPhaseId = GetExistingPhaseId();
				// This must follow RestoreSiteCoordinates and precede Commit. Every toposolid and
				// DirectShape created by this import is moved into the existing phase.
				foreach (var id in IdsToMoveToExisting)
				{
					Doc.GetElement(id).CreatedPhaseId = existingPhaseId;
				}

				//Start up a 3D view if we're operating in a family or template
				var v3d = Doc.ActiveView as View3D;
				if (v3d != null)
				{
					//Clear the phase filter to show all topography generated
					v3d.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(ElementId.InvalidElementId); //Otherwise everything is filtered out

					//Default navigation behavior is Heavy animations
					v3d.DisplayStyle = DisplayStyle.ShadingWithEdges;
					var viewAttributes = v3d.GetViewDisplayModel();
					viewAttributes.SmoothEdges = true;
					v3d.SetViewDisplayModel(viewAttributes);
				}      
				else
				{
					//Queue up a task to overwrite the current template settings
					var st = Doc.GetHashCode();
					App.AddTask(OpenADefault3dView, st);
					App.AddTask(ClearPhaseFilter, st);
				}
				
				//Add shared parameters needed for Caltetra to make this model work
				ExportWinModel.CheckSharedParameters(Doc, ParameterLookup.NK_TrueNorth);
				Doc.ProjectInformation.get_Parameter(ParameterLookup.NK_TrueNorth.Id)?.Set(vm.TrueNorth);

				// The property lines are placed after this commit in their own transactions, so
				// the DXF link with importedId is still in the document when they are read.
				t.Commit();

				//Add/update coordinates family
				PlaceCoordinatesFamily(vm);

				//Add 2D Property lines
				if(importedId != null)
				{
					PlacePropertyLines(importedId, existingPhaseId);
				}
			}


			//Show errors if there were any
			if (errors.Any())
			{
				var sb = new StringBuilder();
				sb.AppendLine("The following issue(s) occured:");
				sb.AppendLine();

				foreach (var e in errors)
				{
					sb.AppendLine(e);
				}

				ProgressWin.Complete();
				TaskDialog.Show("Error", sb.ToString());
			}
		}

		private void PlacePropertyLines(ElementId dxfInstId, ElementId existingPhaseId)
		{
			var link = Doc.GetElement(dxfInstId);
			var geometry = link.get_Geometry(new Options());

			var eiendomsgrense = new List<Line>();
			var linetol = Doc.Application.ShortCurveTolerance;

			//Gather property boundary lines into single list
			foreach (var gObj in geometry)
			{
				var gi = gObj as GeometryInstance;
				if (gi != null)
				{
					foreach (var g in gi.GetInstanceGeometry())
					{
						var gs = Doc.GetElement(g.GraphicsStyleId) as GraphicsStyle;
						if (gs != null)
						{
							var ln = gs.GraphicsStyleCategory?.Name.ToLower();
							if (ln == "eiendomsgrense")
							{
								if (g is Line l)
								{
									eiendomsgrense.Add(l);
								}

								//Convert polylines into lines
								if (g is PolyLine pl)
								{
									var pts = pl.GetCoordinates();
									var last = pts[0];

									for (int i = 1; i < pts.Count; i++)
									{
										var pt = pts[i];
										// Segments no longer than the short-curve tolerance are
										// skipped by keeping the same start point, because
										// Line.CreateBound would reject them.
										if (last.DistanceTo(pt) > linetol)
										{
											eiendomsgrense.Add(Line.CreateBound(last, pt));
											last = pt;
										}
									}
								}
							}
						}
					}
				}
			}

			var toposolids = new FilteredElementCollector(Doc)
				.OfCategory(BuiltInCategory.OST_Toposolid)
				.WhereElementIsNotElementType()
				.ToElements();
			Outline bounds = null;
			foreach (var b in toposolids)
			{
				var box = b.get_BoundingBox(null);
				if (bounds == null)
				{
					bounds = new Outline(box.Min, box.Max);
				}
				else
				{
					bounds.AddPoint(box.Min);
					bounds.AddPoint(box.Max);
				}
			}

			//Determine how high up we want to look / have shot rays
			double height = bounds?.MaximumPoint.Z + 1 ?? 1000;
			double halfway = (bounds?.MaximumPoint.Z + bounds?.MinimumPoint.Z) / 2 ?? 0;

			//For each line, we want to test the heights of each
			var heightmap = new List<(XYZ Pt, double Height)>();
			//Also make sure to add data for each potential property line
			var catalog = new List<(Line Crv, double HeightStart, double HeightEnd)>();

			// This value is added to both ends, so each boundary family stands this high above the
			// terrain.
			var heightOffset = 9.8425; //3 m in feet

			//Create a brief temporary view so as not to evaluate heights from below the terrain
			using(var t = new Transaction(Doc, "temp"))
			{
				t.Start();
				var viewfamtype = new FilteredElementCollector(Doc)
					.OfClass(typeof(ViewFamilyType))
					.Cast<ViewFamilyType>()
					.First(vt => vt.ViewFamily == ViewFamily.ThreeDimensional);

				var v3d = View3D.CreateIsometric(Doc, viewfamtype.Id);
				v3d.IsolateElementsTemporary(toposolids
					.Select(e => e.Id).ToList());

				// The isolation is made permanent so the ReferenceIntersector sees only
				// toposolids. The whole transaction is rolled back after measuring, so the view
				// never persists.
				v3d.ConvertTemporaryHideIsolateToPermanent();

				var refIntersector = new ReferenceIntersector(v3d);
				var straightDown = new XYZ(0, 0, -1);

				foreach (var l in eiendomsgrense)
				{
					// Determine height of each point based on the intersector
					var pt1 = l.GetEndPoint(0);
					pt1 = new XYZ(pt1.X, pt1.Y, height);

					var pt2 = l.GetEndPoint(1);
					pt2 = new XYZ(pt2.X, pt2.Y, height);

					//Quickly check if we've evaluated a point already
					var ptAVal = FindHeightMatch(heightmap, pt1);
					// A ray is cast straight down from above the highest toposolid. On a miss the
					// mid-height of the toposolid bounds is used. If there are no toposolids, the
					// height falls back to 1000 and the miss value to 0.
					var ptA = ptAVal.HasValue ? ptAVal.Value : refIntersector.FindNearest(pt1, straightDown)?.GetReference().GlobalPoint.Z ?? halfway;
					if(!ptAVal.HasValue)
					{
						heightmap.Add((pt1, ptA));
					}

					//Quickly check if we've evaluated a point already
					var ptBVal = FindHeightMatch(heightmap, pt2);
					var ptB = ptBVal.HasValue ? ptBVal.Value : refIntersector.FindNearest(pt2, straightDown)?.GetReference().GlobalPoint.Z ?? halfway;
					if (!ptBVal.HasValue)
					{
						heightmap.Add((pt2, ptB));
					}

					//Catalog the catalog starting height and ending height of the line / property boundary
					catalog.Add((l, ptA, ptB));
				}


				t.RollBack();
			}

			var strucType = StructuralType.NonStructural;
			var level = GetBaseLevel();
			var propertyLineFamily = GetFamily(Doc, "Nk_PropertyLine");
			if (propertyLineFamily == null)
			{
				//Same as the coordinates family: the import stands without the property lines
				return;
			}
			var propertyLineSymbol = Doc.GetElement(propertyLineFamily.GetFamilySymbolIds().First()) as FamilySymbol;

			//Plug in property lines with their respective type and heights
			using(var t = new Transaction(Doc, "place boundaries"))
			{
				var options = t.GetFailureHandlingOptions()
					.SetFailuresPreprocessor(new IgnoreSpecificWarnings());
				t.SetFailureHandlingOptions(options);

				t.Start();
				if (!propertyLineSymbol.IsActive)
				{
					propertyLineSymbol.Activate();
				}

				foreach (var (Crv,HeightStart, HeightEnd) in catalog)
				{

					var propertyLine = Doc.Create.NewFamilyInstance(Crv, propertyLineSymbol, level, strucType);
					propertyLine.CreatedPhaseId = existingPhaseId;
                    propertyLine.LookupParameter("HeightA")?.Set(HeightStart + heightOffset);
                    propertyLine.LookupParameter("HeightB")?.Set(HeightEnd + heightOffset);
					propertyLine.LookupParameter("BaseOffset")?.Set(Math.Min(HeightStart, HeightEnd));
				}
				t.Commit();
			}

		}

		private double? FindHeightMatch(List<(XYZ Pt, double Height)> cache, XYZ test)
		{
			foreach((XYZ Pt,double Height) pt in cache)
			{
				//3 meters tolerance
				if (pt.Pt.IsAlmostEq(test, 3)) return pt.Height;
			}

			return null;
		}

		private void PlaceCoordinatesFamily(MainVM vm)
		{
			var fam = GetFamily(Doc, "Nk_Coordinates");
			if (fam == null)
			{
				//Should not error because the user might not be finished setting up their model yet
				return;
			}
			var famTypeId = fam.GetFamilySymbolIds().First();

			var fs = Doc.GetElement(famTypeId) as FamilySymbol;
			using (var t = new Transaction(Doc, "place origin mark"))
			{
				t.Start();
				if (!fs.IsActive)
				{
					fs.Activate();
				}

				var view = GetBaseView();

				var inst = Doc.Create.NewFamilyInstance(XYZ.Zero, fs, view);

				inst.LookupParameter("System")?.Set(vm.System);
				inst.LookupParameter("North")?.Set($"{vm.NSNewLoc}");
				inst.LookupParameter("East")?.Set($"{vm.EWNewLoc}");

				t.Commit();
			}
		}

		#region Setup and breakdown of files
		private View GetBaseView()
		{
			var col = new FilteredElementCollector(Doc)
				.OfClass(typeof(ViewPlan)).Cast<ViewPlan>();

			var siteView = col.FirstOrDefault(
				p => !p.IsTemplate && p.ViewType == ViewType.FloorPlan && p.Name.ToLower().StartsWith("site")
				);

			//Caltetra site plan view already exists (or at least starts with site whatever that means)
			if(siteView != null)
			{
				return siteView;
			}

			//Find the base level id (the ground floor level id) so we can describe the view from the right height
			var levelId = new FilteredElementCollector(Doc).OfClass(typeof(Level))
				.Cast<Level>().OrderBy(x => Math.Abs(x.Elevation)).First().Id;

			//Find the view family type to specify what type of floor plan we want
			var viewFamId = new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
				.First(vt => vt.ViewFamily == ViewFamily.FloorPlan).Id;

			//Generate a site plan
			siteView = ViewPlan.Create(Doc, viewFamId, levelId);

			//Give it the standardized name for future searches
			siteView.Name = "Site Plan";

			//Take advantage of making a new one to update the view range
			var viewRange = siteView.GetViewRange();
			// Top clip and cut plane are raised to 3000 ft so that geometry standing high above
			// the level is still shown in the plan.
			viewRange.SetOffset(PlanViewPlane.TopClipPlane, 3000.0);
			viewRange.SetOffset(PlanViewPlane.CutPlane, 3000.0);
			siteView.SetViewRange(viewRange);

			return siteView;
		}

		private void OpenADefault3dView(UIApplication app)
		{
			var cmd = RevitCommandId.LookupPostableCommandId(PostableCommand.Default3DView);
			app.PostCommand(cmd);
		}

		private void ClearPhaseFilter(UIApplication app)
		{
			var view = app.ActiveUIDocument.ActiveView;

			using (var t = new Transaction(Doc, "Caltetra: update view display"))
			{
				t.Start();
				view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)
					.Set(ElementId.InvalidElementId); //Otherwise everything is filtered out

				//Default navigation behavior is Heavy animations
				view.DisplayStyle = DisplayStyle.ShadingWithEdges;
				var viewAttributes = view.GetViewDisplayModel();
				viewAttributes.SmoothEdges = true;
				view.SetViewDisplayModel(viewAttributes);
				t.Commit();
			}
		}
		private ElementId GetExistingPhaseId()
		{
			//Hunt down the existing phase id via the created and demolished phase by default pattern (meaning that the Existing phase follows both these points)
			var phases = Doc.Phases;
			foreach (Phase p in phases)
			{
				if (p.Name == "Existing")
				{
					return p.Id;
				}
			}

			//Dealing with Revit 1 issues....
			var id = Doc.ActiveView.CreatedPhaseId;
			for (int i = 0; i < phases.Size; i++)
			{
				var p = phases[i];
				if (p.Id == id)
				{
					// If there is no "Existing" phase, the phase before the view's phase is used,
					// or the first phase if the view's phase is itself the first.
					if (i == 0) return p.Id;
					return phases[i - 1].Id;
				}
			}

			return null;
		}

		private void AddOrtofotoMaterial(NkTask t, MainVM vm)
		{
			var topo = vm.Tasks.FirstOrDefault(a => a.IsTerrainTask);

			if (!(topo?.IsChecked ?? false))
			{
				return;
			}

            if (!topo.Metadata.TryGetValue("topoId", out var topoId))
            {
                return;
            }
            var topoElem = Doc.GetElement(topoId);

            //Make sure to use real size and not ref
            var bounds = topoElem.get_BoundingBox(null);

            //Offset the texture based on the interior model space relative to the exterior model space coordinate offset
            double offsetX = -bounds.Min.X * 12.0; //12"/ft
            double offsetY = -bounds.Min.Y * 12.0; //12"/ft

            //Scales of the ortofoto
            double scaleX = int.Parse(t.Metadata["scaleX"]) / 25.4;
            double scaleY = int.Parse(t.Metadata["scaleY"]) / 25.4;

			//Grab the material for the topography
            var mat = GetTopoMaterial(topoElem);
            var matElem = Doc.GetElement(mat.AppearanceAssetId) as AppearanceAssetElement;
            if (matElem == null)
            {
                return;
            }

			//Make an appearance edit to change the data
            using (var editor = new AppearanceAssetEditScope(Doc))
            {
                var editableAsset = editor.Start(matElem.Id);
                var diffuse = editableAsset.FindByName("generic_diffuse");

                //Ortofoto needs a unified bitmap
                var unified = diffuse.GetSingleConnectedAsset();
                if (unified == null)
                {
                    diffuse.AddConnectedAsset("UnifiedBitmap");
                    unified = diffuse.GetSingleConnectedAsset();
                }

                var file = unified.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
                file.Value = t.ResourcePath; //Change texture

                var repeatU = unified.FindByName(UnifiedBitmap.TextureURepeat) as AssetPropertyBoolean;
                repeatU.Value = false;
                var repeatV = unified.FindByName(UnifiedBitmap.TextureVRepeat) as AssetPropertyBoolean;
                repeatV.Value = false;

                var scaleLock = unified.FindByName(UnifiedBitmap.TextureScaleLock) as AssetPropertyBoolean;
                scaleLock.Value = false;
                // Revit bitmap real-world scale is in inches: the millimetre size from the file
                // name divided by 25.4 gives inches, e.g. 25400 mm becomes 1000.
                var scaleX2 = unified.FindByName(UnifiedBitmap.TextureRealWorldScaleX) as AssetPropertyDistance;
                scaleX2.Value = scaleX;
                var scaleY2 = unified.FindByName(UnifiedBitmap.TextureRealWorldScaleY) as AssetPropertyDistance;
                scaleY2.Value = scaleY;
                var offsetX2 = unified.FindByName(UnifiedBitmap.TextureRealWorldOffsetX) as AssetPropertyDistance;
                offsetX2.Value = offsetX;
                var offsetY2 = unified.FindByName(UnifiedBitmap.TextureRealWorldOffsetY) as AssetPropertyDistance;
                offsetY2.Value = offsetY;

                editor.Commit(false);

                Toposolid.SetSmoothedSurface(Doc, true);
            }
        }

		private Material GetTopoMaterial(Element topo)
        {
            //Grab the type, and then the structure within the type to discover the material of the top layer.
            var compStruct = ((Doc.GetElement(topo.GetTypeId()) as ToposolidType).GetCompoundStructure()).GetLayers();

            var topLayer = compStruct.First();
            var matId = topLayer.MaterialId;

            return Doc.GetElement(matId) as Material;
        }
		#endregion

		private bool RestoreSiteCoordinates(MainVM vm)
		{
			this.Doc.ActiveProjectLocation = OriginalLoc;
			var sl = this.Doc.ActiveProjectLocation.GetSiteLocation();

			string geocoordinatesystem = vm.Coordinatesystem;
            bool success = false;

			try
			{
				// The stored text is first tried as a coordinate system id. If that fails, the
				// part after ':' is looked up online as WKT. Latitude and longitude are set
				// afterwards either way.
				sl.SetGeoCoordinateSystem(geocoordinatesystem);
				success = true;
			}
			catch
			{
				try
				{
					//Try via the internet

					using (var webClient = new WebClient())
					{
						var idx = vm.Coordinatesystem.IndexOf(':');
						var epsgID = vm.Coordinatesystem.Substring(idx + 1);

						var url = "https://epsg.io/" + epsgID + ".wkt";

						string wkt = webClient.DownloadString(url);
						sl.SetGeoCoordinateSystem(wkt);
						success = true;
					}
				}
				catch
				{

				}
			}

			sl.Latitude = vm.Lat / 180 * Math.PI;
			sl.Longitude = vm.Lon / 180 * Math.PI;

			return success;
		}

		#region Family operations
		public static Family LoadFamily(Document hostDoc, string name)
		{
			string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string path = Path.Combine(directory, name + ".rfa");
			// Returns null if the .rfa is missing beside the add-in assembly or if the document
			// cannot load families. Callers must handle null.
			if (!File.Exists(path) || !Family.CanLoadFamilies(hostDoc)) return null;

			Document gcDoc = null;
			try
			{
				gcDoc = hostDoc.Application.OpenDocumentFile(path);
				return gcDoc.LoadFamily(hostDoc);
			}
			finally
			{
				if (gcDoc != null)
					gcDoc.Close(false);
			}
		}

		public static Family GetFamily(Document hostDoc, string name)
		{
			foreach (Element e in new FilteredElementCollector(hostDoc).OfClass(typeof(Family)))
			{
				if (e.Name == name)
					return e as Family;
			}
			return LoadFamily(hostDoc, name);
		}
		#endregion
	}
}
