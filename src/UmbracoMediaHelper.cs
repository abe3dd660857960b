namespace zalraria.com.imagecropper
{
    using System;
    using System.Linq;
    using System.Web.Mvc;
    using Umbraco.Cms.Web;
    using Umbraco.Cms.Web.Context;
    using Umbraco.Cms.Web.EmbeddedViewEngine;
    using Umbraco.Framework;
    using Umbraco.Framework.Persistence.Model.IO;
    using Umbraco.Hive.ProviderGrouping;
    using Umbraco.Hive.RepositoryTypes;
    using Umbraco.Hive;

    /// <summary>
    /// Looks up an image upload on a page or media entity, or a named crop of it, and returns the
    /// file or its public URL. Missing entities, properties or crops give null rather than an
    /// exception.
    /// </summary>
    public static class UmbracoMediaHelper
    {
        /// <summary>
        /// This is exactly the same id for the built-in media image data-type
        /// </summary>
        private const string DEFAULT_MEDIA_IMAGE_UPLOADER_ALIAS = "uploadedFile";

        /// <summary>
        /// Overloaded method to return a cropped image via a HiveID
        /// 
        /// USE: UmbracoMediaHelper.GetImageCropUrl(myHiveID, "uploadedFile", "specialCrop");
        /// </summary>
        public static string GetImageCropUrl(Umbraco.Framework.HiveId id, string propertyAlias, string cropName)
        {
            var pageEntity = UmbracoHelper.GetEntiyByHiveId(id);

            if (pageEntity == null)
                return null;
            return GetImageCropUrl(pageEntity, propertyAlias, cropName);
        }

  

        /// <summary>
        /// This will return the url for the cropped image if one is defined, otherwise the non-cropped image url will be returned
        /// </summary>
        public static File GetImageCropFile(Umbraco.Framework.Persistence.Model.TypedEntity entity, string propertyAlias, string cropName)
        {
            File file = null;

            var umbCtx = DependencyResolver.Current.GetService<IUmbracoApplicationContext>();
            using (var secRepo = umbCtx.Hive.OpenReader<ISecurityStore>())
            {
                var isProtected = umbCtx.Security.PublicAccess.IsProtected(entity.Id);

                //detect if this entity is an Image Upload or a MediaID of an Image Upload
                Umbraco.Framework.Persistence.Model.Attribution.TypedAttribute foundAttribute;

                //check if propertyAlias is null: Assume one upload/resource box property on a content node.
                if (!propertyAlias.IsNullOrWhiteSpace())
                {
                    foundAttribute = entity.Attributes
                        .SingleOrDefault(x => x.AttributeDefinition.Alias == propertyAlias);
                }
                else
                {
                    // With no alias, the property is chosen by its render type provider id.
                    // SingleOrDefault throws if the entity has more than one such property.
                    foundAttribute = entity.Attributes.SingleOrDefault(
                        x => x.AttributeDefinition.AttributeType.RenderTypeProvider
                                    .InvariantEquals("0F767B39-643B-438A-8A11-7ACE73FAFE76")
                    );
                }

                if (foundAttribute == null)
                    return null;

                // Without a MediaId entry the value is an uploaded file or the id of a media item.
                // Only a media id can be followed; anything else gives null.
                if (!foundAttribute.Values.ContainsKey("MediaId"))
                {
                    // Attribute is MediaUploadedFile.
                    var id = foundAttribute.Values["Value"].ToString();
                    // Only values starting with "media" are treated as a media HiveId to load and
                    // recurse into.
                    if (id.StartsWith("media"))
                    {
                        try
                        {
                            // The recursion reads the media item's own upload property under the
                            // default alias and keeps the same crop name. Parse or lookup errors
                            // in this branch are swallowed, so the result is null.
                            var mediaEntity = UmbracoHelper.GetEntiyByHiveId(Umbraco.Framework.HiveId.Parse(id));
                            if (mediaEntity != null)
                                file = GetImageCropFile(mediaEntity, DEFAULT_MEDIA_IMAGE_UPLOADER_ALIAS, cropName);
                        }
                        catch
                        {
                            // Snarf Snarf. We don't care if no luck.
                        }
                        return file;
                    }
                    return null;
                }

                // Attribute is a MediaPickerPropertyEditor with MediaId.

                var mediaId = foundAttribute.Values["MediaId"].ToString(); //get the media id
                // The stored Value is the HiveId of the file itself. MediaId is read but only the
                // file id is used below.
                Umbraco.Framework.HiveId imageId = new HiveId(foundAttribute.Values["Value"].ToString());

                // The reader is opened for the file's own URI, so the provider serving that id
                // handles the lookup.
                using (var fileRepo = umbCtx.Hive.OpenReader<IFileStore>(imageId.ToUri()))
                {
                    //get the actual image object for this media id
                    File mediaFile = fileRepo.Repositories.Get<File>(imageId);

                    if (mediaFile == null)
                        return null;

                    //if no crop is specified just return the url to this media image file
                    if (!string.IsNullOrEmpty(cropName))
                    {
                        //can try and get the crop from here
                        var cropFile = fileRepo.Repositories
                            .GetLazyChildRelations(imageId, Umbraco.Framework.Persistence.Model.Constants.FixedRelationTypes.ThumbnailRelationType)
                            .SingleOrDefault(x => x.MetaData.Single(y => y.Key == "size").Value == cropName);


                        // A named crop that is not found yields null, not the uncropped
                        // original.
                        mediaFile = cropFile != null && cropFile.Destination != null ? (File)cropFile.Destination : null;
                    }

                    if (mediaFile == null)
                        return null;

                    file = mediaFile;
                }
            }

            return file;
        }

        /// <summary>
        /// Overloaded method to return a cropped image via a TypedEntity
        /// 
        /// USE: UmbracoMediaHelper.GetImageCropUrl(myTypedEntity, "uploadedFile", "specialCrop");
        /// </summary>
        public static string GetImageCropUrl(Umbraco.Framework.Persistence.Model.TypedEntity entity, string propertyAlias, string cropName)
        {
            File file = GetImageCropFile(entity, propertyAlias, cropName);
            // Callers get null both when nothing is found and when the file has no public URL.
            return file != null ? file.PublicUrl : null;
        }

        /// <summary>
        /// Overloaded method to return a cropped image via a HiveID
        /// 
        /// USE CASE: @Url.GetImageCropUrl(myHiveID, "uploadedFile", "specialCrop");
        /// </summary>
        public static string GetImageCropUrl(this UrlHelper url, Umbraco.Framework.HiveId id, string propertyAlias, string cropName)
        {
            var pageEntity = UmbracoHelper.GetEntiyByHiveId(id);

            if (pageEntity == null)
                return null;

            var path = GetImageCropUrl(pageEntity, propertyAlias, cropName);

            // An unknown id gives null, but an entity without an image or crop gives an empty
            // string, so views can render it directly.
            if (String.IsNullOrEmpty(path))
            {
                return "";
            }

            // Content resolves "~/" app-relative paths against the application root.
            return url.Content(path);
        }
    }
}
