/*
 * Lets a back-office editor choose a crop rectangle on an image that is held by another property
 * of the same content item, and saves a resized crop of it to the file store. ImageCropperV5
 * builds an ImageCropperV5Model from the pre-value settings, the content's HiveId and the property
 * alias. The model's constructor loads the published entity, finds the image file through the
 * configured property, turns its URL into an app-absolute path and reads its pixel size for the
 * view. On save, GetSerializedValue packs the crop values into CropperValues and, inside one
 * file-store unit of work, has CreateCropImage draw, encode and store the crop with a thumbnail
 * relation to the original. UmbracoHelper supplies the entity lookup, choosing the security or
 * content store by the id's root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Umbraco.Cms.Web.Context;
using Umbraco.Cms.Web.EmbeddedViewEngine;
using Umbraco.Cms.Web.Model.BackOffice.Editors;
using Umbraco.Cms.Web.Model.BackOffice.PropertyEditors;
using Umbraco.Cms.Web.Security;
using Umbraco.Framework;
using Umbraco.Framework.Persistence.Model;
using Umbraco.Framework.Persistence.Model.Associations;
using Umbraco.Framework.Persistence.Model.Constants;
using Umbraco.Framework.Persistence.Model.IO;
using Umbraco.Hive;
using Umbraco.Hive.ProviderGrouping;
using Umbraco.Hive.RepositoryTypes;
using Umbraco.Framework.Persistence.Model.Attribution;
using File = Umbraco.Framework.Persistence.Model.IO.File;


namespace zalraria.com.imagecropper
{
    /// <summary>
    /// Represents an editor model for the image cropper data type
    /// </summary>
    [EmbeddedView("zalraria.com.imagecropper.Views.ImageCropperV5.cshtml", "zalraria.com.imagecropper")]
    [Bind(Exclude = "ContentId,PropertyAlias,File")]
    public class ImageCropperV5Model : EditorModel<ImageCropperV5PreValueModel>
    {

        private readonly IBackOfficeRequestContext _backOfficeRequestContext;
        private readonly GroupUnitFactory<IFileStore> _hive;
        private readonly HiveId _contentId;
        private readonly string _propertyAlias;
        /// <summary>
        /// When above zero, the constructor asks UmbracoMediaHelper for a reduced copy of the image
        /// and shows that copy instead of the original.
        /// </summary>
        private readonly int _reducedWidthHeight;
        /// <summary>
        /// Target thumbnail size, taken from the cropWidth and cropHeight pre-values; zero in one
        /// of them makes CreateCropImage derive that side from the other.
        /// </summary>
        private readonly int _previewWidth;
        private readonly int _previewHeight;
        private readonly string _aspectRatio;
        private readonly string _cropName;
        private readonly string _position;
        private readonly string _imageMediaPropertyAlias;
        /// <summary>
        /// Stays null when no image could be resolved, and GetSerializedValue then skips creating a
        /// thumbnail.
        /// </summary>
        private readonly string _cropImageSrc;
        /// <summary>
        /// Set only when an image was found; they are the size of the image actually shown, which
        /// may be the reduced copy.
        /// </summary>
        private readonly string _imageWidth;
        private readonly string _imageHeight;
        private readonly string _previewStyle;
        private readonly string _javascriptDebug;
        private readonly int _quality;
        /// <summary>
        /// Starts as the original's PublicUrl, may be replaced by the reduced copy's URL, and is
        /// then made app-absolute; GetSerializedValue maps it back to a disk path so the crop
        /// applies to the same pixels the editor saw.
        /// </summary>
        private string _imgUrl;
        /// <summary>
        /// Set only when the content's image property holds a MediaId and a non-empty file id; the
        /// thumbnail's name, folder and relation are built from it.
        /// </summary>
        private File _originalImageFile;
        private File _cropbaseImageFile;


        /// <summary>
        /// Constructor
        /// </summary>
        public ImageCropperV5Model(ImageCropperV5PreValueModel preValues, IBackOfficeRequestContext backOfficeRequestContext, HiveId contentId, string propertyAlias)
            : base(preValues)
        {
          
            _backOfficeRequestContext = backOfficeRequestContext;
            // The request context is cast to IRoutableRequestContext to reach the application's
            // Hive.
            _hive = ((IRoutableRequestContext)_backOfficeRequestContext).Application.Hive.GetWriter<IFileStore>(new Uri("storage://file-uploader"));
            _contentId = contentId;
            _propertyAlias = propertyAlias;
            _reducedWidthHeight = preValues.reducedWidthHeight;
            CropX = 0;
            CropY = 0;
            _previewWidth = preValues.cropWidth;
            _previewHeight = preValues.cropHeight;
            // Inline CSS for the preview element: empty shows it, "display:none" hides it.
            _previewStyle = preValues.showPreview ? "" : "display:none";
            // A bool's ToString gives "True" or "False", so this yields "true" or "false", the
            // form Boolean.Parse reads back in GetSerializedValue.
            _aspectRatio = preValues.aspectRatio.ToString().ToLower();
            _position = preValues.position;
            // Spaces are removed because the crop name becomes part of the thumbnail file name.
            // A data type saved without a crop name gives an empty one.
            _cropName = (preValues.cropName ?? string.Empty).Replace(" ", string.Empty);
            _quality = preValues.quality;
            _imageMediaPropertyAlias = preValues.imagePropertyAlias;

            // Without a content id there is no entity to read the image from, so every
            // image-related field stays null and the view gets no image.
            if (contentId.IsNullValueOrEmpty())
                return;

            // The helper returns only a published revision, so an entity with none also ends
            // construction here.
            var entity = UmbracoHelper.GetEntiyByHiveId(contentId);


            if (entity == null)
                return;

            var app = ((IRoutableRequestContext)_backOfficeRequestContext).Application;
            using (var reader = app.Hive.OpenReader<ISecurityStore>(null))
            {
                var isProtected = app.Security.PublicAccess.IsProtected(entity.Id);

                // SingleOrDefault gives null when no attribute has the configured alias and throws
                // if more than one does.
                var prop = entity.Attributes.SingleOrDefault(x => x.AttributeDefinition.Alias == _imageMediaPropertyAlias);

                if (prop != null)
                {
                    // Only a value carrying a MediaId key is treated as an uploaded image; its
                    // "Value" entry holds the file's HiveId as a string.
                    if (prop.Values.ContainsKey("MediaId"))
                    {
                        var mediaId = prop.Values["MediaId"].ToString();
                        var valueString = prop.Values["Value"].ToString();
                        var imageMediaEntityId = new HiveId(valueString);
                        if (!imageMediaEntityId.IsNullValueOrEmpty())
                        {
                            // The reader is opened with the file id's own URI so Hive routes it to
                            // the provider that holds that file.
                            using (var fileStoreReader = app.Hive.OpenReader<IFileStore>(imageMediaEntityId.ToUri()))
                            {

                                _originalImageFile = fileStoreReader.Repositories.Get<File>(imageMediaEntityId);                                
                            }
                        }
                    }
                }
            }


            // Null when no file was found, which later skips the URL and size steps.
            _imgUrl = _originalImageFile != null ? _originalImageFile.PublicUrl : null;


            // if reducedWidth is set we try to get an UmbracoNodeProperty by entity
            if (ReducedWidthHeight > 0)
            {
                //GetCropImageBase File by Alias and _name

                _cropbaseImageFile = UmbracoMediaHelper.GetImageCropFile(UmbracoHelper.GetEntiyByHiveId(ContentId), ImageMediaPropertyAlias, ReducedWidthHeight.ToString());

                // Original.PublicUrl von node.OriginalPath ersetzen
                if (_cropbaseImageFile != null && !string.IsNullOrEmpty(_cropbaseImageFile.PublicUrl))
                    _imgUrl = _cropbaseImageFile.PublicUrl;
            }

            // Everything below needs a URL, so CropImageSrc, ImageWidth and ImageHeight stay null
            // without one.
            if (!string.IsNullOrEmpty(_imgUrl))
            {
                var httpContext = new HttpContextWrapper(HttpContext.Current);
                new RequestContext(httpContext, RouteTable.Routes.GetRouteData(httpContext));
                var appPath = HttpContext.Current.Request.ApplicationPath;
                // Turns an app-relative URL into a rooted one; for example "~/media/a.jpg" under
                // application path "/site" becomes "/site/media/a.jpg".
                _imgUrl = System.Web.VirtualPathUtility.ToAbsolute(_imgUrl, appPath);

                _cropImageSrc = _imgUrl;

                //Bild laden um Originalwerte zu bekommen (Width, Height)
                //das Bild muss auf dem Server ein zweites Mal geöffnet werden (sinnvoller wäre im System.Drawing.Image Objekt der media.cs 
                //in der library schon die richtigen Werte zu haben (Width, Height)
                using (Image img = Image.FromFile(HttpContext.Current.Server.MapPath(_imgUrl)))
                {
                    // Stored as strings for the view, in pixels of the displayed image, so the
                    // posted crop coordinates use the same scale.
                    _imageWidth = img.Width.ToString();
                    _imageHeight = img.Height.ToString();
                }

            }
            _javascriptDebug = "false";
        }

        /// <summary>
        /// Returns the given name unchanged; sourceAlias is not read.
        /// </summary>
        private string GetCropImageSrcName(string sourceAlias, string name)
        {
            string fileName = name;
            return fileName;
        }


        /// <summary>
        /// These read-only properties expose constructor values to the view; ScaffoldColumn(false)
        /// keeps them out of generated editor fields, and having no setters means posted form
        /// values cannot change them.
        /// </summary>
        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public Umbraco.Framework.HiveId ContentId
        {
            get { return _contentId; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public int ReducedWidthHeight
        {
            get { return _reducedWidthHeight; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string PropertyAlias
        {
            get { return _propertyAlias; }
        }

        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public int PreviewWidth
        {
            get { return _previewWidth; }
        }

        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public int PreviewHeight
        {
            get { return _previewHeight; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string AspectRatio
        {
            get { return _aspectRatio; }
        }

        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public string CropName
        {
            get { return _cropName; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string Position
        {
            get { return _position; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string ImageMediaPropertyAlias
        {
            get { return _imageMediaPropertyAlias; }
        }

        /// <summary>
        /// GetSerializedValue checks this property as well as CropWidth before it makes a
        /// thumbnail.
        /// </summary>
        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string CropImageSrc
        {
            get { return _cropImageSrc; }
        }

        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public string ImageWidth
        {
            get { return _imageWidth; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string ImageHeight
        {
            get { return _imageHeight; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string PreviewStyle
        {
            get { return _previewStyle; }
        }

        [ScaffoldColumn(false)]
        [ReadOnly(true)]
        public string JavascriptDebug
        {
            get { return _javascriptDebug; }
        }

        [ReadOnly(true)]
        [ScaffoldColumn(false)]
        public int Quality
        {
            get { return _quality; }
        }

        /// <summary>
        /// The four crop values are posted back from hidden inputs; a CropWidth of 0 means no crop
        /// was chosen and no thumbnail is written.
        /// </summary>
        [HiddenInput]
        public int CropWidth { get; set; }

        [HiddenInput]
        public int CropHeight { get; set; }

        [HiddenInput]
        public int CropX { get; set; }

        [HiddenInput]
        public int CropY { get; set; }

        /// <summary>
        /// Filled only on save; for example a crop at 10,20 of size 400x300 on "/media/a.jpg" gives
        /// "10,20,400,300,/media/a.jpg".
        /// </summary>
        public string CropperValues { get; set; }

        /// <summary>
        /// Label visibility comes straight from the showLabel pre-value.
        /// </summary>
        public override bool ShowUmbracoLabel
        {
            get { return PreValueModel.showLabel; }
        }

        /// <summary>
        /// when we serialize, we need to save the crop values into the field
        /// and the image path
        /// </summary>
        /// <returns></returns>
        public override IDictionary<string, object> GetSerializedValue()
        {
            
            if (CropWidth > 0 && !string.IsNullOrEmpty(CropImageSrc))
            {
                CropperValues = string.Format("{0},{1},{2},{3},{4}", CropX, CropY, CropWidth, CropHeight, CropImageSrc);


                // Writing the thumbnail and adding its relation share one unit of work, committed
                // together by Complete below.
                using (var uow = _hive.Create())
                {
                    //do what we need to do upon save - create the thumbnail
                    var serverPath = System.Web.HttpContext.Current.Server.MapPath(_imgUrl);
                    using (var origImg = System.Drawing.Image.FromFile(serverPath))
                    {
                        // The rectangle is in pixels of the image loaded above.
                        var cropRect = new Rectangle(CropX, CropY, CropWidth, CropHeight);
                        System.IO.Path.GetExtension(_originalImageFile.Name).ToLower();
                        String relativePath = "";

                        var valueString = _originalImageFile.Id.Value.ToString();

                        // The text before the first backslash of the original file's id becomes
                        // the folder prefix of the thumbnail's RootedPath; for an id of the form
                        // folder\name it is "folder".
                        var i = valueString.IndexOf('\\');
                        relativePath = valueString.Substring(0, i);

                        //create the thumbnail and add relation of thumbnail to original image
                        //and add value containing the path
                        CreateCropImage(uow, _originalImageFile, origImg, relativePath, CropName, cropRect, PreviewWidth, PreviewHeight, Boolean.Parse(AspectRatio));
                    }
                    // Commits the thumbnail file and its relation; if anything above throws, this
                    // is not reached.
                    uow.Complete();
                }


            }

            // The stored value comes from the base implementation, which runs after CropperValues
            // has been set.
            return base.GetSerializedValue();
            
        }



        /// <summary>
        /// Builds the thumbnail name, works out the output size, draws the crop into a new bitmap,
        /// encodes it and adds the file and relation to the caller's unit of work; nothing is
        /// stored until the caller completes it. For example "photo.JPG" with crop name "Banner"
        /// becomes "photo_Banner.jpg", and saving again with the same name gives the same path.
        /// </summary>
        private void CreateCropImage(IGroupUnit<IFileStore> uow, File original, Image image, string relativePath, string cropName,
                                           Rectangle cropRect, int destWidth, int destHeight, bool keepAspect)
        {
            var fileExtension = System.IO.Path.GetExtension(original.Name).ToLower();
            var name = System.IO.Path.GetFileNameWithoutExtension(original.Name) + "_" + cropName + fileExtension;
            var newFile = new File
            {

                RootedPath = relativePath + "/" + name
            };

            double widthRatio = (double)destWidth / cropRect.Width;
            double heightRatio = (double)destHeight / cropRect.Height;


            // When no preview width is configured, the width is derived from the preview height so
            // the crop keeps its shape. For example, a 400x300 crop with PreviewHeight 150 gives
            // destWidth = round(150*400/300) = 200. With neither configured, the crop keeps its size.
            if (PreviewWidth == 0 && PreviewHeight == 0)
            {
                // With neither size set the thumbnail keeps the crop size, so a 400x300 selection
                // stays 400x300.
                destWidth = cropRect.Width;
                destHeight = cropRect.Height;
            }
            else if (PreviewWidth == 0)
            {
                widthRatio = heightRatio;
                destWidth = (int)Math.Round((double)PreviewHeight * cropRect.Width / cropRect.Height);
            }
            else if (PreviewHeight == 0)
            {
                heightRatio = widthRatio;
                // Mirrors the case above: a 400x300 crop with PreviewWidth 200 gives destHeight =
                // round(200*300/400) = 150.
                destHeight = (int)Math.Round((double)PreviewWidth * cropRect.Height / cropRect.Width);
            }
            else if (keepAspect)
            {
                heightRatio = widthRatio;
            }


            //create a cropped image according to 
            using (var bmp = new Bitmap(destWidth, destHeight))
            using (Graphics graphics = Graphics.FromImage(bmp))
            {
                // High-quality smoothing, bicubic interpolation and pixel offset govern how the
                // crop is resampled when it is scaled to the output size.
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // The source rectangle is stretched onto the whole bitmap, so the output is always
                // destWidth by destHeight.
                graphics.DrawImage(image, new Rectangle(0, 0, destWidth, destHeight),
                    cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height,
                    GraphicsUnit.Pixel);

                var imageCodecInfos = ImageCodecInfo.GetImageEncoders();
                ImageCodecInfo imageCodecInfo = null;
                // .png and .gif use the PNG encoder and every other extension the JPEG encoder,
                // while the file name keeps the original extension, so a .gif thumbnail holds PNG
                // data.
                if (fileExtension == ".png" || fileExtension == ".gif")
                {
                    imageCodecInfo = imageCodecInfos.Single(t => t.MimeType.Equals("image/png"));
                }
                else
                {
                    imageCodecInfo = imageCodecInfos.Single(t => t.MimeType.Equals("image/jpeg"));
                }

                using (var outputStream = new MemoryStream())
                {

                    // A new EncoderParameters has one slot, which is filled with the quality
                    // pre-value (75 unless set otherwise).
                    var imageEncoderParameters = new EncoderParameters();

                    imageEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, _quality);

                    bmp.Save(outputStream, imageCodecInfo, imageEncoderParameters);
                    // The encoded bytes become the file's content before the bitmap and graphics
                    // are disposed.
                    newFile.ContentBytes = outputStream.ToArray();

                }



            }
            // AddOrUpdate writes to the RootedPath built above, so a repeated save with the same
            // crop name targets the same file.
            uow.Repositories.AddOrUpdate(newFile);
            // Links the thumbnail to the original with the thumbnail relation type, tagging it
            // with the crop name as its "size".
            uow.Repositories.AddRelation(original, newFile, Umbraco.Framework.Persistence.Model.Constants.FixedRelationTypes.ThumbnailRelationType, 0, new RelationMetaDatum("size", CropName));



        }

    }


    /// <summary>
    /// Static helper methods for the UmbracoHelper
    /// </summary>
    public static class UmbracoHelper
    {
        /// <summary>
        /// Gets a TypedEntity by the entity's (content, media, member) hive id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static TypedEntity GetEntiyByHiveId(HiveId id)
        {
            // A null or empty id gives null without touching Hive.
            if (id.IsNullValueOrEmpty())
                return null;


            // The Hive manager is taken from MVC's dependency resolver, since this static class
            // holds no context.
            var hiveProvider = DependencyResolver.Current.GetService<IHiveManager>();

            if (id.ProviderGroupRoot.AbsoluteUri.StartsWith("security://"))
            {
                using (var uow = hiveProvider.OpenReader<ISecurityStore>(id.ToUri()))
                {
                    // Only the published revision with a matching id is returned.
                    var typedEntity = uow.Repositories.OfRevisionType(FixedStatusTypes.Published).FirstOrDefault(x => x.Id == id);
                    if (typedEntity != null)
                    {
                        return typedEntity;
                    }
                }
            }
            else
            {
                using (var uow = hiveProvider.OpenReader<IContentStore>(id.ToUri()))
                {
                    var typedEntity = uow.Repositories.OfRevisionType(FixedStatusTypes.Published).FirstOrDefault(x => x.Id == id);
                    if (typedEntity != null)
                    {
                        return typedEntity;
                    }
                }
            }

            // Reached when no published revision matches the id in the chosen store.
            return null;
        }
    }


    /// <summary>
    /// Specifies the ImageCropper property editor
    /// </summary>
    [PropertyEditorAttribute(
        id: "B9C8C068-9193-4422-A717-ED28C0E48BBD",
        name: "Image Cropper",
        alias: "zalraria.com.imagecropper")]
    public class ImageCropperV5 : ContentAwarePropertyEditor<ImageCropperV5Model, ImageCropperV5PreValueModel>
    {


        private readonly IBackOfficeRequestContext _backOfficeRequestContext;

        public ImageCropperV5(IBackOfficeRequestContext backOfficeRequestContext)
        {
            _backOfficeRequestContext = backOfficeRequestContext;
        }


        public override ImageCropperV5Model CreateEditorModel(ImageCropperV5PreValueModel preValues)
        {
            // Falls back to HiveId.Empty when the content model has no id, which makes the model's
            // constructor return early without an image.
            var nodeId = this.GetContentModelValue((BasicContentEditorModel x) => x.Id, HiveId.Empty);

            return new ImageCropperV5Model(
                preValues,
                _backOfficeRequestContext,
                nodeId,
                this.GetContentPropertyValue((ContentProperty x) => x.Alias, ""));
        }


        /// <summary>
        /// Fills defaults on a new pre-value model wherever its values are unset: quality 75,
        /// position "CM" and image property alias "uploadedFile".
        /// </summary>
        public override ImageCropperV5PreValueModel CreatePreValueEditorModel()
        {
            var preValue = new ImageCropperV5PreValueModel();

            if (preValue.quality == 0)
                preValue.quality = 75;


            if (String.IsNullOrEmpty(preValue.position))
                preValue.position = "CM";

            if (String.IsNullOrEmpty(preValue.imagePropertyAlias))
                preValue.imagePropertyAlias = "uploadedFile";

            return preValue;

        }

    }


    /// <summary>
    /// Settings of one data type; the model's constructor copies them, with cropWidth and
    /// cropHeight becoming PreviewWidth and PreviewHeight.
    /// </summary>
    public class ImageCropperV5PreValueModel : PreValueModel
    {
        [Display(Name = "Crop Name")]        
        public string cropName { get; set; }

        [Display(Name = "Image Property Alias (e. g. uploadedFile)", Description = "uploadedFile is the default for media image Uploader")]        
        public string imagePropertyAlias { get; set; }

        [Display(Name = "Aspect Ratio")]        
        public bool aspectRatio { get; set; }

        [Display(Name = "Show Preview")]        
        public bool showPreview { get; set; }

        /// <summary>
        /// When above zero, a reduced copy of the image is shown for cropping instead of the
        /// original.
        /// </summary>
        [Display(Name = "Reduced Width/Height ")] 
        public int reducedWidthHeight { get; set; }

        [Display(Name = "Crop Width")] 
        public int cropWidth { get; set; }

        [Display(Name = "Crop Height")]        
        public int cropHeight { get; set; }

        /// <summary>
        /// Passed to the encoder as its quality parameter, whichever encoder the file extension
        /// selects.
        /// </summary>
        [Display(Name = "JPEG quality")]        
        public int quality { get; set; }

        /// <summary>
        /// Copied to the model's Position; its default is "CM".
        /// </summary>
        [Display(Name = "Position e.g. LT, CM, RB etc.")]                
        public string position { get; set; }

        [Display(Name = "Show Label")]        
        public bool showLabel { get; set; }
    }
}
