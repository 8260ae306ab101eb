/*
 * Tests for the pure planning code behind cards and layout. They cover what gets written into a
 * card's parameters, the dimension chains and rough-size fallbacks, anchoring values onto faces,
 * grid placement, common row heights with relayout, reference-line extents and image-area sizing.
 * Every case runs on plain numbers and boxes with no Revit document. Box2 is built as left,
 * bottom, right, top.
 */
using System.Text.Json.Nodes;
using TelleNor.Core.Cards;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Geometry;
using TelleNor.Core.Layout;
using TelleNor.Core.ReferenceLines;
using TelleNor.Core.Setups;

namespace TelleNor.Tests.Core;

public class CardAndLayoutTests
{
    /// <summary>
    /// Single throws if the plan writes the name twice or not at all, so each lookup also checks
    /// that the name is written exactly once.
    /// </summary>
    private static object Write(CardWritePlan plan, string name) => plan.Writes.Single(w => w.Name == name).Value;

    [Fact]
    public void CardPlanWritesTitleTableStylesAndIdentity()
    {
        // The card settings come from the default setup after CardTableRules.Normalize.
        var settings = new CardTableRules().Normalize(LegendSetupDefaults.Create().ToJsonObject()["card"]);
        var plan = CardWritePlanner.Plan(new CardWriteInput
        {
            Settings = settings,
            Scale = 50,
            ImageWidthFeet = 4, ImageHeightFeet = 0,
            TitleLabels = new[] { "Type Mark", "Type", "Count" },
            TitleValues = new[] { "D-01", "Single 900", "4" },
            TableRows = Enumerable.Range(1, 12).Select(i => ("L" + i, "V" + i)).ToList(),
            Styles = { ["title"] = new CardStyleResolution(11, "FL - Title Box - Full Bar : Default") },
            SetupId = "s1",
        });

        Assert.Equal(50, Write(plan, "Legend_Scale"));
        Assert.Equal(4.0, Write(plan, "Image_Area_Width"));
        // An image height of zero becomes 50/304.8 ≈ 0.164 ft, which is the scale 50 read as
        // millimetres and converted to feet.
        Assert.Equal(50 / 304.8, (double)Write(plan, "Image_Area_Height"), 9);
        // The resolved title style id 11 is written as a long.
        Assert.Equal(11L, Write(plan, "Title_Module_Type"));
        Assert.Equal("D-01", Write(plan, "Title_Row_01_Value"));
        // The default title has no third row configured, so it stays empty.
        Assert.Equal("", Write(plan, "Title_Row_03_Value"));
        Assert.Equal("V10", Write(plan, "Row_10_Value"));
        // Twelve rows are given but only ten are shown: row 10 holds V10 and the visible row count
        // is 10.
        Assert.Equal(10, Write(plan, "Table_Visible_Row_Count"));
        // An unresolved marker style gives a warning made of code, slot and style name, joined by
        // pipes.
        Assert.Contains("style_not_available|marker|FL - Marker - Basic : Hexagon", plan.Warnings);
        Assert.Equal("s1", Write(plan, "FL_Setup_Id"));
        // FL_Card_Data is a JSON string whose first title row value matches the written title
        // value.
        Assert.Equal("D-01", JsonNode.Parse((string)Write(plan, "FL_Card_Data"))!["title"]!["rows"]![0]!["value"]!.GetValue<string>());
    }

    [Fact]
    public void TableRequestedWithoutRowsIsHidden()
    {
        // Normalizing null gives default card settings.
        var settings = new CardTableRules().Normalize(null);
        settings["table_visible"] = true;
        var plan = CardWritePlanner.Plan(new CardWriteInput { Settings = settings });
        Assert.Contains("table_hidden_no_rows", plan.Warnings);
        Assert.Equal(false, Write(plan, "Table_Visible"));
        // When the table is hidden for lack of rows, the visible row count is set to 1, not 0.
        Assert.Equal(1, Write(plan, "Table_Visible_Row_Count"));
    }

    [Fact]
    public void DimensionPlanFallsBackWhenRoughSizesAreMissing()
    {
        var box = new Box2(0, 0, 3, 7);
        // With no rough sizes in the source, each rough kind gives a notice and the plain width
        // and height chains are used instead.
        var (chains, notices) = DimensionPlanner.Plan(box, new DimensionSource { Width = 3, Height = 7 }, new DimensionOptions(),
            true, false, 0, Array.Empty<GeometryLine>());

        Assert.Equal(new[] { DimensionNotice.NoRoughWidth, DimensionNotice.NoRoughHeight }, notices);
        Assert.Equal(new[] { DimensionKind.Width, DimensionKind.Height }, chains.Select(c => c.Kind));
        // The width chain runs from 0 to 3, lies above the box's top and the height chain lies
        // left of its left edge, the positions used when none are set.
        Assert.Equal(new[] { 0.0, 3.0 }, chains[0].Values);
        Assert.True(chains[0].DimCoord > box.Top);
        Assert.True(chains[1].DimCoord < box.Left);
    }

    [Fact]
    public void RoughChainsAreDrawnFurtherOutThanThePlainOnes()
    {
        var (chains, notices) = DimensionPlanner.Plan(new Box2(0, 0, 3.2, 7.1),
            new DimensionSource { Width = 3, RoughWidth = 3.2, Height = 7, RoughHeight = 7.1 },
            new DimensionOptions { HorizontalPosition = "Below", VerticalPosition = "Right" }, true, false, 0, Array.Empty<GeometryLine>());

        Assert.Empty(notices);
        var width = chains.Single(c => c.Kind == DimensionKind.Width);
        var rough = chains.Single(c => c.Kind == DimensionKind.RoughWidth);
        // When dimensions go below, the rough width chain lies below the plain one, and both lie
        // below the box bottom at 0.
        Assert.True(rough.DimCoord < width.DimCoord && width.DimCoord < 0);
        // When dimensions go right, the rough height chain lies past the box's right edge at 3.2.
        Assert.True(chains.Single(c => c.Kind == DimensionKind.RoughHeight).DimCoord > 3.2);
    }

    [Fact]
    public void AnchorsShiftTogetherOntoRealFaces()
    {
        var faces = new AnchorFaceSet();
        faces.Add(7, 1.05);
        faces.Add(8, 2.05);
        double[] values = { 1.0, 2.0 };
        // A datum at 5.0 touches neither 1.0 nor 2.0, so both values can be anchored.
        var mask = AnchorPlanner.AnchorableMask(values, new double?[] { 5.0 });

        var plan = AnchorPlanner.Plan(faces, values, mask);
        Assert.NotNull(plan);
        // Both values move by the same 0.05, onto faces 7 (1.05) and 8 (2.05).
        Assert.Equal(0.05, plan.Value.Shift, 9);
        Assert.Equal(new int?[] { 7, 8 }, plan.Value.Hits);
        Assert.Equal(new[] { 1.05, 2.05 }, AnchorPlanner.Resolve(values, mask, plan.Value.Shift, plan.Value.Hits).Select(p => Math.Round(p.Pos, 9)));

        // A value on a datum is not anchorable, and one anchorable hit cannot justify a shift.
        Assert.Equal(new[] { false, true }, AnchorPlanner.AnchorableMask(values, new double?[] { 1.0 }));
        Assert.Null(AnchorPlanner.Plan(faces, values, new[] { false, true }));
    }

    [Fact]
    public void PlacementFillsRowsThenWrapsInAGrid()
    {
        // With at most 2 per row, item index 2 lands in row 1, column 0.
        var planner = new PlacementPlanner("Grid - max per row", 2, 1.0, 3.0, false, null, 0, 0, 2);
        Assert.Equal((1, 0), planner.Slot(2));
        // Row 0 continues after the reference item (0..2); a new row starts at its left.
        Assert.Equal(3.0, planner.DesiredLeft(0, 0));
        planner.Update(0, 0, 5.0);
        // After Update records row 0's right edge at 5, the next item goes at 5 + 1 = 6.
        Assert.Equal(6.0, planner.DesiredLeft(0, 1));
        Assert.Equal(0.0, planner.DesiredLeft(1, 0));
        // Row 1 aligns at 0 − 1 × 3 = −3.
        Assert.Equal(-3.0, planner.RowAlignY(1));

        var column = new PlacementPlanner("Vertical / one column", 1, 1.0, 3.0, true, 10.0, 0, 0, 2);
        Assert.Equal((4, 0), column.Slot(4));
        // With 10 given as the start, row 2 aligns at 10 − 2 × 3 = 4, and one item per row puts
        // item 4 in row 4.
        Assert.Equal(4.0, column.RowAlignY(2));
    }

    [Fact]
    public void RowsGetACommonImageHeightThenRelayoutSpacesThem()
    {
        // In row 0, whose entries have a null third value, each box keeps its bottom and takes the
        // tallest height, 3, so 2..3 becomes 2..5. In row 1, whose third value is 0, both boxes
        // take the row's overall span from −3 to 2.
        var common = new CommonHeightByRow().Apply(new[]
        {
            new CardRowEntry(0, new Box2(0, 1, 2, 4), null),
            new CardRowEntry(0, new Box2(5, 2, 6, 3), null),
            new CardRowEntry(1, new Box2(0, -1, 1, 2), 0),
            new CardRowEntry(1, new Box2(3, -3, 4, 1), 0),
            new CardRowEntry(1, null, 0),
        });
        Assert.Equal((2.0, 5.0), (common[1]!.Value.Bottom, common[1]!.Value.Top));
        Assert.Equal((5.0, 6.0), (common[1]!.Value.Left, common[1]!.Value.Right));
        Assert.Equal((-3.0, 2.0), (common[2]!.Value.Bottom, common[2]!.Value.Top));
        Assert.Equal((-3.0, 2.0), (common[3]!.Value.Bottom, common[3]!.Value.Top));
        // An entry with no box stays null.
        Assert.Null(common[4]);

        var items = new[]
        {
            new CardRelayoutPlanner.Item(0, 0, common[0]), new CardRelayoutPlanner.Item(0, 1, common[1]),
            new CardRelayoutPlanner.Item(1, 0, common[2]), new CardRelayoutPlanner.Item(1, 1, null),
        };
        // The gap is 0.5 across a row and 1.0 between rows; row 0 ends at 2, so the next item in
        // row 0 starts at 2 + 0.5 = 2.5.
        var shifts = CardRelayoutPlanner.Apply(items, "Grid - max per row", 0.5, 1.0);

        Assert.Equal(2.5, items[1].Box!.Value.Left);
        // Row 1's top goes one row spacing below row 0's lowest bottom (1.0).
        Assert.Equal((-2.0, 0.0), (items[2].MoveY, items[2].Box!.Value.Top));
        // The returned shifts are vertical moves per row: 0 for row 0, −2 for row 1.
        Assert.Equal(new Dictionary<int, double> { [0] = 0, [1] = -2 }, shifts);
    }

    [Fact]
    public void NptLinesReachPastTheDimensionSide()
    {
        var (left, right) = NptRules.LongMargins(0.2, 50, "Left");
        // On the dimension side (Left) the margin is larger, and the other side keeps at least
        // 0.1.
        Assert.True(left > right && right >= 0.1);
        // The long extent spans from the lowest start to the highest end, 0 to 5, widened by the
        // two margins.
        Assert.Equal((-left, 5 + right), NptRules.LongExtent(new[] { (0.0, 2.0), (3.0, 5.0) }, (left, right)));
        // No segments give no extent.
        Assert.Null(NptRules.LongExtent(Array.Empty<(double, double)>(), 0));
        // A long line is one metre long, 1/0.3048 ft, starting at the given position.
        Assert.Equal((4.0, 4.0 + 1 / 0.3048), NptRules.LongLine(4, 3));
        var (start, end) = NptRules.ShortLine(0, 1, 50, "right");
        // On the right side the short line reaches further past its end than it starts before 0.
        Assert.True(end - 1 > -start);
    }

    [Fact]
    public void ImageAreaIsCentredOnTheComponentAndNeverNarrowerThanTheScaleMinimum()
    {
        var rules = new ImageAreaRules();
        var narrow = rules.Compute(new Box2(-1, 0, 2, 7), new Box2(0, 0, 1, 7), 50);
        // The image area is centred on the component at x 0.5, not on the wider box.
        Assert.Equal(0.5, narrow.Center.X, 9);
        // The narrow component is widened to the minimum width for 1:50, and the height follows
        // the box.
        Assert.Equal(PaperRules.ImageAreaMinWidthFeet(50), narrow.Width, 9);
        Assert.Equal((0.0, 7.0), (narrow.Bottom, narrow.Top));

        // With no component and a box wider than the minimum, the box's own width is kept.
        var wide = rules.Compute(new Box2(-40, 0, 10, 7), null, 50);
        Assert.Equal((-40.0, 10.0), (wide.Left, wide.Right));
    }
}
