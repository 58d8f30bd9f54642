/*
 * Puts the lubricator repository contract onto two shared helpers: LubricatorAccess.Shared stores
 * and looks up records by MAC address or ZALVEVEL app id, and ImageHandler saves and deletes
 * pictures. Picture ids are derived either from a lubricator or from an abas number, so lubricator
 * and product family pictures are kept apart. Argument checks happen here before any storage call.
 */
using System;
using System.IO;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <inheritdoc />
    public class LubricatorRepository : ILubricatorRepository
    {
        /// <inheritdoc />
        public Lubricator[] GetAll(IUserContext userContext, DateTime? modifiedSince = null)
        {
            // Passes a null first argument and the fixed flags false and true; a null
            // modifiedSince is forwarded as is.
            return LubricatorAccess.Shared.GetAll(null, userContext, false, true, modifiedSince);
        }

        /// <inheritdoc />
        public Lubricator FindByMacAddress(string macAddress)
        {
            return LubricatorAccess.Shared.Get(macAddress);
        }

        /// <inheritdoc />
        public Lubricator FindByZalvevelAppId(int zalvevelAppId)
        {
            return LubricatorAccess.Shared.GetByZalvevelAppId(zalvevelAppId);
        }

        /// <inheritdoc />
        public void CreateOrUpdate(Lubricator lubricator)
        {
            LubricatorAccess.Shared.InsertOrReplace(lubricator);
        }

        /// <inheritdoc />
        public void DeleteByZalvevelAppId(int zalvevelAppId)
        {
            LubricatorAccess.Shared.DeleteByZalvevelAppId(zalvevelAppId);
        }

        /// <inheritdoc />
        public void DeleteByMacAddress(string macAddress)
        {
            LubricatorAccess.Shared.DeleteByMacAddress(macAddress);
        }

        /// <inheritdoc />
        public void UpdatePicture(Lubricator lubricator, Stream stream)
        {
            // All three checks run before ImageHandler is called, so invalid input never starts a
            // partial save.
            if (lubricator == null)
            {
                throw new ArgumentNullException(nameof(lubricator));
            }

            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // A non-readable stream is rejected up front rather than failing midway through
            // saving.
            if (!stream.CanRead)
            {
                throw new ArgumentException("Stream must be readable.", nameof(stream));
            }

            // The image id comes from the lubricator itself, so DeletePicture with the same
            // lubricator targets the same image.
            ImageHandler.SaveImage(ImageHandler.GetLubricatorImageId(lubricator), stream);
        }

        /// <inheritdoc />
        public void DeletePicture(Lubricator lubricator)
        {
            if (lubricator == null)
            {
                throw new ArgumentNullException(nameof(lubricator));
            }

            // Uses the same id derivation as UpdatePicture.
            ImageHandler.DeleteImage(ImageHandler.GetLubricatorImageId(lubricator));
        }

        /// <inheritdoc />
        public void UpdateProductFamilyPicture(int abasNum, Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("Stream must be readable.", nameof(stream));
            }

            // Product family pictures are keyed only by the abas number, so no lubricator instance
            // is needed.
            ImageHandler.SaveImage(ImageHandler.GetProductFamilyImageId(abasNum), stream);
        }

        /// <inheritdoc />
        public void DeleteProductFamilyPicture(int abasNum)
        {
            // No argument checks here, since an int abas number cannot be null.
            ImageHandler.DeleteImage(ImageHandler.GetProductFamilyImageId(abasNum));
        }
    }
}
