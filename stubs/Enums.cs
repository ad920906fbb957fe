// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032, OST_Roofs = -2000035,
    OST_Ceilings = -2000038, OST_Furniture = -2000080, OST_Columns = -2000100, OST_Stairs = -2000120,
    OST_StairsRailing = -2000126, OST_GenericModel = -2000151, OST_Rooms = -2000160, OST_CurtainWallPanels = -2000170,
    OST_CurtainWallMullions = -2000171, OST_Ramps = -2000180, OST_Levels = -2000240, OST_Parts = -2000269,
    OST_Views = -2000279, OST_CurtaSystem = -2000340, OST_Materials = -2000700, OST_Casework = -2001000,
    OST_ElectricalEquipment = -2001040, OST_ElectricalFixtures = -2001060, OST_FurnitureSystems = -2001100,
    OST_LightingFixtures = -2001120, OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160,
    OST_Parking = -2001180, OST_Site = -2001260, OST_ProjectBasePoint = -2001271, OST_SharedBasePoint = -2001272,
    OST_StructuralFoundation = -2001300, OST_StructuralFraming = -2001320, OST_StructuralFramingSystem = -2001327,
    OST_StructuralColumns = -2001330, OST_StructuralTruss = -2001336, OST_Topography = -2001340,
    OST_SpecialityEquipment = -2001350, OST_RvtLinks = -2001352, OST_StructuralStiffener = -2001354,
    OST_Planting = -2001360, OST_Entourage = -2001370, OST_DetailComponents = -2002000,
    OST_ProjectInformation = -2003101, OST_Areas = -2003200, OST_Mass = -2003400, OST_MEPSpaces = -2003600,
    OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013, OST_DuctSystem = -2008015,
    OST_DuctAccessory = -2008016, OST_FlexDuctCurves = -2008020, OST_ElectricalCircuit = -2008037, OST_Wire = -2008039,
    OST_PipingSystem = -2008043, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_FlexPipeCurves = -2008050,
    OST_PipeAccessory = -2008055, OST_TelephoneDevices = -2008075, OST_NurseCallDevices = -2008077,
    OST_SecurityDevices = -2008079, OST_CommunicationDevices = -2008081, OST_DataDevices = -2008083,
    OST_FireAlarmDevices = -2008085, OST_LightingDevices = -2008087, OST_Sprinklers = -2008099,
    OST_PipeInsulations = -2008122, OST_DuctInsulations = -2008123, OST_DuctLinings = -2008124,
    OST_CableTrayFitting = -2008126, OST_ConduitFitting = -2008128, OST_CableTray = -2008130, OST_Conduit = -2008132,
    OST_Rebar = -2009000,
}

public enum BuiltInParameter
{
    INVALID = -1,
    ROOM_NAME = -1006900, ROOM_NUMBER = -1006901,
    LEVEL_ELEV = -1007102, ALL_MODEL_INSTANCE_COMMENTS = -1010106,
}

public enum StorageType { Integer = 1, Double, String, ElementId }
public enum CategoryType { Model = 1, Annotation }
public enum ViewType { FloorPlan = 1, CeilingPlan = 2, ThreeD = 4, EngineeringPlan = 115, AreaPlan = 116 }
public enum DisplayStyle { Wireframe = 1, HLR, Shading }
public enum ViewDetailLevel { Undefined, Fine = 3 }
public enum GraphicsStyleType { Projection }
public enum SpatialElementBoundaryLocation { Finish, Center }
public enum SpatialElementType { Room = 1, Area = 2, Space = 3 }
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
public enum LinkedFileStatus { NotFound = 1, Unloaded, Loaded }
public enum CheckoutStatus { OwnedByOtherUser = 1, NotOwned }
public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral }
