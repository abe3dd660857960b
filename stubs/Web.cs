// A stand-in for the Umbraco 5 host's back office (Umbraco.Cms.Web): only what src/ and example/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using Umbraco.Cms.Web.Model.BackOffice.Editors;
using Umbraco.Cms.Web.Security;
using Umbraco.Framework;
using Umbraco.Hive;

namespace Umbraco.Cms.Web
{
    public interface IUmbracoApplicationContext
    {
        IHiveManager Hive { get; }
        SecurityService Security { get; }
    }

    public class UmbracoApplicationContext : IUmbracoApplicationContext
    {
        public UmbracoApplicationContext(IHiveManager hive)
        {
            Hive = hive;
            Security = new SecurityService();
        }

        public IHiveManager Hive { get; private set; }
        public SecurityService Security { get; private set; }
    }
}

namespace Umbraco.Cms.Web.Security
{
    public class SecurityService
    {
        public SecurityService() { PublicAccess = new PublicAccessService(); }
        public PublicAccessService PublicAccess { get; private set; }
    }

    /// <summary>Which entities are closed to the public.</summary>
    public class PublicAccessService
    {
        public PublicAccessService() { ProtectedIds = new HashSet<HiveId>(); }
        public HashSet<HiveId> ProtectedIds { get; private set; }
        public bool IsProtected(HiveId id) { return ProtectedIds.Contains(id); }
    }
}

namespace Umbraco.Cms.Web.Context
{
    public interface IRoutableRequestContext
    {
        IUmbracoApplicationContext Application { get; }
    }

    public interface IBackOfficeRequestContext : IRoutableRequestContext
    {
    }

    public class BackOfficeRequestContext : IBackOfficeRequestContext
    {
        public BackOfficeRequestContext(IUmbracoApplicationContext application) { Application = application; }
        public IUmbracoApplicationContext Application { get; private set; }
    }
}

namespace Umbraco.Cms.Web.Model.BackOffice.Editors
{
    /// <summary>The editor of a content or media item, as the property editors see it.</summary>
    public class BasicContentEditorModel
    {
        public HiveId Id { get; set; }
    }

    /// <summary>The property of the item that a property editor edits.</summary>
    public class ContentProperty
    {
        public string Alias { get; set; }
    }
}

namespace Umbraco.Cms.Web.Model.BackOffice.PropertyEditors
{
    /// <summary>The settings of a data type, edited in the back office.</summary>
    public abstract class PreValueModel
    {
    }

    /// <summary>What a property editor shows; its bindable properties are the stored value.</summary>
    public abstract class EditorModel<TPreValueModel> where TPreValueModel : PreValueModel
    {
        protected EditorModel(TPreValueModel preValues) { PreValueModel = preValues; }

        [ScaffoldColumn(false)]
        public TPreValueModel PreValueModel { get; private set; }

        [ScaffoldColumn(false)]
        public virtual bool ShowUmbracoLabel { get { return true; } }

        public virtual IDictionary<string, object> GetSerializedValue()
        {
            return GetType().GetProperties()
                .Where(x => x.GetSetMethod() != null && !ReadOnlyAttribute.Yes.Equals(Attribute.GetCustomAttribute(x, typeof(ReadOnlyAttribute))))
                .ToDictionary(x => x.Name, x => x.GetValue(this, null));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyEditorAttribute : Attribute
    {
        public PropertyEditorAttribute(string id, string name, string alias) { Alias = alias; }

        public string Alias { get; private set; }
    }

    /// <summary>A property editor that the host tells which item (ContentModel) and property it edits.</summary>
    public abstract class ContentAwarePropertyEditor<TEditorModel, TPreValueModel> where TPreValueModel : PreValueModel, new()
    {
        public object ContentModel { get; set; }
        public ContentProperty ContentProperty { get; set; }

        public abstract TEditorModel CreateEditorModel(TPreValueModel preValues);

        public virtual TPreValueModel CreatePreValueEditorModel() { return new TPreValueModel(); }

        protected TValue GetContentModelValue<TModel, TValue>(Func<TModel, TValue> read, TValue defaultValue)
        {
            return ContentModel is TModel ? read((TModel)ContentModel) : defaultValue;
        }

        protected TValue GetContentPropertyValue<TValue>(Func<ContentProperty, TValue> read, TValue defaultValue)
        {
            return ContentProperty != null ? read(ContentProperty) : defaultValue;
        }
    }
}

namespace Umbraco.Cms.Web.EmbeddedViewEngine
{
    /// <summary>Names the view of a model: a resource of an assembly.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EmbeddedViewAttribute : Attribute
    {
        public EmbeddedViewAttribute(string resourceName, string assemblyName)
        {
            ResourceName = resourceName;
            AssemblyName = assemblyName;
        }

        public string ResourceName { get; private set; }
        public string AssemblyName { get; private set; }
    }

    /// <summary>Serves "~/Embedded/assembly/resource" from that assembly's resources, so that Razor compiles the view.</summary>
    public class EmbeddedViewVirtualPathProvider : VirtualPathProvider
    {
        private const string Prefix = "~/Embedded/";

        public static string VirtualPathFor(Type modelType)
        {
            var view = (EmbeddedViewAttribute)Attribute.GetCustomAttribute(modelType, typeof(EmbeddedViewAttribute));
            return Prefix + view.AssemblyName + "/" + view.ResourceName;
        }

        private static bool IsEmbedded(string virtualPath)
        {
            return VirtualPathUtility.ToAppRelative(virtualPath).StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static Stream Open(string virtualPath)
        {
            var parts = VirtualPathUtility.ToAppRelative(virtualPath).Substring(Prefix.Length).Split(new[] { '/' }, 2);
            return parts.Length < 2 ? null : Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]);
        }

        public override bool FileExists(string virtualPath)
        {
            if (!IsEmbedded(virtualPath))
                return Previous.FileExists(virtualPath);
            using (var stream = Open(virtualPath))
                return stream != null;
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            return IsEmbedded(virtualPath) ? new EmbeddedFile(virtualPath) : Previous.GetFile(virtualPath);
        }

        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            return IsEmbedded(virtualPath) ? null : Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
        }

        private class EmbeddedFile : VirtualFile
        {
            public EmbeddedFile(string virtualPath) : base(virtualPath) { }
            public override Stream Open() { return EmbeddedViewVirtualPathProvider.Open(VirtualPath); }
        }
    }
}
