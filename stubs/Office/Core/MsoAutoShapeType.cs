// Stand-in of PowerPoint's object model (type MsoAutoShapeType).
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Lists only some of PowerPoint's autoshape types, so other type numbers have no named member
    /// here.
    /// </summary>
    public enum MsoAutoShapeType
    {
        msoShapeMixed = -2,
        msoShapeRectangle = 1,
        msoShapeParallelogram = 2,
        msoShapeTrapezoid = 3,
        msoShapeDiamond = 4,
        msoShapeRoundedRectangle = 5,
        msoShapeOctagon = 6,
        msoShapeIsoscelesTriangle = 7,
        msoShapeRightTriangle = 8,
        msoShapeOval = 9,
        msoShapeHexagon = 10,
        msoShapeCross = 11,
        msoShapeRegularPentagon = 12,
        msoShapeCan = 13,
        msoShapeCube = 14,
        msoShapeDonut = 18,
        msoShapeBlockArc = 20,
        msoShapeArc = 25,
        msoShapeRightArrow = 33,
        msoShapeLeftArrow = 34,
        msoShapeUpArrow = 35,
        msoShapeDownArrow = 36,
        msoShapeLeftRightArrow = 37,
        msoShapePentagon = 51,
        msoShapeChevron = 52,
        msoShape5pointStar = 92,
        msoShapeNotPrimitive = 138,
        msoShapePie = 142,
        msoShapeChord = 161,
    }
}
