/*
 * Numeric identifiers for lab features, with zero meaning no feature.
 */
namespace XZone;

public enum LabFeatureId
{
	None = 0,
	TelsatraLabsGeneral = 1,
	TelsatraLabsZone = 2,
	TelsatraLabsArea = 3,
	TelsatraLabsExcel = 4,
	TelsatraLabsInventory = 5,
	TelsatraLabsSnapshot = 6
}
