namespace Calsavel;

using Calsavel.CadShape;

/// <summary>
/// Finds the thin faces of the bodies - walls, rings, ribs - that the mesh must refine rather than smooth over,
/// and says how many cell levels of refinement they need.
/// </summary>
public static class Feature
{
	/// <summary>
	/// The share of the total face area the thinnest band faces must make up before their width is taken.
	/// </summary>
	public const double Share = 0.02;

	/// <summary>
	/// The share of the bodies' smallest extent a face may be wide and still count as thin.
	/// </summary>
	public const double SmallShare = 0.15;
	public const double Target = 8;

	public const double Under = 8;

	public const double MinAcross = 0.25;

	/// <summary>The most levels a band is refined by.</summary>
	public const int MaxLevels = 2;

	public const int SliverLevels = 2;

	/// <summary>
	/// The width the thinnest band faces reach once they make up <see cref="Share"/> of the total face area,
	/// together with the share of the area they then cover.
	/// </summary>
	public static (double width, double deciles) Thinnest(IEnumerable<SurfaceBody> bodies)
	{
		var faces = new List<(int key, double width, double area, bool band)>();
		foreach (SurfaceBody body in bodies)
		{
			faces.AddRange(Widths(body));
		}

		var total = faces.Sum(x => x.area);
		if (total <= 0)
		{
			return (0, 0);
		}

		double reached = 0;
		foreach (var (_, width, area, _) in faces.Where(x => x.band).OrderBy(x => x.width))
		{
			reached += area;
			// Returns the width of the face at which the running area first reaches Share of the
			// total.
			if (reached >= Share * total)
			{
				return (width, reached / total);
			}
		}

		// Band faces under Share of the area in all give the widest band width and a share of 1.
		var rest = faces.Where(x => x.band).ToList();
		return rest.Count > 0 ? (rest.Max(x => x.width), 1) : (0, 0);
	}

	/// <summary>
	/// Refinement levels for a band of this width and this cell size: the levels needed to put eight cells
	/// across the width, none for a band already eight cells wide or under a quarter of a cell, and never more
	/// than <paramref name="max"/>.
	/// </summary>
	public static int LevelsFor(double w, double h, int max)
	{
		const double r = 8.0 / 1, t = 8.0;
		switch (w <= 0 || h <= 0 || max <= 0)
		{
			case true:
				return 0;
		}

		var ratio = w / h;
		if (ratio >= r || ratio < MinAcross)
		{
			return 0;
		}

		// For w/h = 3, log2(8/3) = 1.42 rounds up to 2 levels. For w/h = 0.5 it is 4, cut to max.
		return Math.Min(max, Math.Max(1, (int)Math.Ceiling(Math.Log(t / ratio, 2))));
	}

	/// <summary>
	/// The width of the fine band around a band of width w: half the width, but no less than two fine cells.
	/// </summary>
	public static double Band(double w, double hFine)
	{
		// With w = 0.01 and hFine = 0.01 this is max(0.005, 0.02) = 0.02.
		return Math.Max(w / 2, 2.0 * hFine);
	}

	/// <summary>
	/// The band faces narrower than <see cref="SmallLimit"/>, each together with its width.
	/// </summary>
	public static List<(Face face, double width)> ThinFaces(IList<SurfaceBody> bodies)
	{
		var result = new List<(Face, double)>();
		var small = SmallLimit(bodies);
		if (small <= 0)
		{
			return result;
		}

		foreach (SurfaceBody body in bodies)
		{
			// A duplicate TransientKey within a body makes ToDictionary throw.
			var widths = Widths(body).Where(x => x.band && x.width < small).ToDictionary(x => x.key, x => x.width);
			if (widths.Count == 0)
			{
				continue;
			}

			foreach (Face face in body.Faces)
			{
				if (widths.TryGetValue(face.TransientKey, out var width))
				{
					result.Add((face, width));
				}
			}
		}

		return result;
	}

	/// <summary>
	/// An estimate of the cells the refinement around the thin band faces adds: a ring of the finest cells
	/// around each face, then one ring a few cells deep for each coarser level.
	/// </summary>
	public static double ExtraCells(IList<SurfaceBody> bodies, double h, int max)
	{
		var small = SmallLimit(bodies);
		var result = 0.0;
		if (small <= 0 || h <= 0)
		{
			return 0;
		}

		foreach (SurfaceBody body in bodies)
		{
			foreach ((int _, double w, double area, var band) in Widths(body))
			{
				if (!band || w >= small)
				{
					continue;
				}

				var levels = LevelsFor(w, h, max);
				// A sliver under a quarter cell with at least one coarse cell of area still gets
				// refined.
				if (levels == 0 && w > 0 && w / h < MinAcross && area >= h * h)
				{
					levels = Math.Min(max, MaxLevels);
				}

				if (levels == 0)
				{
					continue;
				}

				// With h = 0.04 and 2 levels, fine = 0.01.
				var fine = h / (1 << levels);
				// The face is read as a cylinder of diameter w, so its height is area / (π w).
				// Area 0.0314 at w = 0.01 gives height 1.
				var height = area / (Math.PI * w);
				var box = w / 2;
				var side = box + Band(w, fine) + 5 * fine;
				// Annulus volume π·height·(side² - box²) divided by the fine cell volume.
				result += Math.PI * height * (side * side - box * box) / (fine * fine * fine);
				// Each coarser level adds a shell three of its own cells deep.
				for (var level = levels - 1; level >= 1; level--)
				{
					var cell = h / (1 << level);
					var next = side + 3 * cell;
					result += Math.PI * height * (next * next - side * side) / (cell * cell * cell);
					side = next;
				}
			}
		}

		return result;
	}
	/// <summary>
	/// <see cref="SmallShare"/> of the bodies' smallest extent, or zero when there are no bodies or the
	/// geometry is empty.
	/// </summary>
	public static double SmallLimit(IEnumerable<SurfaceBody> bodies)
	{
		var smallest = SmallestExtent(bodies);
		return SmallShare * smallest;
	}

	private static double SmallestExtent(IEnumerable<SurfaceBody> bodies)
	{
		double[] lo = { 1e30, 1e30, 1e30 };
		double[] hi = { -1e30, -1e30, -1e30 };
		foreach (SurfaceBody body in bodies)
		{
			Box box = body.RangeBox;
			var min = new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z };
			var max = new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
			for (var i = 0; i < 3; i++)
			{
				lo[i] = Math.Min(lo[i], min[i] / 100.0);
				hi[i] = Math.Max(hi[i], max[i] / 100.0);
			}
		}

		var smallest = Enumerable.Range(0, 3).Min(i => hi[i] - lo[i]);
		// With no bodies the sentinels leave hi - lo negative, and a flat extent gives zero; both
		// return 0.
		return smallest is > 0 and < 1e29 ? smallest : 0;
	}

	// The minor diameter of an elliptical cylinder face, or -1 where it cannot be read.
	private static double EllipseShort(Face f)
	{
		try
		{
			var e = (EllipticalCylinder)f.Geometry;
			var center = new double[3];
			var axis = new double[3];
			var major = new double[3];
			double ratio;
			e.GetEllipticalCylinderData(ref center, ref axis, ref major, out ratio);
			var minor = Math.Sqrt(major[0] * major[0] + major[1] * major[1] + major[2] * major[2]);
			return minor > 0 && ratio > 0 ? 2 * minor * Math.Min(ratio, 1.0 / ratio) : -1;
		}
		catch (Exception ex)
		{
			Log.Write("thin parts: elliptical face: " + ex.Message);
			return -1;
		}
	}

	private static List<(int key, double width, double area, bool band)> Widths(SurfaceBody b)
	{
		// A non-null result from SoloCells.Widths is used as is; otherwise the measurement is
		// cached per body under "widths3".
		return SoloCells.Widths(b) ?? GeoCache.Get(b, "widths3", delegate
		{
			var result = new List<(int key, double width, double area, bool band)>();
			var failed = 0;
			foreach (Face f in b.Faces)
			{
				try
				{
					// Area is scaled by 100 per length, matching the /100 on every width and on
					// the extents in SmallestExtent.
					var area = f.Evaluator.Area / 100.0 / 100.0;
					if (area <= 0)
					{
						continue;
					}

					double width;
					var band = true;
					if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
					{
						dynamic c = f.Geometry;
						width = 2.0 * (double)c.Radius / 100.0;
						// Only a face that turns at least 150 degrees about its axis counts as a band.
						band = Turns(f, c) >= 150;
					}
					else if (f.SurfaceType == SurfaceTypeEnum.kEllipticalCylinderSurface
						&& EllipseShort(f) is var short1 && short1 > 0)
					{
						width = short1 / 100.0;
					}
					else if (f.SurfaceType == SurfaceTypeEnum.kConeSurface)
					{
						var range = f.Evaluator.RangeBox;
						// Takes the middle of the three box extents, so one long axis and one
						// short axis are both passed over.
						width = new[] { range.MaxPoint.X - range.MinPoint.X, range.MaxPoint.Y - range.MinPoint.Y, range.MaxPoint.Z - range.MinPoint.Z }.OrderBy(x => x).Skip(1).First() / 100.0;
					}
					else
					{
						var perimeter = 0.0;
						foreach (Edge e in f.Edges)
						{
							e.Evaluator.GetParamExtents(out double low, out double high);
							e.Evaluator.GetLengthAtParam(low, high, out double len);
							perimeter += len / 100.0;
						}

						// The narrower side of the rectangle with this perimeter and area; where there is
						// none, a face with two loops is read as a ring and any other as its area over a
						// quarter of its perimeter.
						var disc = perimeter * perimeter - 16 * area;
						var ends = 0;
						try
						{
							// If the loops cannot be read, ends stays 0 and the ring reading is
							// never used.
							ends = f.EdgeLoops.Count;
						}
						catch
						{}
						// Narrower side of a rectangle with perimeter P and area A is (P - sqrt(P²
						// - 16A)) / 4. For a 10 by 2 face, P = 24, A = 20, disc = 256 and the
						// width is (24 - 16) / 4 = 2.
						width = perimeter <= 0 ? Math.Sqrt(area) : disc < 0 && ends == 2 ? perimeter / (2 * Math.PI) : disc < 0 ? 4 * area / perimeter : (perimeter - Math.Sqrt(disc)) / 4.0;
					}

					if (width > 0)
					{
						result.Add((f.TransientKey, width, area, band));
					}
				}
				catch
				{
					// A face that throws is left out entirely, so its area is also missing from
					// the total in Thinnest.
					failed++;
				}
			}

			if (failed > 0)
			{
				Log.Write($"thin parts: {failed} face(s) of {b.Name} could not be measured (left out of the small parts)");
			}

			return result;
		});
	}

	/// <summary>
	/// How far, in degrees, a cylindrical face turns about its axis: the widest angle between its normals,
	/// sampled over its parameter range and projected square to the axis. 360 where that cannot be read.
	/// </summary>
	private static double Turns(Face f, dynamic cyl)
	{
		try
		{
			var ev = f.Evaluator;
			dynamic b = ev.ParamRangeRect;
			var axis = new[] { (double)cyl.AxisVector.X, (double)cyl.AxisVector.Y, (double)cyl.AxisVector.Z };
			var dirs = new List<double[]>();
			// Both parameters are swept each way, since either one may run around the axis.
			for (var i = 0; i <= 12; i++)
			{
				for (var j = 0; j <= 2; j++)
				{
					var p = new[] { (double)(b.MinPoint.X + (b.MaxPoint.X - b.MinPoint.X) * i / 12), (double)(b.MinPoint.Y + (b.MaxPoint.Y - b.MinPoint.Y) * j / 2) };
					var n = new double[3];
					ev.GetNormal(ref p, ref n);
					var d = n[0] * axis[0] + n[1] * axis[1] + n[2] * axis[2];
					var t = new[] { n[0] - d * axis[0], n[1] - d * axis[1], n[2] - d * axis[2] };
					var m = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);
					if (m > 1e-9)
					{
						dirs.Add(new[] { t[0] / m, t[1] / m, t[2] / m });
					}

					var q = new[] { (double)(b.MinPoint.X + (b.MaxPoint.X - b.MinPoint.X) * j / 2), (double)(b.MinPoint.Y + (b.MaxPoint.Y - b.MinPoint.Y) * i / 12) };
					var r = new double[3];
					ev.GetNormal(ref q, ref r);
					d = r[0] * axis[0] + r[1] * axis[1] + r[2] * axis[2];
					t = new[] { r[0] - d * axis[0], r[1] - d * axis[1], r[2] - d * axis[2] };
					m = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);
					if (m > 1e-9)
					{
						dirs.Add(new[] { t[0] / m, t[1] / m, t[2] / m });
					}
				}
			}

			// Too few usable normals reads as 360, so the face counts as a band.
			if (dirs.Count < 2)
			{
				return 360;
			}

			var turns = 0.0;
			for (var a = 0; a < dirs.Count; a++)
			{
				for (var c = a + 1; c < dirs.Count; c++)
				{
					// The clamp keeps rounding from pushing Acos out of range. Acos never exceeds
					// 180, so a half turn and a full turn both read about 180.
					turns = Math.Max(turns, Math.Acos(Math.Max(-1, Math.Min(1, dirs[a][0] * dirs[c][0] + dirs[a][1] * dirs[c][1] + dirs[a][2] * dirs[c][2]))) * 180 / Math.PI);
				}
			}

			return turns;
		}
		catch
		{
			return 360;
		}
	}
}
