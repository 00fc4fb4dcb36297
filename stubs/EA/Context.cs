// Stand-in for EA's automation API: the current selection (Selection, EAContext) and the ObjectType and LinkLineStyle enums.
namespace EA
{
    public enum ObjectType
    {
        otNone,
        otPackage,
        otElement,
        otDiagram,
        otConnector,
        otAttribute,
        otMethod,
    }

    public enum LinkLineStyle
    {
        LineStyleDirect = 1,
        LineStyleAutoRouting = 2,
        LineStyleCustomLine = 3,
        LineStyleTreeVertical = 4,
        LineStyleTreeHorizontal = 5,
        LineStyleLateralVertical = 6,
        LineStyleLateralHorizontal = 7,
        LineStyleOrthogonalSquare = 8,
        LineStyleOrthogonalRounded = 9,
    }

    /// <summary>
    /// One selected item: its kind, id, name and base type (the element or connector type, else the
    /// kind's name).
    /// </summary>
    public class EAContext
    {
        internal EAContext(ObjectType contextType, int elementId, string name, string baseType)
        {
            ContextType = contextType;
            ElementID = elementId;
            Name = name;
            BaseType = baseType;
        }

        public ObjectType ContextType { get; }

        public int ElementID { get; }

        public string Name { get; }

        public string BaseType { get; }
    }

    /// <summary>
    /// What Repository.ShowInProjectView selected, as a collection of EAContext.
    /// </summary>
    public class Selection
    {
        internal Selection(EAContext context)
        {
            List = new Collection(() => new object[] { context });
        }

        public Collection List { get; }
    }
}
