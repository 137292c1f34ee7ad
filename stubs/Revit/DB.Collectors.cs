// Stand-in for the Revit API (Autodesk.Revit.DB): FilteredElementCollector and the element
// filters the add-in uses, over the document's element store.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
        public bool PassesFilter(Element element) => Passes(element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        /// <summary>
        /// Any type is accepted, and subclasses match, in this stub, unlike Revit, which throws for
        /// classes that exist only in the API, such as Room.
        /// </summary>
        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = category; }
        internal override bool Passes(Element element) => element.categoryId == category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = categories.ToHashSet(); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { categories = categoryIds.Select(id => (BuiltInCategory)id.Value).ToHashSet(); }
        internal override bool Passes(Element element) => categories.Contains(element.categoryId);
    }

    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId levelId;
        public ElementLevelFilter(ElementId levelId) { this.levelId = levelId; }
        internal override bool Passes(Element element) => element.LevelId == levelId;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { this.inverted = inverted; }
        internal override bool Passes(Element element) => element is ElementType != inverted;
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && outline.Intersects(new Outline(box.Min, box.Max), 0);
        }
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter[] filters;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { filters = new[] { filter1, filter2 }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = filters.ToArray(); }
        internal override bool Passes(Element element) => filters.All(f => f.Passes(element));
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter[] filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { filters = new[] { filter1, filter2 }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToArray(); }
        internal override bool Passes(Element element) => filters.Any(f => f.Passes(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly ElementId viewId;
        private readonly List<Func<Element, bool>> conditions = new();

        public FilteredElementCollector(Document document) { this.document = document; }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (document.GetElement(viewId) is not View) throw new Exceptions.ArgumentException("viewId is not a view.");
            this.viewId = viewId;
            conditions.Add(element => element is not ElementType && ((View)document.GetElement(viewId)).Shows(element));
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var ids = elementIds.Select(id => id.Value).ToHashSet();
            conditions.Add(element => ids.Contains(element.Id.Value));
        }

        private FilteredElementCollector Where(Func<Element, bool> condition) { conditions.Add(condition); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(element => element.categoryId == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(element => (long)element.categoryId == categoryId.Value);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(element => element is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(element => element is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(element => element.ownerViewId == viewId);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = ids.Select(id => id.Value).ToHashSet(); return Where(element => !set.Contains(element.Id.Value)); }
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = conditions.ToList(); var theirs = other.conditions.ToList();
            conditions.Clear();
            conditions.Add(element => mine.All(c => c(element)) || theirs.All(c => c(element)));
            return this;
        }

        /// <summary>
        /// With no filter applied, this returns every element, unlike Revit, which throws when a
        /// collector with no filter is iterated; the ordering by id belongs to this stub, as Revit
        /// promises no order.
        /// </summary>
        private IEnumerable<Element> Matches() => document.elements.Values.OrderBy(e => e.Id.Value).Where(e => conditions.All(c => c(e))).ToList();
        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public Element FirstElement() => Matches().FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Matches().Count();
        public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
