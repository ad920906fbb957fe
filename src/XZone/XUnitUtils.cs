/*
 * Parses user-entered text as Revit unit values and rewrites it in the model's display format, for
 * both WinForms and Revit ribbon text boxes. Each validate method calls UnitFormatUtils.TryParse
 * for a spec such as length. On success it formats the parsed value back through FormatValue,
 * which reuses the current format options for that spec with the unit symbol turned on. The
 * text-box helpers write the reformatted string back into the box, and some replace bad input with
 * a fallback value. Parsed values are in Revit internal units (feet), so limits such as mm1000 are
 * stored in feet too.
 */
using Autodesk.Revit.DB;
using TextBox = System.Windows.Forms.TextBox;
using RibbonTextBox = Autodesk.Revit.UI.TextBox;

namespace XZone {
    public class XUnitUtils {
        /// <summary>
        /// 1000 mm converted to internal feet, roughly 3.28; it is the inclusive upper limit in
        /// TextBoxDistanceValidated.
        /// </summary>
        public static double mm1000 = UnitUtils.Convert(1000, UnitTypeId.Millimeters, UnitTypeId.Feet);

        /// <summary>
        /// Never reports failure; the box always ends up holding valid text. Unparseable input, or
        /// a value below 0 or above 1000 mm, is replaced by 100 mm formatted in the given units.
        /// For example, an entry of 1500 mm exceeds mm1000 and is reset, while exactly 0 or 1000 mm
        /// is kept in its reformatted form.
        /// </summary>
        public static void TextBoxDistanceValidated(Units _units, TextBox box) {
            string output = "0";
            double value;
            if (!ValidateAndReformatLengthInput(box.Text, _units, out output, out value))
            {
                double val = UnitUtils.Convert(100, UnitTypeId.Millimeters, UnitTypeId.Feet);
                box.Text = FormatLengthValue(_units, val);
                return;
            }

            if (value < 0 || value > mm1000)
            {
                double val = UnitUtils.Convert(100, UnitTypeId.Millimeters, UnitTypeId.Feet);
                box.Text = FormatLengthValue(_units, val);
                return;
            }

            box.Text = output;
        }
    
        public static FormatValueOptions GetFormatValueOptions(FormatOptions currentFormatOptions)
        {
            FormatValueOptions newFormatOptions = new FormatValueOptions();
            // The symbol is appended so the reformatted text shows which unit the number is in.
            newFormatOptions.AppendUnitSymbol = true;
            newFormatOptions.SetFormatOptions(currentFormatOptions);
            return newFormatOptions;
        }

        public static bool ValidateAndReformatLengthInput(
      string text,
      Units units,
      out string textOut)
        {
            return ValidateAndReformatLengthInput(text, units, SpecTypeId.Length, out textOut);
        }

        public static bool ValidateAndReformatLengthInput(
          string text,
          Units units,
          ForgeTypeId unitType,
          out string textOut)
        {
            // The out parameter must be assigned on every path, so callers receive an empty string
            // whenever false is returned.
            textOut = string.Empty;
            double valueOut;
            if (!UnitFormatUtils.TryParse(units, unitType, text, out valueOut))
                return false;
            textOut = FormatValue(units, unitType, valueOut);
            return true;
        }

        public static bool ValidateAndReformatLengthInput(
          string text,
          Units units,
          out string textOut,
          out double value)
        {
            // The value comes back in internal feet, which the range checks in
            // TextBoxDistanceValidated rely on.
            textOut = string.Empty;
            if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out value))
                return false;
            textOut = FormatLengthValue(units, value);
            return true;
        }
        public static bool ValidateAndReformatInput(
            string text,
            Units units,
            ForgeTypeId unitType,
            out string textOut,
            out double value)
        {
            textOut = string.Empty;
            if (!UnitFormatUtils.TryParse(units, unitType, text, out value))
                return false;
            textOut = FormatValue(units, unitType, value);
            return true;
        }


        public static bool ValidateAndReformatInput(
            string text,
            Units units,
            ForgeTypeId unitType,
            out string textOut)
        {
            textOut = string.Empty;
            double valueOut;
            if (!UnitFormatUtils.TryParse(units, unitType, text, out valueOut))
                return false;
            textOut = FormatValue(units, unitType, valueOut);
            return true;
        }

        public static string FormatLengthValue(Units units, double value) {
            return XUnitUtils.FormatValue(units, SpecTypeId.Length, value);
        }

        public static string FormatValue(Units units, ForgeTypeId unitType, double value)
        {
            FormatValueOptions formatValueOptions = GetFormatValueOptions(units.GetFormatOptions(unitType));
            return UnitFormatUtils.Format(units, unitType, value, false, formatValueOptions);
        }


        /// <summary>
        /// The input is parsed as a length whatever the name suggests; on failure the box keeps its
        /// text unchanged.
        /// </summary>
        public static bool ValidateAndReformatTextBoxKN(TextBox box, Units units)
        {
            string result;
            if (!ValidateAndReformatLengthInput(box.Text, units, out result))
            {
                return false;
            }
            box.Text = result;
            return true;
        }

        public static bool ValidateAndReformatRibbonTextBoxLength(RibbonTextBox box, Units units, out string text, out double value)
        {
            // box.Value is an object, so it is converted to a string before parsing; on failure
            // the box keeps its value and text is empty.
            if (!ValidateAndReformatLengthInput(System.Convert.ToString(box.Value), units, out text, out value)) {
                return false;
            }
            box.Value = text;
            return true;
        }

        public static bool ValidateAndReformatRibbonTextBox(RibbonTextBox box, Units units, ForgeTypeId ut, double defaultVal = 0.0) {
            // A null or empty box value is treated as the default, so a blank box is filled with
            // the formatted default instead of failing.
            string input = string.IsNullOrEmpty(box.Value?.ToString()) ? defaultVal.ToString() : box.Value.ToString();
            string ret;

            if (ValidateAndReformatInput(input, units, ut, out ret))
            {
                box.Value = ret;
            }
            else
            {
                // The result of this call is ignored; if the default text itself fails to parse,
                // ret stays empty and the box is cleared.
                ValidateAndReformatInput(defaultVal.ToString(), units, ut, out ret);
                box.Value = ret;
                return false;
            }       
            return true;
        }
    }
}
