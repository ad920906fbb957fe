/*
 * Revit external command that gathers furniture family instances whose element reference resolves
 * to a solid. It then walks each one's fine-detail geometry down into nested instance geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace XZone;

[Transaction(TransactionMode.Manual)]
public class CmdFreeformSolids : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		// A read-only document ends the command early, still reporting success.
		if (commandData.Application.ActiveUIDocument.Document.IsReadOnly)
		{
			return Result.Succeeded;
		}
		// Keeps only non-type furniture instances where a reference to the whole element yields a
		// Solid geometry object.
		List<FamilyInstance> list = new FilteredElementCollector(commandData.Application.ActiveUIDocument.Document).WhereElementIsNotElementType().OfCategoryId(new ElementId(BuiltInCategory.OST_Furniture))
			.OfClass(typeof(FamilyInstance))
			.Cast<FamilyInstance>()
			.Where(t => t.GetGeometryObjectFromReference(new Reference(t)) is Solid)
			.ToList();
		foreach (FamilyInstance item in list)
		{
			Options options = new Options();
			options.ComputeReferences = true;
			options.DetailLevel = ViewDetailLevel.Fine;
			GeometryElement geometryElement = item.get_Geometry(options);
			foreach (GeometryObject geometryObject in geometryElement)
			{
				if (geometryObject is GeometryInstance geometryInstance)
				{
					// GetInstanceGeometry returns the symbol geometry already transformed into
					// project coordinates.
					foreach (GeometryObject instanceObject in geometryInstance.GetInstanceGeometry())
					{
						_ = instanceObject as Solid;
					}
				}
			}
		}
		return Result.Succeeded;
	}
}
