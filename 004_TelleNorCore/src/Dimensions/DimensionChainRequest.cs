using System.Collections.Generic;

namespace TelleNor.Core.Dimensions
{
    /// <summary>
    /// Plan description of a single dimension chain (a single axis). The caller provides values / datums / useAnchors in BricsCAD space;
    /// entry filtering and LengthInCalculatedUnits geometric measurement are also the caller's responsibility.
    /// </summary>
    public sealed class DimensionChainRequest
    {
        /// <summary>
        /// Lists are stored by reference without copying or checks; Values and Datums are used as
        /// given.
        /// </summary>
        public DimensionChainRequest(DimensionKind kind, bool horizontal, double dimCoord, double helperCenter,
            IReadOnlyList<double> values, IReadOnlyList<double?> datums, bool useAnchors)
        {
            Kind = kind;
            Horizontal = horizontal;
            DimCoord = dimCoord;
            HelperCenter = helperCenter;
            Values = values;
            Datums = datums;
            UseAnchors = useAnchors;
        }

        public DimensionKind Kind { get; }

        /// <summary>Horizontal axis dimension line is horizontal (XY); false is vertical height.</summary>
        public bool Horizontal { get; }

        /// <summary>
        /// Taken as given from the caller, with no range check.
        /// </summary>
        public double DimCoord { get; }
        public double HelperCenter { get; }

        /// <summary>Original dimension values sorted by distance from small to large.</summary>
        public IReadOnlyList<double> Values { get; }

        /// <summary>Positions derived from other geometry (block edge, circle position); used to avoid anchoring to them.</summary>
        public IReadOnlyList<double?> Datums { get; }

        /// <summary>
        /// Set per request, independent of the Values and Datums lists.
        /// </summary>
        public bool UseAnchors { get; }
    }
}
