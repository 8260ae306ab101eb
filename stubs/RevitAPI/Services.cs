// Revit stand-in (stubs/RevitAPI): the application, units, labels, extensible storage, failure
// handling, image export and exceptions. Revit is the host program and is not rebuilt; these are the
// plain versions the project needs in order to run.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified,
        Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB,
    }

    /// <summary>The running Revit: opens documents; the host sets its version, language and user.</summary>
    public class Application
    {
        /// <summary>
        /// These are settable fixed defaults here. In Revit, they are read-only and report the
        /// running session.
        /// </summary>
        public string VersionNumber { get; set; } = "2026";
        public string VersionBuild { get; set; } = "26.0.4.409";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        /// <summary>The signed-in Autodesk user, null when signed out.</summary>
        public string LoginUserId { get; set; }

        public DB.Document OpenDocumentFile(string path) => DB.Document.Open(this, path);
    }

    public sealed class ControlledApplication
    {
        public LanguageType Language { get; set; } = LanguageType.English_USA;
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>The base of every Revit API error.</summary>
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>The user cancelled an interactive pick.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    /// <summary>A process-wide registry of schemas, as in Revit.</summary>
    public sealed class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly HashSet<string> _fields;

        internal Schema(Guid guid, string name, IEnumerable<string> fields) { GUID = guid; SchemaName = name; _fields = new HashSet<string>(fields); }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.GetValueOrDefault(guid); }
        public Field GetField(string name) => _fields.Contains(name) ? new Field(name) : null;

        internal static Schema Register(Schema schema)
        {
            lock (Registry) return Registry.TryGetValue(schema.GUID, out var existing) ? existing : Registry[schema.GUID] = schema;
        }
    }

    public sealed class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<string> _fields = new();
        private string _name = "";

        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// Access levels are dropped here, so nothing limits who may read or write an entity. Revit
        /// enforces vendor and application access.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        /// <summary>
        /// The field type is ignored here, and values go through JSON. Revit checks the type and
        /// throws when an entity field is read or written with another type.
        /// </summary>
        public FieldBuilder AddSimpleField(string name, Type type) { _fields.Add(name); return new FieldBuilder(); }
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    public sealed class FieldBuilder { }

    public sealed class Field
    {
        internal Field(string name) { FieldName = name; }
        public string FieldName { get; }
    }

    /// <summary>The values one element keeps under a schema (stored with the element, so undo and files keep them).</summary>
    public sealed class Entity
    {
        public Entity(Schema schema) : this(schema, new JsonObject()) { }
        internal Entity(Schema schema, JsonObject data) { Schema = schema; Data = data; }

        public Schema Schema { get; }
        internal JsonObject Data { get; }
        public bool IsValid() => Data != null;
        public T Get<T>(Field field) => Data?[field.FieldName] is JsonNode node ? node.GetValue<T>() : default;
        public void Set<T>(Field field, T value) => Data[field.FieldName] = JsonValue.Create(value);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public sealed class Room : SpatialElement
    {
        internal Room(Document d, JsonObject j) : base(d, j) { }
    }
}

namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        internal SpatialElement(Document d, JsonObject j) : base(d, j) { }
    }

    public sealed class ElementSet { }

    public static class LabelUtils
    {
        private static readonly Dictionary<BuiltInParameter, string> Labels = new()
        {
            [BuiltInParameter.ALL_MODEL_MARK] = "Mark", [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
            [BuiltInParameter.ALL_MODEL_TYPE_MARK] = "Type Mark", [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = "Type Comments",
            [BuiltInParameter.ALL_MODEL_DESCRIPTION] = "Description", [BuiltInParameter.UNIFORMAT_CODE] = "Assembly Code",
            [BuiltInParameter.SYMBOL_NAME_PARAM] = "Type Name", [BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM] = "Family Name",
            [BuiltInParameter.ALL_MODEL_TYPE_NAME] = "Type Name", [BuiltInParameter.ALL_MODEL_FAMILY_NAME] = "Family Name",
            [BuiltInParameter.ROOM_NUMBER] = "Number", [BuiltInParameter.ROOM_NAME] = "Name",
            [BuiltInParameter.DOOR_WIDTH] = "Width", [BuiltInParameter.WINDOW_WIDTH] = "Width", [BuiltInParameter.FAMILY_WIDTH_PARAM] = "Width",
            [BuiltInParameter.DOOR_HEIGHT] = "Height", [BuiltInParameter.WINDOW_HEIGHT] = "Height",
            [BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM] = "Rough Width", [BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM] = "Rough Height",
            [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM] = "Sill Height", [BuiltInParameter.FAMILY_LEVEL_PARAM] = "Level",
            [BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM] = "Reference Level", [BuiltInParameter.SCHEDULE_LEVEL_PARAM] = "Level",
            [BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM] = "Level", [BuiltInParameter.LEGEND_COMPONENT] = "Component Type",
            [BuiltInParameter.LEGEND_COMPONENT_VIEW] = "View Direction", [BuiltInParameter.LEGEND_COMPONENT_LENGTH] = "Host Length",
            [BuiltInParameter.PHASE_CREATED] = "Phase Created", [BuiltInParameter.PHASE_DEMOLISHED] = "Phase Demolished",
            [BuiltInParameter.DIM_LINE_OFFSET] = "Dimension Line Snap Distance", [BuiltInParameter.LINEAR_DIM_SPACING] = "Dimension Line Spacing",
        };

        /// <summary>
        /// Parameters missing from the table throw here, and labels are always English. Revit
        /// labels every valid built-in parameter in the session's language.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) =>
            Labels.TryGetValue(parameter, out var label) ? label : throw new Exceptions.ApplicationException("No label for " + parameter);
    }

    public sealed class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new("autodesk.spec:int64-2.0.0");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new("autodesk.spec:string-2.0.0");
        }
    }

    public sealed class FormatOptions
    {
        /// <summary>
        /// This is always millimetres here, whatever the spec or the document. Revit gives the unit
        /// the project is set to use.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => new("autodesk.unit.unit:millimeters-1.0.1");
    }

    /// <summary>The document's units: lengths in millimetres.</summary>
    public sealed class Units
    {
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => new();
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Only length counts as measurable here. Revit also counts area, volume, angle and other
        /// measured specs.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId spec) => spec == SpecTypeId.Length;
    }

    public static class UnitFormatUtils
    {
        /// <summary>Lengths as whole millimetres, as a default metric project shows them.</summary>
        public static string Format(Units units, ForgeTypeId spec, double value, bool forEditing) =>
            spec == SpecTypeId.Length
                ? Math.Round(value * 304.8).ToString("0", CultureInfo.CurrentCulture)
                : value.ToString(CultureInfo.CurrentCulture);
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    /// <summary>The stand-in posts no failures, so a preprocessor always sees an empty list.</summary>
    public sealed class FailuresAccessor
    {
        private FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>();
        public void DeleteWarning(FailureMessageAccessor message) { }
    }

    public sealed class FailureMessageAccessor
    {
        private FailureMessageAccessor() { }
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
        public string GetDescriptionText() => "";
    }

    public sealed class ImageExportOptions
    {
        internal IList<ElementId> Views { get; private set; } = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> ids) => Views = ids;
    }

    /// <summary>Draws the outlines of the view's element boxes into a small grey-scale PNG.</summary>
    internal static class PngWriter
    {
        public static void Write(string path, int size, IList<BoundingBoxXYZ> boxes)
        {
            size = Math.Max(16, size);
            var pixels = new byte[size, size];
            for (var y = 0; y < size; y++) for (var x = 0; x < size; x++) pixels[y, x] = 255;
            if (boxes.Count > 0)
            {
                double left = boxes.Min(b => b.Min.X), bottom = boxes.Min(b => b.Min.Y);
                var span = Math.Max(Math.Max(boxes.Max(b => b.Max.X) - left, boxes.Max(b => b.Max.Y) - bottom), 1e-6);
                int Px(double v, double from) => (int)Math.Round((v - from) / span * (size - 9)) + 4;
                foreach (var b in boxes)
                {
                    int x0 = Px(b.Min.X, left), x1 = Px(b.Max.X, left), y0 = size - 1 - Px(b.Max.Y, bottom), y1 = size - 1 - Px(b.Min.Y, bottom);
                    for (var x = x0; x <= x1; x++) { pixels[y0, x] = 0; pixels[y1, x] = 0; }
                    for (var y = y0; y <= y1; y++) { pixels[y, x0] = 0; pixels[y, x1] = 0; }
                }
            }
            var raw = new MemoryStream();
            for (var y = 0; y < size; y++)
            {
                raw.WriteByte(0);
                for (var x = 0; x < size; x++) raw.WriteByte(pixels[y, x]);
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            using var file = File.Create(path);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)size);
            BigEndian(header, 4, (uint)size);
            header[8] = 8; // bit depth, grey-scale colour type 0
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", compressed.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            stream.Write(length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            stream.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc(body));
            stream.Write(crc);
        }

        private static uint Crc(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static void BigEndian(byte[] target, int at, uint value)
        {
            for (var i = 0; i < 4; i++) target[at + i] = (byte)(value >> (24 - 8 * i));
        }
    }
}
