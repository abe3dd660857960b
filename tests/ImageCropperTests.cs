using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Umbraco.Cms.Web;
using Umbraco.Cms.Web.Context;
using Umbraco.Cms.Web.EmbeddedViewEngine;
using Umbraco.Cms.Web.Model.BackOffice.Editors;
using Umbraco.Framework;
using Umbraco.Framework.Persistence.Model;
using Umbraco.Framework.Persistence.Model.Attribution;
using Umbraco.Framework.Persistence.Model.Constants;
using Umbraco.Hive;
using Umbraco.Hive.RepositoryTypes;
using Xunit;
using zalraria.com.imagecropper;
using File = Umbraco.Framework.Persistence.Model.IO.File;

namespace Tests
{
    /// <summary>Runs a test inside an ASP.NET application domain, where HttpContext.Current.Server.MapPath works.</summary>
    public class AspNetHost : MarshalByRefObject
    {
        private static readonly Lazy<AspNetHost> Instance = new Lazy<AspNetHost>(() =>
        {
            var dir = Path.Combine(Path.GetTempPath(), "imagecropper-tests");
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                System.IO.File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)), true);
            return (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", dir);
        });

        /// <summary>The back office routes every request; the editor model reads the route data.</summary>
        public AspNetHost() { RouteTable.Routes.Add(new Route("{*path}", new MvcRouteHandler())); }

        /// <summary>
        /// The Action is passed to the other domain through the proxy, so it and anything it
        /// captures must be able to cross app domains.
        /// </summary>
        public static void Run(Action test) { Instance.Value.Invoke(test); }

        public void Invoke(Action test)
        {
            // Gives the thread a current HttpContext over an empty request, so Server.MapPath and
            // UrlHelper work inside the test.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            // Any failure is rethrown as a plain Exception whose message holds the original's
            // type, message and stack trace.
            try { test(); }
            catch (Exception e) { throw new Exception(e.ToString()); }
        }
    }

    public class ImageCropperTests
    {
        private const string UploadRenderType = "0F767B39-643B-438A-8A11-7ACE73FAFE76";

        /// <summary>
        /// The hive installed by the latest NewHostWithMedia call.
        /// </summary>
        private static HiveManager Hive { get { return (HiveManager)DependencyResolver.Current.GetService<IHiveManager>(); } }

        /// <summary>A new hive over ~/Media, served to the plug-in as the host does, holding one media item
        /// "media://default/1" whose "uploadedFile" is a width x height image stored as 1/name.</summary>
        private static TypedEntity NewHostWithMedia(string name, int width, int height, ImageFormat format)
        {
            // Deletes the Media folder left by earlier tests, so no crop files from a previous
            // test survive.
            var media = HttpContext.Current.Server.MapPath("~/Media");
            if (Directory.Exists(media))
                Directory.Delete(media, true);
            var hive = new HiveManager(media);
            var application = new UmbracoApplicationContext(hive);
            DependencyResolver.SetResolver(t => t == typeof(IHiveManager) ? hive : t == typeof(IUmbracoApplicationContext) ? (object)application : null, t => new object[0]);
            var file = new File { RootedPath = "1/" + name };
            // A blank bitmap of the given size, saved in the given format, so the stored file's
            // dimensions and format are known.
            using (var bitmap = new Bitmap(width, height))
            using (var bytes = new MemoryStream())
            {
                bitmap.Save(bytes, format);
                file.ContentBytes = bytes.ToArray();
            }
            using (var unit = hive.GetWriter<IFileStore>(new Uri("storage://file-uploader")).Create())
            {
                unit.Repositories.AddOrUpdate(file);
                unit.Complete();
            }
            return AddEntity(hive.Content, "media://default/1", new TypedAttribute("uploadedFile", UploadRenderType) { Values = { { "Value", file.Id.ToString() }, { "MediaId", "1" } } });
        }

        private static TypedEntity AddEntity(EntityStore store, string id, TypedAttribute attribute)
        {
            var entity = new TypedEntity { Id = new HiveId(id) };
            entity.Attributes.Add(attribute);
            store.Add(entity, FixedStatusTypes.Published);
            return entity;
        }

        /// <summary>
        /// Starts from the editor's default pre-values and overwrites the crop name and target
        /// size. A null request context is enough here, as the defaults test also shows.
        /// </summary>
        private static ImageCropperV5PreValueModel Settings(string cropName, int width, int height)
        {
            var preValues = new ImageCropperV5(null).CreatePreValueEditorModel();
            preValues.cropName = cropName;
            preValues.cropWidth = width;
            preValues.cropHeight = height;
            return preValues;
        }

        /// <summary>
        /// The property alias "crop" is the same as HomeController.CropperAlias in the example.
        /// </summary>
        private static ImageCropperV5Model OpenEditor(HiveId id, ImageCropperV5PreValueModel preValues)
        {
            var editor = new ImageCropperV5(new BackOfficeRequestContext(DependencyResolver.Current.GetService<IUmbracoApplicationContext>()))
            {
                ContentModel = new BasicContentEditorModel { Id = id },
                ContentProperty = new ContentProperty { Alias = "crop" }
            };
            return editor.CreateEditorModel(preValues);
        }

        /// <summary>
        /// The tests rely on GetSerializedValue doing the saving: after a Save the crop file exists
        /// on disk and its relation is stored.
        /// </summary>
        private static IDictionary<string, object> Save(HiveId id, ImageCropperV5PreValueModel preValues, int x, int y, int width, int height)
        {
            var model = OpenEditor(id, preValues);
            model.CropX = x;
            model.CropY = y;
            model.CropWidth = width;
            model.CropHeight = height;
            return model.GetSerializedValue();
        }

        /// <summary>
        /// Image.FromFile keeps the file locked until the image is disposed, so callers wrap it in
        /// using.
        /// </summary>
        private static Image Load(string url) { return Image.FromFile(HttpContext.Current.Server.MapPath(url)); }

        [Fact]
        public void Settings_have_their_defaults()
        {
            var preValues = new ImageCropperV5(null).CreatePreValueEditorModel();
            Assert.Equal(75, preValues.quality);
            Assert.Equal("CM", preValues.position);
            Assert.Equal("uploadedFile", preValues.imagePropertyAlias);
        }

        [Fact]
        public void The_view_is_embedded_under_the_name_that_its_model_gives()
        {
            var view = (EmbeddedViewAttribute)Attribute.GetCustomAttribute(typeof(ImageCropperV5Model), typeof(EmbeddedViewAttribute));
            using (var stream = Assembly.Load(view.AssemblyName).GetManifestResourceStream(view.ResourceName))
                Assert.Contains("@Html.HiddenFor(m => m.CropWidth)", new StreamReader(stream).ReadToEnd());
        }

        [Fact]
        public void Opening_the_editor_loads_the_image_and_the_settings()
        {
            AspNetHost.Run(() =>
            {
                var media = NewHostWithMedia("photo.jpg", 400, 300, ImageFormat.Jpeg);
                var preValues = Settings("Big Thumb", 200, 100);
                preValues.aspectRatio = true;
                var model = OpenEditor(media.Id, preValues);
                // The stored "~/Media/1/photo.jpg" resolves to "/Media/1/photo.jpg" under the
                // application root "/".
                Assert.Equal("/Media/1/photo.jpg", model.CropImageSrc);
                Assert.Equal("400x300", model.ImageWidth + "x" + model.ImageHeight);
                Assert.Equal("true", model.AspectRatio);
                Assert.Equal("display:none", model.PreviewStyle);
                // The crop name "Big Thumb" is given without its space. A null name gives "", and
                // an item that cannot be found gives a null image source.
                Assert.Equal("BigThumb", model.CropName);
                Assert.Null(OpenEditor(HiveId.Empty, preValues).CropImageSrc);
                Assert.Equal("", OpenEditor(media.Id, Settings(null, 200, 100)).CropName);
            });
        }

        [Fact]
        public void The_editor_crops_on_the_reduced_base_once_that_crop_is_saved()
        {
            AspNetHost.Run(() =>
            {
                var media = NewHostWithMedia("photo.jpg", 400, 300, ImageFormat.Jpeg);
                var preValues = Settings("Wide", 120, 60);
                preValues.reducedWidthHeight = 200;
                // Before a crop named after reducedWidthHeight (200) exists, the editor shows the
                // original image.
                Assert.Equal("/Media/1/photo.jpg", OpenEditor(media.Id, preValues).CropImageSrc);
                // Saving the whole 400x300 image as crop "200" at 200x150 writes photo_200.jpg.
                // From then on the editor uses that file as its base, 200 pixels wide.
                Save(media.Id, Settings("200", 200, 150), 0, 0, 400, 300);
                var model = OpenEditor(media.Id, preValues);
                Assert.Equal("/Media/1/photo_200.jpg", model.CropImageSrc);
                Assert.Equal("200", model.ImageWidth);
            });
        }

        [Fact]
        public void Saving_a_crop_writes_it_resized_beside_the_original_and_relates_it_once()
        {
            AspNetHost.Run(() =>
            {
                var media = NewHostWithMedia("photo.jpg", 400, 300, ImageFormat.Jpeg);
                // A crop width of 0 saves nothing: CropperValues is null and no file is written.
                Assert.Null(Save(media.Id, Settings("Thumb", 100, 0), 10, 20, 0, 150)["CropperValues"]);
                Assert.False(System.IO.File.Exists(HttpContext.Current.Server.MapPath("~/Media/1/photo_Thumb.jpg")));

                Save(media.Id, Settings("Thumb", 100, 0), 10, 20, 200, 150);
                // Saving the same crop twice must still leave a single relation, which the
                // Assert.Single check below confirms.
                var values = Save(media.Id, Settings("Thumb", 100, 0), 10, 20, 200, 150);
                // CropperValues is "x,y,width,height,source url".
                Assert.Equal("10,20,200,150,/Media/1/photo.jpg", values["CropperValues"]);
                using (var crop = Load("~/Media/1/photo_Thumb.jpg"))
                {
                    // The target is 100 wide with height 0, so the 200x150 crop keeps its ratio:
                    // 150 * 100 / 200 = 75.
                    Assert.Equal(new Size(100, 75), crop.Size);
                    Assert.Equal(ImageFormat.Jpeg, crop.RawFormat);
                }
                using (var files = Hive.OpenReader<IFileStore>())
                {
                    // The relation hangs off the original file's id, with its backslash, and
                    // carries the crop name as its "size" metadata.
                    var relation = Assert.Single(files.Repositories.GetLazyChildRelations(new HiveId("storage://file-uploader/1\\photo.jpg"), FixedRelationTypes.ThumbnailRelationType));
                    Assert.Equal("Thumb", relation.MetaData.Single(x => x.Key == "size").Value);
                }
                // With both target sizes 0, the crop keeps its own size of 200x150.
                Save(media.Id, Settings("Full", 0, 0), 10, 20, 200, 150);
                using (var crop = Load("~/Media/1/photo_Full.jpg"))
                    Assert.Equal(new Size(200, 150), crop.Size);
            });
        }

        [Fact]
        public void A_crop_of_a_gif_is_written_as_png()
        {
            AspNetHost.Run(() =>
            {
                var media = NewHostWithMedia("anim.gif", 80, 60, ImageFormat.Gif);
                Save(media.Id, Settings("Small", 40, 30), 0, 0, 80, 60);
                // The crop keeps the .gif name, but its content is PNG. The 80x60 image scaled to
                // 40x30 gives 40x30.
                using (var crop = Load("~/Media/1/anim_Small.gif"))
                {
                    Assert.Equal(new Size(40, 30), crop.Size);
                    Assert.Equal(ImageFormat.Png, crop.RawFormat);
                }
            });
        }

        [Fact]
        public void Templates_find_crop_urls_through_media_items_pages_and_members()
        {
            AspNetHost.Run(() =>
            {
                var media = NewHostWithMedia("photo.jpg", 400, 300, ImageFormat.Jpeg);
                Save(media.Id, Settings("Thumb", 100, 75), 0, 0, 400, 300);
                var page = AddEntity(Hive.Content, "content://default/2", new TypedAttribute("image") { Values = { { "Value", media.Id.ToString() } } });
                // The member shares the media item's upload values, so it points at the same
                // stored file and its crops.
                var member = AddEntity(Hive.Security, "security://members/3", new TypedAttribute("avatar", UploadRenderType) { Values = media.Attributes[0].Values });

                Assert.Equal("~/Media/1/photo_Thumb.jpg", UmbracoMediaHelper.GetImageCropUrl(media, "uploadedFile", "Thumb"));
                Assert.Equal("~/Media/1/photo.jpg", UmbracoMediaHelper.GetImageCropUrl(media, "uploadedFile", null));
                // From a page, the "image" property leads to the media item and then to its crop.
                Assert.Equal("~/Media/1/photo_Thumb.jpg", UmbracoMediaHelper.GetImageCropUrl(page.Id, "image", "Thumb"));
                // A null alias still finds the member's upload even though that property is named
                // "avatar".
                Assert.Equal("~/Media/1/photo_Thumb.jpg", UmbracoMediaHelper.GetImageCropUrl(member.Id, null, "Thumb"));
                // An unknown crop name, an unknown property or an unknown item each give null.
                Assert.Null(UmbracoMediaHelper.GetImageCropUrl(media, "uploadedFile", "Missing"));
                Assert.Null(UmbracoMediaHelper.GetImageCropUrl(media, "missing", "Thumb"));
                Assert.Null(UmbracoMediaHelper.GetImageCropUrl(new HiveId("media://default/9"), "uploadedFile", "Thumb"));

                var url = new UrlHelper(new RequestContext(new HttpContextWrapper(HttpContext.Current), new RouteData()));
                // The UrlHelper form resolves the result to "/Media/..." and gives "" where the
                // helper gives null.
                Assert.Equal("/Media/1/photo_Thumb.jpg", url.GetImageCropUrl(page.Id, "image", "Thumb"));
                Assert.Equal("", url.GetImageCropUrl(page.Id, "image", "Missing"));
            });
        }
    }
}
