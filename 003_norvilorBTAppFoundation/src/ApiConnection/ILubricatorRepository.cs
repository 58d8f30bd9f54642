/*
 * Store for Lubricator models, keyed two ways: by MAC address and by Zalvevel application id, with
 * lookup and delete for each key and one upsert. GetAll is scoped to a user context and can be
 * limited to items modified since a given time. Pictures are written from a Stream or deleted,
 * either per lubricator or per product family abas number.
 */
using norvilor.BTApp.Foundation.Models;
using System;
using System.IO;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface ILubricatorRepository
    {
        Lubricator[] GetAll(IUserContext userContext, DateTime? modifiedSince = null);
        Lubricator FindByMacAddress(string macAddress);
        Lubricator FindByZalvevelAppId(int zalvevelAppId);
        void CreateOrUpdate(Lubricator lubricator);
        void DeleteByZalvevelAppId(int zalvevelAppId);
        void DeleteByMacAddress(string macAddress);
        void UpdatePicture(Lubricator lubricator, Stream stream);
        void DeletePicture(Lubricator lubricator);
        void UpdateProductFamilyPicture(int abasNum, Stream stream);
        void DeleteProductFamilyPicture(int abasNum);
    }
}
