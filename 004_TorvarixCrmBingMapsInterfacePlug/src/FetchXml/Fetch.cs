using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.FetchXml
{
    /// <summary>
    /// A FetchXML query as an object: its entity with the columns and the link-entities below it.
    /// Everything else of the query is kept as it is and written back unchanged.
    /// </summary>
    public class Fetch
    {
        private readonly XElement _fetch;

        public Fetch(string fetchXml)
        {
            _fetch = XElement.Parse(fetchXml);
            Entity = new Entity(_fetch.Element("entity"));
        }

        public Entity Entity { get; }

        /// <summary>
        /// The page to read; 0 when the query names none.
        /// </summary>
        public int Page
        {
            get { return (int?)_fetch.Attribute("page") ?? 0; }
            set { _fetch.SetAttributeValue("page", value); }
        }

        public string ToXml()
        {
            var fetch = new XElement(_fetch);
            fetch.Element("entity").ReplaceWith(Entity.ToXml());
            return fetch.ToString(SaveOptions.DisableFormatting);
        }

        public FetchExpression ToFetchExpression()
        {
            return new FetchExpression(ToXml());
        }

        public override string ToString()
        {
            return ToXml();
        }
    }

    /// <summary>
    /// The entity of a query, or a link-entity: its name, columns and link-entities.
    /// </summary>
    public class Entity
    {
        private readonly XElement _element;

        internal Entity(XElement element)
        {
            _element = element;
            ColumnSet = new Columns(element);
            LinkEntities = element.Elements("link-entity").Select(link => new LinkEntity(link)).ToList();
        }

        public string EntityName => (string)_element.Attribute("name");

        public Columns ColumnSet { get; }

        public List<LinkEntity> LinkEntities { get; }

        internal XElement ToXml()
        {
            var element = new XElement(_element.Name, _element.Attributes());
            element.Add(ColumnSet.ToXml());
            element.Add(_element.Elements().Where(child => child.Name != "attribute" && child.Name != "all-attributes" && child.Name != "link-entity"));
            element.Add(LinkEntities.Select(link => link.ToXml()));
            return element;
        }
    }

    /// <summary>
    /// A link-entity, known by its alias.
    /// </summary>
    public class LinkEntity : Entity
    {
        internal LinkEntity(XElement element) : base(element)
        {
            LinkAlias = (string)element.Attribute("alias");
        }

        public string LinkAlias { get; }
    }

    /// <summary>
    /// The columns of an entity: all attributes, or the named ones.
    /// </summary>
    public class Columns
    {
        private readonly List<XElement> _attributes;

        internal Columns(XElement entity)
        {
            IsAllAttributes = entity.Element("all-attributes") != null;
            _attributes = entity.Elements("attribute").Select(attribute => new XElement(attribute)).ToList();
        }

        public bool IsAllAttributes { get; }

        public bool Contains(string attributeName)
        {
            return _attributes.Any(attribute => (string)attribute.Attribute("name") == attributeName);
        }

        public void Add(string attributeName)
        {
            _attributes.Add(new XElement("attribute", new XAttribute("name", attributeName)));
        }

        internal IEnumerable<XElement> ToXml()
        {
            return IsAllAttributes ? new[] { new XElement("all-attributes") } : _attributes.Select(attribute => new XElement(attribute));
        }
    }

    /// <summary>
    /// A condition of a query, shown as its FetchXML.
    /// </summary>
    public class Condition
    {
        private readonly XElement _element;

        public Condition(XElement element)
        {
            _element = element;
        }

        public override string ToString()
        {
            return _element.ToString(SaveOptions.DisableFormatting);
        }
    }
}
