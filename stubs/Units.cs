// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    // XmlSerializer creates it this way (the add-in stores ParameterItem.ParameterType in its settings)
    public ForgeTypeId() { TypeId = ""; }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public string TypeId { get; set; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId o) => o is object && o.TypeId == TypeId;
    public override bool Equals(object o) => Equals(o as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Distance { get; } = new("autodesk.spec.aec:distance-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
    public static class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0"); }
    public static class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0"); }
    public static class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0"); }
}

public static class UnitTypeId
{
    static ForgeTypeId U(string n) => new("autodesk.unit.unit:" + n + "-1.0.1");
    public static ForgeTypeId General { get; } = U("general");
    public static ForgeTypeId Feet { get; } = U("feet");
    public static ForgeTypeId Inches { get; } = U("inches");
    public static ForgeTypeId Millimeters { get; } = U("millimeters");
    public static ForgeTypeId Centimeters { get; } = U("centimeters");
    public static ForgeTypeId Meters { get; } = U("meters");
    public static ForgeTypeId SquareFeet { get; } = U("squareFeet");
    public static ForgeTypeId SquareMeters { get; } = U("squareMeters");
}

public static class GroupTypeId
{
    public static ForgeTypeId General { get; } = new("autodesk.parameter.group:general-1.0.0");
}

public static class UnitUtils
{
    // unit, how many of it make one internal unit (foot, square foot), symbol, dimension (1 length, 2 area, 0 none)
    internal static readonly (ForgeTypeId Unit, double PerInternal, string Symbol, int Dim)[] Table =
    {
        (UnitTypeId.Millimeters, 304.8, "mm", 1), (UnitTypeId.Centimeters, 30.48, "cm", 1), (UnitTypeId.Meters, 0.3048, "m", 1),
        (UnitTypeId.Feet, 1, "ft", 1), (UnitTypeId.Inches, 12, "in", 1), (UnitTypeId.SquareMeters, 0.09290304, "m²", 2),
        (UnitTypeId.SquareFeet, 1, "ft²", 2), (UnitTypeId.General, 1, "", 0),
    };
    /// <summary>
    /// Only the eight units in Table are known, so conversion and formatting throw for any other
    /// unit, while Revit handles many more.
    /// </summary>
    internal static (ForgeTypeId Unit, double PerInternal, string Symbol, int Dim) Info(ForgeTypeId unit) =>
        Table.FirstOrDefault(t => t.Unit == unit) is var r && r.Unit is object ? r : throw new RX.ArgumentException("Not a measurable unit: " + unit);
    internal static int Dim(ForgeTypeId spec) => spec == SpecTypeId.Length || spec == SpecTypeId.Distance ? 1 : spec == SpecTypeId.Area ? 2 : 0;
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Info(unitTypeId).PerInternal;
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Info(unitTypeId).PerInternal;
    public static double Convert(double value, ForgeTypeId from, ForgeTypeId to) => ConvertFromInternalUnits(ConvertToInternalUnits(value, from), to);
}

public class FormatOptions
{
    ForgeTypeId unit;
    public FormatOptions(ForgeTypeId unitTypeId) { SetUnitTypeId(unitTypeId); }
    public ForgeTypeId GetUnitTypeId() => unit;
    public void SetUnitTypeId(ForgeTypeId unitTypeId) { unit = unitTypeId; Accuracy = unit == UnitTypeId.Millimeters ? 1 : unit == UnitTypeId.Centimeters ? 0.1 : 0.01; }
    public double Accuracy { get; set; }
}

public class FormatValueOptions
{
    FormatOptions options;
    public bool AppendUnitSymbol { get; set; }
    public FormatOptions GetFormatOptions() => options;
    public void SetFormatOptions(FormatOptions formatOptions) { options = formatOptions; }
}

public class Units
{
    readonly Dictionary<ForgeTypeId, FormatOptions> options = new();
    internal readonly ForgeTypeId LengthUnit;
    internal Units(ForgeTypeId lengthUnit) { LengthUnit = lengthUnit; }
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
    {
        if (options.TryGetValue(specTypeId, out FormatOptions f)) return f;
        int dim = UnitUtils.Dim(specTypeId);
        bool metric = LengthUnit != UnitTypeId.Feet && LengthUnit != UnitTypeId.Inches;
        return options[specTypeId] = new FormatOptions(dim == 1 ? LengthUnit : dim == 0 ? UnitTypeId.General : metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
    }
}

public static class UnitFormatUtils
{
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => Format(units, specTypeId, value, forEditing, null);

    /// <summary>
    /// The forEditing argument is ignored in this stub, while Revit uses it to pick the editing
    /// format.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options)
    {
        FormatOptions fo = options?.GetFormatOptions() ?? units.GetFormatOptions(specTypeId);
        var info = UnitUtils.Info(fo.GetUnitTypeId());
        int decimals = fo.Accuracy >= 1 || fo.Accuracy <= 0 ? 0 : (int)Math.Round(-Math.Log10(fo.Accuracy));
        double v = Math.Round(value * info.PerInternal, decimals);
        string s = (v == 0 ? 0 : v).ToString("F" + decimals, CultureInfo.InvariantCulture);
        return options != null && options.AppendUnitSymbol && info.Symbol.Length > 0 ? s + " " + info.Symbol : s;
    }

    // a number with an optional unit symbol (mm, cm, m, ft, in, m², ft²); plain numbers are in the units' unit for the spec
    public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
    {
        value = 0;
        Match m = Regex.Match(stringToParse ?? "", @"^\s*([-+]?(?:\d+(?:[.,]\d*)?|[.,]\d+)(?:[eE][-+]?\d+)?)\s*(\S*)\s*$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return false;
        string symbol = m.Groups[2].Value.Replace("2", "²");
        var unit = symbol.Length == 0 ? UnitUtils.Info(units.GetFormatOptions(specTypeId).GetUnitTypeId())
            : UnitUtils.Table.FirstOrDefault(t => t.Symbol.Length > 0 && string.Equals(t.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        if (unit.Unit is null || unit.Dim != UnitUtils.Dim(specTypeId)) return false;
        value = number / unit.PerInternal;
        return true;
    }
}

public static class LabelUtils
{
    internal static readonly (ForgeTypeId Spec, string Label)[] Specs = { (SpecTypeId.String.Text, "Text"), (SpecTypeId.Length, "Length"), (SpecTypeId.Distance, "Distance"),
        (SpecTypeId.Area, "Area"), (SpecTypeId.Number, "Number"), (SpecTypeId.Int.Integer, "Integer"), (SpecTypeId.Boolean.YesNo, "Yes/No") };
    /// <summary>
    /// Only these seven specs have labels in this stub, and any other spec throws, while Revit
    /// labels every spec.
    /// </summary>
    public static string GetLabelForSpec(ForgeTypeId specTypeId) => Specs.FirstOrDefault(s => s.Spec == specTypeId).Label ?? throw new RX.ArgumentException("Not a spec: " + specTypeId);
}
