using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

#region Namespaces
using XZone;

#endregion

namespace ZoneApp
{
	internal class LinkItem
	{
		public string Name { get; set; }
		public long LinkId { get; set; }
		public LinkItem(long linkId, string name)
		{
			this.LinkId = linkId;
			this.Name = name;
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class ParameterItem
	{
		public string Name { get; set; }
		public long ParameterKey { get; set; }
		public bool IsInstance { get; set; }
		public bool IsReadOnly { get; set; }
		public ForgeTypeId ParameterType { get; set; }

		public object Value { get; set; }
		public ParameterItem()
		{

		}
		public ParameterItem(long parameterKey, String name)
		{
			this.ParameterKey = parameterKey;
			this.Name = name;
		}

		public ParameterItem(long parameterKey, Definition definition)
		{
			this.ParameterKey = parameterKey;
			this.Name = definition.Name;
			// The data type is taken from the definition so the parameter can be compared by type
			// with its counterpart. The other constructors leave it null.
			this.ParameterType = definition.GetDataType();
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class RowData
	{
		public ParameterItem Source { get; set; }
		public ParameterItem Target { get; set; }

		public RowData()
		{

		}
		public RowData(ParameterItem source, ParameterItem target)
		{
			this.Source = source;
			this.Target = target;
		}
	}
	internal class LevelUtil
	{
		private class LevelElevationComparer : IComparer<Level>
		{
			public int Compare(Level? x, Level? y)
			{
				// Handle null cases gracefully
				if (x == null || y == null)
					return x == y ? 0 : (x == null ? -1 : 1);

				// If the Ids are equal, treat them as equal (unlikely in sorted context)
				if (x.Id == y.Id) return 0;

				// If elevations are the same, sort by ElementId
				if (x.Elevation == y.Elevation)
				{
					// For equal elevations the tie is broken by id, so two distinct levels never
					// compare as equal and the order stays deterministic.
					return x.Id < y.Id ? -1 : 1; // Ascending by ElementId
				}

				// Otherwise, sort by Elevation
				return x.Elevation < y.Elevation ? -1 : 1; // Ascending by Elevation
			}

		}

		public List<Level> Levels { get; set; }
		private BuiltInCategory ZoneCategory { get; set; }
		/// <summary>
		/// Levels are collected once here, so levels added or moved later in the document are not
		/// reflected until a new instance is made.
		/// </summary>
		public LevelUtil(Document doc, BuiltInCategory zoneCategory)
		{
			this.ZoneCategory = zoneCategory;
			PopulateLevels(doc);
		}

		/// <summary>
		/// For a given top and bottom element height, returns the height of the next higher level.
		/// </summary>
		/// <param name="topElem"></param>
		/// <param name="bottomElem"></param>
		/// <param name="nexrLevel"></param>
		/// <param name="height"></param>
		/// <returns>Top elevation higher than the top of the element</returns>
		public bool GetLevelAbove(double topElem, double bottomElem, out Level? nexrLevel, out double height)
		{
			nexrLevel = null;
			height = 0;

			// Levels are sorted by ascending ProjectElevation, so the first level that passes both
			// checks is the lowest one strictly above topElem.
			foreach (Level? level in this.Levels)
			{
				// Check if the level's elevation is less than topElem
				if (level.ProjectElevation < topElem) continue;

				// Check if the level is nearlly equal to topElem
				if (XUtils.IsEqual(level.ProjectElevation, topElem)) continue;

				// Calculate the height
				height = level.ProjectElevation - bottomElem;

				// Set the out parameters and return true for the first match
				nexrLevel = level;
				return true;
			}

			// No level lies above topElem, so nexrLevel stays null and height stays 0.
			return false;

		}

		/// <summary>
		/// Collects and sorts levels in a given document
		/// </summary>
		/// <param name="document"></param>
		private void PopulateLevels(Document document)
		{

			// Create a filter for Levels
			ElementFilter filter = new ElementClassFilter(typeof(Level));

			// Create a collector to find all Levels in the document
			FilteredElementCollector collector = new FilteredElementCollector(document);

			// Collect all levels and cast to list
			List<Level> unorderedLevels = collector.WherePasses(filter).Cast<Level>().ToList();

			// Sort the Levels by elevation, ascending
			unorderedLevels = unorderedLevels.OrderBy(t => t.ProjectElevation).ToList();


			this.Levels = unorderedLevels;
		}
	}

	internal class XElementFilterItem
	{
		/// <summary>
		///	Note: Filter names are not unique. There can be view schedules, area schemes and 
		///	other filters with the same name.
		/// </summary>
		/// 
		public string Name { get; set; }
		/// <summary>
		/// This stays -1 when the item is built from a name only, with no backing element.
		/// </summary>
		public long ElementFilterId { get; set; } = -1;

		public XElementFilterItem(Element  element)
		{
			this.ElementFilterId = element.Id.Value ;

			// Schedules, area schemes and filters can share a name, so a prefix tells them apart
			// in the displayed name.
			if (element is ViewSchedule)
			{
				this.Name = "<Schedule> " + element.Name;
			}
			else if (element is AreaScheme)
			{
				this.Name = "<AreaScheme> " + element.Name;
			}
			else
			{
				this.Name = element.Name;
			}
		}
		public XElementFilterItem(string name)
		{
			this.Name = name;
		}
		public override string ToString()
		{
			return Name;
		}
	}
	internal class LinkedElementFilterUtil
	{
		private Document HostDoc { get; set; }
		private Document LinkDoc { get; set; }
		public LinkedElementFilterUtil(Document hostDoc, Document linkDoc)
		{
			this.HostDoc = hostDoc;
			this.LinkDoc = linkDoc;
		}
		/// <summary>
		/// Returns true if element filter is not null and gets a non-null list of linked elements.
		/// </summary>
		/// <param name="parameterFilterElement"></param>
		/// <param name="elemLogFilter"></param>
		/// <returns></returns>
		public bool GetLinkedElementsByFilter(ParameterFilterElement parameterFilterElement, out ElementLogicalFilter? elemLogFilter)
		{
			elemLogFilter = null;

			// Return false if the ParameterFilterElement is null
			if (parameterFilterElement is null) return false;


			// Get the element's filter
			ElementFilter filter = parameterFilterElement.GetElementFilter();
			ElementLogicalFilter logFilter = filter as ElementLogicalFilter;

			if (logFilter != null)
			{
				// Get logical filters
				IList<ElementFilter> logicalFilters = logFilter.GetFilters();

				// Placeholder for new linked filters
				List<ElementFilter> newFilters = new List<ElementFilter>();

				// Process filters
				for (var i = 0; i < logicalFilters.Count(); i++)
				{
					var parameterFilter = logicalFilters[i] as ElementParameterFilter;
					if (parameterFilter != null)
					{
						// Get the parameter rules
						List<FilterRule> newFilterRules;
						bool rules = PopulateRules(this.HostDoc, parameterFilter, out newFilterRules);

						// If you get to null, the filter contains a parameter that is not shared.
						// Return false, there is nothing we can do by way of updating the filter
						if (rules == false) return false;

						ElementParameterFilter newFilter = new ElementParameterFilter(newFilterRules);
						newFilters.Add(newFilter);
						continue;
					}

					// Nest logical filters
					ElementLogicalFilter otherFilter = logicalFilters[i] as ElementLogicalFilter;
					if (otherFilter != null)
					{
						List<ElementFilter> newNestetdFilters;
						if (this.PopulateFilters(this.HostDoc, otherFilter, out newNestetdFilters) == false) return false;

						if (otherFilter is LogicalAndFilter)
						{
							ElementLogicalFilter andFilter = new LogicalAndFilter(newNestetdFilters);
							newFilters.Add(andFilter);
							continue;
						}
						else if (otherFilter is LogicalOrFilter)
						{
							ElementLogicalFilter orFilter = new LogicalOrFilter(newNestetdFilters);
							newFilters.Add(orFilter);
							continue;
						}

						// A nested logical filter that is neither And nor Or cannot be rebuilt, so
						// the whole filter is given up.
						return false;
					}
				}

				if (filter is LogicalAndFilter)
				{
					// Create a logical "And" filter from the collected filters
					elemLogFilter = new LogicalAndFilter(newFilters);
					return true;
				}
				else if (logFilter is LogicalOrFilter)
				{
					// Create a logical "Or" filter from the collected filters
					elemLogFilter = new LogicalOrFilter(newFilters);
					return true;
				}
			}
			return true;
		}

		/// <summary>
		/// Same conversion as the overload above, but for an element filter the caller already
		/// holds. A non-logical filter also returns true with a null result.
		/// </summary>
		public bool GetLinkedElementsByFilter(ElementFilter elementFilter, out ElementLogicalFilter? elemLogFilter)
		{
			elemLogFilter = null;

			// Get the element's filter
			ElementLogicalFilter logFilter = elementFilter as ElementLogicalFilter;

			if (logFilter != null)
			{
				// Get logical filters
				IList<ElementFilter> logicalFilters = logFilter.GetFilters();

				// Placeholder for new linked filters
				List<ElementFilter> newFilters = new List<ElementFilter>();

				// Process filters
				for (var i = 0; i < logicalFilters.Count(); i++)
				{
					var parameterFilter = logicalFilters[i] as ElementParameterFilter;
					if (parameterFilter != null)
					{
						// Get the parameter rules
						List<FilterRule> newFilterRules;
						bool rules = PopulateRules(this.HostDoc, parameterFilter, out newFilterRules);

						// If you get to null, the filter contains a parameter that is not shared.
						// Return false, there is nothing we can do by way of updating the filter
						if (rules == false) return false;

						ElementParameterFilter newFilter = new ElementParameterFilter(newFilterRules);
						newFilters.Add(newFilter);
						continue;
					}

					// Nest logical filters
					ElementLogicalFilter otherFilter = logicalFilters[i] as ElementLogicalFilter;
					if (otherFilter != null)
					{
						List<ElementFilter> newNestetdFilters;
						if (this.PopulateFilters(this.HostDoc, otherFilter, out newNestetdFilters) == false) return false;

						if (otherFilter is LogicalAndFilter)
						{
							ElementLogicalFilter andFilter = new LogicalAndFilter(newNestetdFilters);
							newFilters.Add(andFilter);
							continue;
						}
						else if (otherFilter is LogicalOrFilter)
						{
							ElementLogicalFilter orFilter = new LogicalOrFilter(newNestetdFilters);
							newFilters.Add(orFilter);
							continue;
						}

						return false;
					}
				}

				if (elementFilter is LogicalAndFilter)
				{
					// Create a logical "And" filter from the collected filters
					elemLogFilter = new LogicalAndFilter(newFilters);
					return true;
				}
				else if (logFilter is LogicalOrFilter)
				{
					// Create a logical "Or" filter from the collected filters
					elemLogFilter = new LogicalOrFilter(newFilters);
					return true;
				}
			}
			return true;
		}

		/// <summary>
		/// Converts the children of a logical filter recursively, depth first, keeping their order.
		/// Any unmappable rule at any depth makes the whole call return false.
		/// </summary>
		private bool PopulateFilters(Document hostDoc, ElementLogicalFilter logicalFilter, out List<ElementFilter> elementFilters)
		{
			elementFilters = new List<ElementFilter>();

			// Get logical filters
			IList<ElementFilter> logicalFilters = logicalFilter.GetFilters();

			// Process filters
			for (var i = 0; i < logicalFilters.Count(); i++)
			{
				var parameterFilter = logicalFilters[i] as ElementParameterFilter;
				if (parameterFilter != null)
				{
					// Get the parameter rules
					List<FilterRule> newFilterRules;
					bool rules = PopulateRules(hostDoc, parameterFilter, out newFilterRules);

					// If you get to null, the filter contains a parameter that is not shared.
					// Return false, there is nothing we can do by way of updating the filter
					if (rules == false) return false;

					ElementParameterFilter newFilter = new ElementParameterFilter(newFilterRules);
					elementFilters.Add(newFilter);
					continue;
				}

				// Nest logical filters
				ElementLogicalFilter secondLogicalFilter = logicalFilters[i] as ElementLogicalFilter;
				if (secondLogicalFilter != null)
				{
					bool otherFilter = this.PopulateFilters(hostDoc, secondLogicalFilter, out var nestetdFilters);
					if (otherFilter == false) return false;

					if (secondLogicalFilter is LogicalAndFilter)
					{
						ElementLogicalFilter andFilter = new LogicalAndFilter(nestetdFilters);
						elementFilters.Add(andFilter);
						continue;
					}
					else if (secondLogicalFilter is LogicalOrFilter)
					{
						ElementLogicalFilter orFilter = new LogicalOrFilter(nestetdFilters);
						elementFilters.Add(orFilter);
						continue;
					}
				}
			}
			return true;
		}

		private bool PopulateRules(Document hostDoc, ElementParameterFilter elementParameterFilter, out List<FilterRule> newRules)
		{
			newRules = new List<FilterRule>();

			IList<FilterRule> rules = elementParameterFilter.GetRules();

			// A parameter filter without a rule list cannot be mapped and counts as a failure.
			if (rules == null) { return false; }

			foreach (var rule in rules)
			{
				ElementId idInHost = rule.GetRuleParameter();

				ParameterElement parameterElement = hostDoc.GetElement(idInHost) as ParameterElement;

				// Built-in parameters have negative element ids, and those ids are the same in
				// every document, so the original rule can be reused unchanged in the link.
				if (idInHost.Value < 0)
				{
					// Value is a built-in parameter
					newRules.Add(rule);
				}
				else
				{
					SharedParameterElement sharedParameter = parameterElement as SharedParameterElement;

					if (sharedParameter != null)
					{
						// Match the shared parameter guid in the host with a parameter in the link
						SharedParameterElement sharedParameterInLink = SharedParameterElement.Lookup(this.LinkDoc, sharedParameter.GuidValue);

						if (sharedParameterInLink == null)
						{
							// Shared parameter does not exist in link
							// Skip the filter
							return false;
						}

						// The rule is rebuilt around a value provider that reads the link's
						// parameter id, keeping the evaluator and value of the host rule.
						bool filterRules = GetFilterRulesForLink(sharedParameterInLink.Id, rule, out var linkRules);
						if (filterRules == false)
						{
							// No rules generated
							return false;
						}
						newRules.AddRange(linkRules);
					}
					else
					{
						// Value is not a built-in or a shared parameter.
						// Skip the filter
						return false;

					}
				}
			}
			return true;
		}

		/// <summary>
		/// Gets a list of filter rules for the link, given the rule and shared parameter element matched in the link.
		/// </summary>
		/// <param name="idInLink"></param>
		/// <param name="rule"></param>
		/// <param name="rules"></param>
		/// <returns></returns>
		private bool GetFilterRulesForLink(ElementId idInLink, FilterRule rule, out List<FilterRule> rules)
		{
			rules = new List<FilterRule>();

			var doubleRule = rule as FilterDoubleRule;
			if (doubleRule != null)
			{
				ParameterValueProvider filterProvider0 = new ParameterValueProvider(idInLink);

				// The epsilon is carried over so that near-equal double comparisons in the link
				// behave as they did in the host.
				rules.Add(new FilterDoubleRule(filterProvider0, doubleRule.GetEvaluator(), doubleRule.RuleValue, doubleRule.Epsilon));
			}
			else
			{
				FilterStringRule stringRule = rule as FilterStringRule;

				if (stringRule != null)
				{
					ParameterValueProvider filterProvider0 = new ParameterValueProvider(idInLink);

					rules.Add(new FilterStringRule(filterProvider0, stringRule.GetEvaluator(), stringRule.RuleString));
				}
				else
				{
					var integerRule = rule as FilterIntegerRule;
					if (integerRule != null)
					{
						ParameterValueProvider filterProvider0 = new ParameterValueProvider(idInLink);

						rules.Add(new FilterIntegerRule(filterProvider0, integerRule.GetEvaluator(), integerRule.RuleValue));
					}
					else
					{
						var elementIdRule = rule as FilterElementIdRule;
						if (elementIdRule != null)
						{
							ParameterValueProvider filterProvider0 = new ParameterValueProvider(idInLink);

							rules.Add(new FilterElementIdRule(filterProvider0, elementIdRule.GetEvaluator(), elementIdRule.RuleValue));
						}
					}
				}
			}
			// Only double, string, integer and element id rules are rebuilt. Any other rule type
			// leaves the list empty, and that false result makes PopulateRules reject the whole
			// filter.
			return rules.Count > 0;
		}
	}

	public class ZoneData
	{
		public Element Zone { get; set; }
		public IList<CurveLoop> ZoneBoundaries { get; set; }
		public Outline Outline { get; set; }
		public BoundingBoxXYZ BoundingBox { get; set; }
		public double Height { get; set; }
		public List<RowData> RowData { get; set; } = new List<RowData>();
		public List<ElementId> ElementsInZone { get; set; } = new List<ElementId>();

		public ZoneData()
		{

		}
	}

	public class ElementData
	{
		public Element? Element { get; set; }
		public XYZ? Point { get; set; }

		public ElementData()
		{

		}
		public ElementData(Element? elmement, XYZ? point)
		{
			this.Element = elmement;
			this.Point = point;
		}
	}
}
