// A stand-in for the Umbraco 5 host's framework types (Umbraco.Framework): only what src/ and example/ call.
using System;
using System.Collections.Generic;
using Umbraco.Framework.Persistence.Model.Attribution;

namespace Umbraco.Framework
{
    /// <summary>The id of an entity or a file: "root://provider/value", e.g. "media://default/2".</summary>
    public struct HiveId
    {
        public static readonly HiveId Empty = new HiveId();
        private readonly string _id;
        private readonly int _valueStart;

        public HiveId(string id)
        {
            _id = null;
            _valueStart = 0;
            if (string.IsNullOrEmpty(id))
                return;
            var root = id.IndexOf("://", StringComparison.Ordinal);
            var slash = root > 0 ? id.IndexOf('/', root + 3) : -1;
            if (slash < 0)
                throw new FormatException("Not a hive id: " + id);
            _id = id;
            _valueStart = slash + 1;
        }

        public static HiveId Parse(string id) { return new HiveId(id); }

        public string Value { get { return _id == null ? null : _id.Substring(_valueStart); } }

        /// <summary>The root and provider, e.g. "security://members/".</summary>
        public Uri ProviderGroupRoot { get { return new Uri(_id.Substring(0, _valueStart)); } }

        public Uri ToUri() { return ProviderGroupRoot; }

        public bool IsNullValueOrEmpty() { return string.IsNullOrEmpty(Value); }

        public override string ToString() { return _id ?? ""; }
        public override bool Equals(object obj) { return obj is HiveId && ((HiveId)obj).ToString() == ToString(); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(HiveId a, HiveId b) { return a.Equals(b); }
        public static bool operator !=(HiveId a, HiveId b) { return !a.Equals(b); }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value) { return string.IsNullOrWhiteSpace(value); }
        public static bool InvariantEquals(this string value, string other) { return string.Equals(value, other, StringComparison.InvariantCultureIgnoreCase); }
    }
}

namespace Umbraco.Framework.Persistence.Model
{
    public class TypedEntity
    {
        public TypedEntity() { Attributes = new List<TypedAttribute>(); }
        public HiveId Id { get; set; }
        public List<TypedAttribute> Attributes { get; private set; }
    }
}

namespace Umbraco.Framework.Persistence.Model.Attribution
{
    /// <summary>A property of an entity: its definition and its values by key ("Value", "MediaId", ...).</summary>
    public class TypedAttribute
    {
        public TypedAttribute(string alias, string renderTypeProvider = "")
        {
            AttributeDefinition = new AttributeDefinition { Alias = alias, AttributeType = new AttributeType { RenderTypeProvider = renderTypeProvider } };
            Values = new Dictionary<string, object>();
        }
        public AttributeDefinition AttributeDefinition { get; private set; }
        public IDictionary<string, object> Values { get; set; }
    }

    public class AttributeDefinition
    {
        public string Alias { get; set; }
        public AttributeType AttributeType { get; set; }
    }

    public class AttributeType
    {
        /// <summary>The id of the property editor that renders this type, e.g. the upload's.</summary>
        public string RenderTypeProvider { get; set; }
    }
}

namespace Umbraco.Framework.Persistence.Model.IO
{
    /// <summary>A file of the file store; RootedPath is "folder/name" below the store's root.</summary>
    public class File : TypedEntity
    {
        public string Name { get; set; }
        public string RootedPath { get; set; }
        public string PublicUrl { get; set; }
        public byte[] ContentBytes { get; set; }
    }
}

namespace Umbraco.Framework.Persistence.Model.Associations
{
    public class RelationMetaDatum
    {
        public RelationMetaDatum(string key, string value) { Key = key; Value = value; }
        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    public class Relation
    {
        public TypedEntity Source { get; set; }
        public TypedEntity Destination { get; set; }
        public string Type { get; set; }
        public IEnumerable<RelationMetaDatum> MetaData { get; set; }
    }
}

namespace Umbraco.Framework.Persistence.Model.Constants
{
    public static class FixedRelationTypes
    {
        public const string ThumbnailRelationType = "thumbnail";
    }

    public static class FixedStatusTypes
    {
        public const string Published = "published";
    }
}
