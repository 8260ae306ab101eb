// Revit stand-in (stubs/RevitAPI): the enums the project uses. Revit is the host program and is not
// rebuilt; only OST_Doors and OST_Windows carry Revit's own numbers, because the code hard-codes them.
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Doors = -2000023,
    OST_Windows = -2000014,
    OST_Walls = -2000011,
    OST_Rooms = -2000160,
    OST_Levels = -2000240,
    OST_Lines = -2000051,
    OST_InvisibleLines = -2000059,
    OST_Dimensions = -2000260,
    OST_DetailComponents = -2002000,
    OST_LegendComponents = -2000575,
    OST_TextNotes = -2000300,
    OST_GenericAnnotation = -2000150,
    OST_FilledRegion = -2000606,
    OST_IOSDetailGroups = -2000095,
    OST_SpotElevations = -2000263,
    OST_RasterImages = -2000560,
    OST_Views = -2000279,
    OST_Schedules = -2000573,
}

public enum BuiltInParameter
{
    INVALID = -1,
    ALL_MODEL_MARK = -1001203,
    ALL_MODEL_INSTANCE_COMMENTS = -1010106,
    ALL_MODEL_TYPE_MARK = -1010105,
    ALL_MODEL_TYPE_COMMENTS = -1010103,
    ALL_MODEL_DESCRIPTION = -1010104,
    UNIFORMAT_CODE = -1001503,
    SYMBOL_NAME_PARAM = -1002002,
    SYMBOL_FAMILY_NAME_PARAM = -1002001,
    ALL_MODEL_TYPE_NAME = -1002052,
    ALL_MODEL_FAMILY_NAME = -1002051,
    ROOM_NUMBER = -1006900,
    ROOM_NAME = -1006901,
    DOOR_WIDTH = -1001305,
    DOOR_HEIGHT = -1001300,
    WINDOW_WIDTH = -1001302,
    WINDOW_HEIGHT = -1001301,
    FAMILY_WIDTH_PARAM = -1001360,
    FAMILY_ROUGH_WIDTH_PARAM = -1001352,
    FAMILY_ROUGH_HEIGHT_PARAM = -1001351,
    INSTANCE_SILL_HEIGHT_PARAM = -1001364,
    FAMILY_LEVEL_PARAM = -1001353,
    INSTANCE_REFERENCE_LEVEL_PARAM = -1001354,
    SCHEDULE_LEVEL_PARAM = -1001355,
    INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001356,
    LEGEND_COMPONENT = -1001550,
    LEGEND_COMPONENT_VIEW = -1001551,
    LEGEND_COMPONENT_LENGTH = -1001552,
    PHASE_CREATED = -1012100,
    PHASE_DEMOLISHED = -1012101,
    DIM_LINE_OFFSET = -1006510,
    LINEAR_DIM_SPACING = -1006511,
}

public enum StorageType { None, Integer, Double, String, ElementId }

public enum ViewType
{
    Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
    DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport,
    PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal,
}

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
/// <summary>
/// Only four styles exist here. Revit also has shaded-with-edges, realistic and other display
/// styles.
/// </summary>
public enum DisplayStyle { Undefined, Wireframe, HLR, Shading }
public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, Diameter }
public enum GraphicsStyleType { Projection, Cut }
public enum Visibility { Visible, Invisible }
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }
public enum DuplicateTypeAction { Abort, UseDestinationTypes }
public enum FamilySource { Family, Project }
public enum ScheduleSortOrder { Ascending, Descending }
public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, FromRoom, ToRoom, Formula }

public enum ScheduleFilterType
{
    Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains,
    BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasValue, HasNoValue, HasParameter,
    IsAssociatedWithGlobalParameter, IsNotAssociatedWithGlobalParameter,
}

public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
/// <summary>
/// Revit also has other JPEG qualities and a Targa format, which are not listed here.
/// </summary>
public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
public enum ZoomFitType { FitToPage, Zoom }
public enum FitDirectionType { Horizontal, Vertical }
