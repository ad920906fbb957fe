// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

/// <summary>
/// Models Revit geometry with plain double arithmetic: vectors, transforms, lines and arcs, curve
/// loops, and solids made of extruded planar profiles. CreateExtrusionGeometry and CreateSheet
/// check the profile loops through GeomUtil, which finds their common plane normal and rejects
/// crossing loops. GeomUtil.Build then groups the loops by nesting depth into lumps, each an outer
/// loop with its holes. Each lump derives its volume and faces on request, and booleans choose
/// which loops to keep from both solids before rebuilding lumps from them.
/// </summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero => new XYZ(0, 0, 0);
    public static XYZ BasisX => new XYZ(1, 0, 0);
    public static XYZ BasisY => new XYZ(0, 1, 0);
    public static XYZ BasisZ => new XYZ(0, 0, 1);
    public XYZ Add(XYZ s) => new XYZ(X + s.X, Y + s.Y, Z + s.Z);
    public XYZ Subtract(XYZ s) => new XYZ(X - s.X, Y - s.Y, Z - s.Z);
    public XYZ Multiply(double v) => new XYZ(X * v, Y * v, Z * v);
    public XYZ Divide(double v) => new XYZ(X / v, Y / v, Z / v);
    public XYZ Negate() => new XYZ(-X, -Y, -Z);
    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
    public static XYZ operator /(XYZ a, double v) => a.Divide(v);
    public double DotProduct(XYZ s) => X * s.X + Y * s.Y + Z * s.Z;
    public XYZ CrossProduct(XYZ s) => new XYZ(Y * s.Z - Z * s.Y, Z * s.X - X * s.Z, X * s.Y - Y * s.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ s) => Subtract(s).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;
    public XYZ Normalize() { double l = GetLength(); return l < 1e-9 ? Zero : Divide(l); }
    public bool IsAlmostEqualTo(XYZ s) => IsAlmostEqualTo(s, 1e-9);
    public bool IsAlmostEqualTo(XYZ s, double tolerance) =>
        Math.Abs(X - s.X) <= tolerance && Math.Abs(Y - s.Y) <= tolerance && Math.Abs(Z - s.Z) <= tolerance;
}

public class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

public class Transform
{
    internal Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }
    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }
    public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
    public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        XYZ a = axis.Normalize();
        if (a.IsZeroLength()) throw new RX.ArgumentException("The axis must be a non-zero vector.");
        double c = Math.Cos(angle), s = Math.Sin(angle);
        XYZ R(XYZ v) => v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * (1 - c));
        var t = new Transform(XYZ.Zero, R(XYZ.BasisX), R(XYZ.BasisY), R(XYZ.BasisZ));
        t.Origin = origin - t.OfVector(origin);
        return t;
    }
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public Transform Multiply(Transform right) =>
        new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
    public Transform Inverse
    {
        get
        {
            XYZ a = BasisY.CrossProduct(BasisZ), b = BasisZ.CrossProduct(BasisX), c = BasisX.CrossProduct(BasisY);
            double det = BasisX.DotProduct(a);
            if (Math.Abs(det) < 1e-12) throw new RX.InvalidOperationException("The transform is not invertible.");
            var t = new Transform(XYZ.Zero, new XYZ(a.X, b.X, c.X) / det, new XYZ(a.Y, b.Y, c.Y) / det, new XYZ(a.Z, b.Z, c.Z) / det);
            t.Origin = -t.OfVector(Origin);
            return t;
        }
    }
}

public abstract class GeometryObject { }

public class Point : GeometryObject
{
    Point(XYZ c) { Coord = c; }
    public XYZ Coord { get; }
    public static Point Create(XYZ coord) => new Point(coord);
}

public abstract class Curve : GeometryObject
{
    public abstract double Length { get; }
    public abstract XYZ GetEndPoint(int index);
    public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? parameter : parameter / Span);
    public abstract IList<XYZ> Tessellate();
    public abstract Curve CreateTransformed(Transform transform);
    internal abstract double Span { get; }
    internal abstract XYZ At(double t);
    internal abstract Curve Reversed();
    internal abstract XYZ AreaTerm();
    internal abstract IEnumerable<XYZ> Extremes();
}

public class Line : Curve
{
    readonly XYZ p0, p1;
    Line(XYZ a, XYZ b) { p0 = a; p1 = b; }
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < GeomUtil.ShortCurve)
            throw new RX.ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
        return new Line(endpoint1, endpoint2);
    }
    public XYZ Direction => (p1 - p0).Normalize();
    public override double Length => p0.DistanceTo(p1);
    public override XYZ GetEndPoint(int index) => index == 0 ? p0 : index == 1 ? p1 : throw new RX.ArgumentException("index must be 0 or 1.");
    public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(p0), transform.OfPoint(p1));
    internal override double Span => Length;
    internal override XYZ At(double t) => p0 + (p1 - p0) * t;
    internal override Curve Reversed() => new Line(p1, p0);
    internal override XYZ AreaTerm() => p0.CrossProduct(p1) * 0.5;
    internal override IEnumerable<XYZ> Extremes() => new[] { p0, p1 };
}

public class Arc : Curve
{
    readonly XYZ c, x, y; readonly double r, sweep; // P(t) = c + r (cos t x + sin t y), t in [0, sweep]
    Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double angle) { c = center; r = radius; x = xDir; y = yDir; sweep = angle; }
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        XYZ u = pointOnArc - end0, v = end1 - end0, w = u.CrossProduct(v);
        if (w.GetLength() < 1e-9 * Math.Max(1, u.GetLength() * v.GetLength()) || end0.DistanceTo(end1) < GeomUtil.ShortCurve)
            throw new RX.ArgumentException("The points are collinear or coincident: the arc cannot be created.");
        XYZ center = end0 + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
        double radius = end0.DistanceTo(center);
        XYZ xd = (end0 - center).Normalize(), yd = w.Normalize().CrossProduct(xd), e = end1 - center;
        double a = Math.Atan2(e.DotProduct(yd), e.DotProduct(xd));
        return new Arc(center, radius, xd, yd, a <= 0 ? a + 2 * Math.PI : a);
    }
    public override double Length => r * sweep;
    public override XYZ GetEndPoint(int index) => index == 0 || index == 1 ? At(index) : throw new RX.ArgumentException("index must be 0 or 1.");
    public override IList<XYZ> Tessellate()
    {
        double step = Math.Min(Math.PI / 18, 2 * Math.Acos(Math.Max(-1, 1 - 0.002 / r)));
        int n = Math.Max(2, (int)Math.Ceiling(sweep / step));
        return Enumerable.Range(0, n + 1).Select(i => At((double)i / n)).ToList();
    }
    public override Curve CreateTransformed(Transform t)
    {
        XYZ tx = t.OfVector(x), ty = t.OfVector(y);
        return new Arc(t.OfPoint(c), r * tx.GetLength(), tx.Normalize(), ty.Normalize(), sweep);
    }
    internal override double Span => sweep;
    internal override XYZ At(double t) => c + (x * Math.Cos(t * sweep) + y * Math.Sin(t * sweep)) * r;
    internal override Curve Reversed()
    {
        double cs = Math.Cos(sweep), sn = Math.Sin(sweep);
        return new Arc(c, r, x * cs + y * sn, x * sn - y * cs, sweep);
    }
    internal override XYZ AreaTerm() =>
        (c.CrossProduct(x * (Math.Cos(sweep) - 1) + y * Math.Sin(sweep)) * r + x.CrossProduct(y) * (r * r * sweep)) * 0.5;
    internal override IEnumerable<XYZ> Extremes()
    {
        var pts = new List<XYZ> { At(0), At(1) };
        foreach (var (a, b) in new[] { (x.X, y.X), (x.Y, y.Y), (x.Z, y.Z) })
            for (int k = 0; k < 2; k++)
            {
                double t = Math.Atan2(b, a) + k * Math.PI;
                t = (t % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (t <= sweep) pts.Add(At(t / sweep));
            }
        return pts;
    }
}

public class CurveLoop : IEnumerable<Curve>
{
    readonly List<Curve> curves = new();
    public CurveLoop() { }
    public static CurveLoop Create(IList<Curve> curves)
    {
        var l = new CurveLoop();
        foreach (var c in curves) l.Append(c);
        return l;
    }
    public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original.curves);
    public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
    {
        var l = CreateViaCopy(loop);
        l.Transform(transform);
        return l;
    }
    public void Append(Curve curve)
    {
        if (curves.Count > 0 && curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > GeomUtil.Vertex)
            throw new RX.ArgumentException("The curve is not contiguous with the curve loop.");
        curves.Add(curve);
    }
    public void Transform(Transform transform)
    {
        for (int i = 0; i < curves.Count; i++) curves[i] = curves[i].CreateTransformed(transform);
    }
    public void Flip()
    {
        var rev = curves.Select(c => c.Reversed()).Reverse().ToList();
        curves.Clear();
        curves.AddRange(rev);
    }
    public bool IsOpen() => curves.Count == 0 || curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curves[0].GetEndPoint(0)) > GeomUtil.Vertex;
    public bool IsCounterclockwise(XYZ normal) => GeomUtil.AreaVec(this).DotProduct(normal) > 0;
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : IEnumerable
{
    readonly List<Curve> items = new();
    public void Append(Curve item) => items.Add(item);
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class CurveArrArray : IEnumerable
{
    readonly List<CurveArray> items = new();
    public void Append(CurveArray item) => items.Add(item);
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
}

public class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    static bool Le(XYZ a, XYZ b, double tol) => a.X <= b.X + tol && a.Y <= b.Y + tol && a.Z <= b.Z + tol;
    public bool ContainsOtherOutline(Outline otherOutline, double tolerance) =>
        Le(MinimumPoint, otherOutline.MinimumPoint, tolerance) && Le(otherOutline.MaximumPoint, MaximumPoint, tolerance);
    public bool Intersects(Outline outline, double tolerance) =>
        Le(outline.MinimumPoint, MaximumPoint, tolerance) && Le(MinimumPoint, outline.MaximumPoint, tolerance);
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    readonly List<GeometryObject> objects;
    internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
    public GeometryElement GetTransformed(Transform transform) => new GeometryElement(objects.Select(o => GeomUtil.Xf(o, transform)));
    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    readonly GeometryElement symbol; readonly Transform transform;
    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { symbol = symbolGeometry; this.transform = transform; }
    public Transform Transform => transform;
    public GeometryElement GetInstanceGeometry() => symbol.GetTransformed(transform);
    public GeometryElement GetSymbolGeometry() => symbol;
    public GeometryElement GetSymbolGeometry(Transform transform) => symbol.GetTransformed(transform);
}

// nothing in the model hands out edges (the add-in names Edge in XUtils.IsHorizontal alone)
public abstract class Edge : GeometryObject { public abstract XYZ Evaluate(double param); }

public abstract class Face : GeometryObject
{
    internal List<CurveLoop> Loops;
    public double Area { get; internal set; }
    public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops.Select(CurveLoop.CreateViaCopy).ToList();
}

public class PlanarFace : Face
{
    internal PlanarFace(XYZ normal, IEnumerable<CurveLoop> loops)
    {
        FaceNormal = normal; Loops = loops.ToList();
        Area = Loops.Sum(l => GeomUtil.AreaVec(l).DotProduct(normal));
    }
    public XYZ FaceNormal { get; }
}

public class CylindricalFace : Face
{
    internal CylindricalFace(CurveLoop loop, double area) { Loops = new List<CurveLoop> { loop }; Area = area; }
}

public class FaceArray : IEnumerable
{
    readonly List<Face> items;
    internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }
    public Face this[int index] => items[index];
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class Solid : GeometryObject
{
    internal List<GeomLump> Lumps;
    FaceArray faces;
    internal Solid(List<GeomLump> lumps) { Lumps = lumps; }
    internal void Set(List<GeomLump> lumps) { Lumps = lumps; faces = null; }
    public double Volume => Lumps.Sum(l => l.Volume);
    public FaceArray Faces => faces ??= new FaceArray(Lumps.SelectMany(l => l.Faces()));
    public BoundingBoxXYZ GetBoundingBox()
    {
        var p = Lumps.SelectMany(l => l.Loops.SelectMany(c => c).SelectMany(c => c.Extremes()).SelectMany(q => new[] { q, q + l.D })).ToList();
        if (p.Count == 0) return new BoundingBoxXYZ();
        return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
    }
    internal Solid Transformed(Transform t) => new Solid(Lumps.Select(l => l.Transformed(t)).ToList());
    // A flat sheet (Volume 0, one planar face per outer loop), as Revit gives for filled regions.
    internal static Solid CreateSheet(IList<CurveLoop> loops)
    {
        XYZ n = GeomUtil.PlaneNormal(loops) ?? throw new RX.ArgumentException("The loops must be closed and coplanar.");
        return new Solid(GeomUtil.Build(loops, n, XYZ.Zero));
    }
}

// One extrusion lump: Loops[0] outer (counterclockwise about N), further loops holes; D the extrusion vector (zero for a sheet).
internal class GeomLump
{
    internal readonly List<CurveLoop> Loops; internal readonly XYZ N, D;
    internal GeomLump(List<CurveLoop> loops, XYZ d)
    {
        Loops = loops; D = d; N = GeomUtil.AreaVec(loops[0]).Normalize();
        if (N.DotProduct(d) < 0) { N = -N; loops.ForEach(l => l.Flip()); }
    }
    internal double Volume => Loops.Sum(l => GeomUtil.AreaVec(l).DotProduct(N)) * D.DotProduct(N);
    internal GeomLump Transformed(Transform t) => new GeomLump(Loops.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList(), t.OfVector(D));
    internal IEnumerable<Face> Faces()
    {
        if (D.IsZeroLength()) { yield return new PlanarFace(N, Loops); yield break; }
        var up = Transform.CreateTranslation(D);
        yield return new PlanarFace(-N, Loops.Select(l => { var f = CurveLoop.CreateViaCopy(l); f.Flip(); return f; }));
        yield return new PlanarFace(N, Loops.Select(l => CurveLoop.CreateViaTransform(l, up)));
        foreach (var c in Loops.SelectMany(l => l))
        {
            XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
            var loop = CurveLoop.Create(new[] { c, Line.CreateBound(p1, p1 + D), c.CreateTransformed(up).Reversed(), Line.CreateBound(p0 + D, p0) });
            if (c is Line) { yield return new PlanarFace((p1 - p0).CrossProduct(D).Normalize(), new[] { loop }); continue; }
            var t = Enumerable.Range(0, 257).Select(i => c.Evaluate(i / 256.0, true)).ToList();
            var k = Enumerable.Range(0, 256).Select(i => t[i + 1] - t[i]).ToList();
            yield return new CylindricalFace(loop, k.Sum(q => q.CrossProduct(D).GetLength()) * c.Length / k.Sum(q => q.GetLength()));
        }
    }
}

internal static class GeomUtil
{
    internal const double Vertex = 0.0005233832795, ShortCurve = 0.0025602645572916664;
    internal static XYZ AreaVec(IEnumerable<Curve> loop) => loop.Aggregate(XYZ.Zero, (s, c) => s + c.AreaTerm());
    internal static GeometryObject Xf(GeometryObject o, Transform t) => o switch
    {
        Solid s => s.Transformed(t),
        Curve c => c.CreateTransformed(t),
        Point p => Point.Create(t.OfPoint(p.Coord)),
        GeometryInstance g => new GeometryInstance(g.GetSymbolGeometry(), t.Multiply(g.Transform)),
        GeometryElement e => e.GetTransformed(t),
        _ => o
    };
    // Unit normal of the plane of closed, coplanar, non-degenerate loops; null otherwise.
    internal static XYZ PlaneNormal(IList<CurveLoop> loops)
    {
        if (loops == null || loops.Count == 0 || loops.Any(l => l == null || l.IsOpen() || AreaVec(l).GetLength() < 1e-9)) return null;
        XYZ n = loops.Select(AreaVec).OrderBy(a => a.GetLength()).Last().Normalize(), o = loops[0].First().GetEndPoint(0);
        return loops.SelectMany(l => l).SelectMany(c => c.Tessellate()).All(p => Math.Abs((p - o).DotProduct(n)) <= Vertex) ? n : null;
    }
    static List<double[]> Poly(CurveLoop l, XYZ u, XYZ v) =>
        l.SelectMany(c => { var t = c.Tessellate(); return t.Take(t.Count - 1); }).Select(p => new[] { p.DotProduct(u), p.DotProduct(v) }).ToList();
    static (XYZ, XYZ) Frame(XYZ n)
    {
        XYZ u = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
        return (u, n.CrossProduct(u));
    }
    static List<List<double[]>> Polys(IEnumerable<CurveLoop> loops, XYZ n) { var (u, v) = Frame(n); return loops.Select(l => Poly(l, u, v)).ToList(); }
    static double Cross(double[] o, double[] a, double[] b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
    static double Dist(double[] p, double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
        double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / l2));
        return Math.Sqrt(Math.Pow(p[0] - a[0] - t * dx, 2) + Math.Pow(p[1] - a[1] - t * dy, 2));
    }
    static bool Hit(double[] a, double[] b, double[] c, double[] d) =>
        Dist(a, c, d) <= Vertex || Dist(b, c, d) <= Vertex || Dist(c, a, b) <= Vertex || Dist(d, a, b) <= Vertex
        || (Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0);
    static bool Inside(double[] p, List<double[]> q)
    {
        bool inside = false;
        for (int i = 0, j = q.Count - 1; i < q.Count; j = i++)
            if ((q[i][1] > p[1]) != (q[j][1] > p[1]) && p[0] < (q[j][0] - q[i][0]) * (p[1] - q[i][1]) / (q[j][1] - q[i][1]) + q[i][0])
                inside = !inside;
        return inside;
    }
    // True when any loop intersects, touches or overlaps itself or another loop (seen along n).
    internal static bool Crosses(IEnumerable<CurveLoop> loops, XYZ n)
    {
        var ps = Polys(loops, n);
        for (int a = 0; a < ps.Count; a++)
            for (int b = a; b < ps.Count; b++)
            {
                List<double[]> A = ps[a], B = ps[b];
                for (int i = 0; i < A.Count; i++)
                    for (int j = a == b ? i + 1 : 0; j < B.Count; j++)
                        if (!(a == b && (j == i + 1 || (i == 0 && j == A.Count - 1)))
                            && Hit(A[i], A[(i + 1) % A.Count], B[j], B[(j + 1) % B.Count])) return true;
            }
        return false;
    }
    // Lumps of non-crossing loops: a loop inside an even number of others is an outer loop, its direct children are holes.
    internal static List<GeomLump> Build(IList<CurveLoop> loops, XYZ n, XYZ d)
    {
        var ps = Polys(loops, n);
        int[] depth = ps.Select((p, i) => ps.Where((q, j) => j != i && Inside(p[0], q)).Count()).ToArray();
        CurveLoop Orient(int i, bool ccw)
        {
            var l = CurveLoop.CreateViaCopy(loops[i]);
            if (l.IsCounterclockwise(n) != ccw) l.Flip();
            return l;
        }
        var res = new List<GeomLump>();
        for (int i = 0; i < loops.Count; i++)
        {
            if (depth[i] % 2 != 0) continue;
            var ls = new List<CurveLoop> { Orient(i, true) };
            for (int j = 0; j < loops.Count; j++)
                if (depth[j] == depth[i] + 1 && Inside(ps[j][0], ps[i])) ls.Add(Orient(j, false));
            res.Add(new GeomLump(ls, d));
        }
        return res;
    }
    static bool Apart(Solid a, Solid b)
    {
        BoundingBoxXYZ p = a.GetBoundingBox(), q = b.GetBoundingBox();
        return !new Outline(p.Min, p.Max).Intersects(new Outline(q.Min, q.Max), -Vertex);
    }
    // Booleans of extrusions sharing base plane, direction and height whose loops do not cross; disjoint solids.
    internal static List<GeomLump> Boolean(Solid a, Solid b, BooleanOperationsType type)
    {
        if (a.Lumps.Count == 0 || b.Lumps.Count == 0 || Apart(a, b))
            return type == BooleanOperationsType.Union ? a.Lumps.Concat(b.Lumps).ToList() : a.Lumps.ToList();
        Func<bool, bool, bool> f = type == BooleanOperationsType.Union ? (x, y) => x || y : (x, y) => x && !y;
        var all = a.Lumps.Concat(b.Lumps).ToList();
        GeomLump e0 = all[0];
        XYZ n = e0.N, o = e0.Loops[0].First().GetEndPoint(0);
        if (e0.D.IsZeroLength() || all.Any(e => !e.D.IsAlmostEqualTo(e0.D, Vertex) || !e.N.IsAlmostEqualTo(n, 1e-6)
            || Math.Abs((e.Loops[0].First().GetEndPoint(0) - o).DotProduct(n)) > Vertex))
            throw new RX.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
        List<CurveLoop> la = a.Lumps.SelectMany(e => e.Loops).ToList(), lb = b.Lumps.SelectMany(e => e.Loops).ToList();
        if (Crosses(la.Concat(lb), n)) throw new RX.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
        List<List<double[]>> pa = Polys(la, n), pb = Polys(lb, n);
        bool In(double[] p, List<List<double[]>> region) => region.Count(q => Inside(p, q)) % 2 == 1;
        var keep = new List<CurveLoop>();
        for (int i = 0; i < la.Count; i++)
        {
            bool outer = la[i].IsCounterclockwise(n), other = In(pa[i][0], pb);
            if (f(outer, other) != f(!outer, other)) keep.Add(la[i]);
        }
        for (int i = 0; i < lb.Count; i++)
        {
            bool outer = lb[i].IsCounterclockwise(n), other = In(pb[i][0], pa);
            if (f(other, outer) != f(other, !outer)) keep.Add(lb[i]);
        }
        return Build(keep, n, e0.D);
    }
}

public static class GeometryCreationUtilities
{
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
        CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
    {
        XYZ n = GeomUtil.PlaneNormal(profileLoops);
        if (n == null || GeomUtil.Crosses(profileLoops, n)) throw new RX.ArgumentException("The profile CurveLoops do not satisfy the input requirements.");
        XYZ d = extrusionDir?.Normalize() ?? XYZ.Zero;
        if (d.IsZeroLength()) throw new RX.ArgumentException("The Input extrusionDir must be a non-zero vector.");
        if (!(extrusionDist > 0)) throw new RX.ArgumentException("The input argument extrusionDist must be positive.");
        double cos = n.DotProduct(d);
        if (Math.Abs(cos) < 0.0017) throw new RX.ArgumentException("The normal of the loop plane should not be perpendicular to the given extrusionDir.");
        return new Solid(GeomUtil.Build(profileLoops, cos < 0 ? -n : n, d * extrusionDist));
    }
}

public class SolidOptions
{
    /// <summary>
    /// Both ids are discarded, and CreateExtrusionGeometry never reads the options, so a solid made
    /// here carries no material or graphics style. In Revit, these ids are applied to the created
    /// solid.
    /// </summary>
    public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { }
}

/// <summary>
/// This enum has no Intersect member, unlike Revit's BooleanOperationsType, which also offers
/// Intersect.
/// </summary>
public enum BooleanOperationsType { Union = 0, Difference = 1 }

public static class BooleanOperationsUtils
{
    /// <summary>
    /// Only solids whose boxes are apart, or extrusions sharing base plane, direction and height
    /// with non-crossing loops, are combined here; other inputs throw InvalidOperationException.
    /// Revit computes booleans of general solids and throws only when its own computation fails.
    /// </summary>
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
        new Solid(GeomUtil.Boolean(solid0, solid1, booleanType));
    public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
        solid0.Set(GeomUtil.Boolean(solid0, solid1, booleanType));
}
