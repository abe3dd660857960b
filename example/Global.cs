// The example host: does the Umbraco 5 back office's part for the image cropper plug-in, and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Umbraco.Cms.Web;
using Umbraco.Cms.Web.Context;
using Umbraco.Cms.Web.EmbeddedViewEngine;
using Umbraco.Cms.Web.Model.BackOffice.Editors;
using Umbraco.Cms.Web.Model.BackOffice.PropertyEditors;
using Umbraco.Framework;
using Umbraco.Framework.Persistence.Model;
using Umbraco.Framework.Persistence.Model.Attribution;
using Umbraco.Framework.Persistence.Model.Constants;
using Umbraco.Hive;
using Umbraco.Hive.RepositoryTypes;
using zalraria.com.imagecropper;
using File = Umbraco.Framework.Persistence.Model.IO.File;

namespace Example
{
    /// <summary>
    /// Builds, at application start, the whole back office the plug-in needs: one hive, a resolver
    /// that hands it out, the embedded-view provider, a single route, and a seeded media item and
    /// page for HomeController to edit.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            // The hive keeps its files under the site's Media folder. The resolver below hands out
            // this same instance, so the items added here are the ones the editor later reads.
            var hive = new HiveManager(Server.MapPath("~/Media"));
            var application = new UmbracoApplicationContext(hive);
            // The resolver answers only IHiveManager and IUmbracoApplicationContext. Any other
            // type gives null, and every GetServices call gives an empty array, so MVC uses its
            // own defaults for everything else.
            DependencyResolver.SetResolver(t => t == typeof(IHiveManager) ? hive : t == typeof(IUmbracoApplicationContext) ? (object)application : null, t => new object[0]);
            // Needed so that the "~/Embedded/..." path that Editor puts in ViewBag.View can be
            // served from an assembly resource.
            HostingEnvironment.RegisterVirtualPathProvider(new EmbeddedViewVirtualPathProvider());
            // Each URL is a single action name on HomeController, and the empty path runs Editor.
            RouteTable.Routes.MapRoute("default", "{action}", new { controller = "Home", action = "Editor" });

            // A media item whose upload holds the image given at start, and a page that picks that media item.
            var image = Environment.GetEnvironmentVariable("EXAMPLE_IMAGE");
            // EXAMPLE_IMAGE must name a readable file, or ReadAllBytes throws and the application
            // does not start. The file goes in folder "1", the same "1" that the media attribute
            // stores as "MediaId".
            var file = new File { RootedPath = "1/" + Path.GetFileName(image), ContentBytes = System.IO.File.ReadAllBytes(image) };
            using (var unit = hive.GetWriter<IFileStore>(new Uri("storage://file-uploader")).Create())
            {
                // AddOrUpdate fills in file.Id, which the media attribute below stores as its
                // "Value". Complete then writes the bytes; without it nothing reaches disk.
                unit.Repositories.AddOrUpdate(file);
                unit.Complete();
            }
            var media = new TypedEntity { Id = HomeController.MediaId };
            // The upload property: its render type marks it as an upload, "Value" holds the stored
            // file's id and "MediaId" holds "1".
            media.Attributes.Add(new TypedAttribute("uploadedFile", "0F767B39-643B-438A-8A11-7ACE73FAFE76") { Values = { { "Value", file.Id.ToString() }, { "MediaId", "1" } } });
            // The cropper's own property, empty until Editor saves crop values into it.
            media.Attributes.Add(new TypedAttribute(HomeController.CropperAlias, "B9C8C068-9193-4422-A717-ED28C0E48BBD"));
            hive.Content.Add(media, FixedStatusTypes.Published);
            var page = new TypedEntity { Id = HomeController.PageId };
            // The page's "image" property holds the media item's id, which is the link that is
            // followed from a page to its crops.
            page.Attributes.Add(new TypedAttribute("image") { Values = { { "Value", media.Id.ToString() } } });
            hive.Content.Add(page, FixedStatusTypes.Published);
        }
    }

    /// <summary>
    /// Settings edits the data type's pre-values, and Editor refuses to run until they exist. Both
    /// actions share the static _preValues, so one saved setting serves every request and user.
    /// </summary>
    public class HomeController : Controller
    {
        public const string CropperAlias = "crop";
        public static readonly HiveId MediaId = new HiveId("media://default/1"), PageId = new HiveId("content://default/2");
        /// <summary>
        /// Null until a Settings POST binds successfully.
        /// </summary>
        private static object _preValues;

        /// <summary>The property editor's type, found once by its alias among the loaded assemblies.</summary>
        private static readonly Type EditorType = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic).SelectMany(x => x.GetExportedTypes()).Single(
            x => x.GetCustomAttributes(typeof(PropertyEditorAttribute), false).Cast<PropertyEditorAttribute>().Any(a => a.Alias == "zalraria.com.imagecropper"));

        /// <summary>
        /// EditorType is found when the class is first used; Single throws if no exported type, or
        /// more than one, carries the alias. Each call builds a new editor by reflection, so its
        /// constructor must accept a BackOfficeRequestContext. The result is dynamic because the
        /// type is only known at run time.
        /// </summary>
        private static dynamic CreateEditor()
        {
            return Activator.CreateInstance(EditorType, new BackOfficeRequestContext(DependencyResolver.Current.GetService<IUmbracoApplicationContext>()));
        }

        public ActionResult Settings()
        {
            // Until pre-values are saved, every request starts from a new default model supplied
            // by the editor.
            dynamic preValues = _preValues ?? CreateEditor().CreatePreValueEditorModel();
            // The bound model is kept only when TryUpdateModel reports success.
            if (Request.HttpMethod == "POST" && TryUpdateModel(preValues))
                _preValues = preValues;
            return View((object)preValues);
        }

        public ActionResult Editor()
        {
            // An editor model cannot be built without pre-values, so the user is sent to Settings
            // first.
            if (_preValues == null)
                return RedirectToAction("Settings");
            var editor = CreateEditor();
            editor.ContentModel = new BasicContentEditorModel { Id = MediaId };
            editor.ContentProperty = new ContentProperty { Alias = CropperAlias };
            // The cast to dynamic makes this call bind at run time to the parameter type of the
            // editor's CreateEditorModel.
            var model = editor.CreateEditorModel((dynamic)_preValues);
            if (Request.HttpMethod == "POST" && TryUpdateModel(model))
            {
                IDictionary<string, object> values = model.GetSerializedValue();
                // Replaces the values of the media item's crop attribute with the serialized
                // model. Single throws unless exactly one attribute has CropperAlias.
                UmbracoHelper.GetEntiyByHiveId(MediaId).Attributes.Single(x => x.AttributeDefinition.Alias == CropperAlias).Values = values;
                ViewBag.Values = values;
            }
            // The model's type must carry EmbeddedViewAttribute, because the page renders the
            // editor view through this path.
            ViewBag.View = EmbeddedViewVirtualPathProvider.VirtualPathFor(model.GetType());
            return View((object)model);
        }
    }
}
