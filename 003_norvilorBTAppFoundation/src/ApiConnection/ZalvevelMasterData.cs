using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// The master-data lists of one sync run: product families, drive units, periods, volumes and
    /// the relations that tie drive units, periods and volumes to a product family.
    /// </summary>
    public class ZalvevelMasterData
    {
        public ZalvevelMasterData(
            PmProductFamily[] productFamilies,
            PmDriveUnit[] driveUnits,
            PmPeriod[] periods,
            PmVolume[] volumes,
            PmProductFamilyDriveUnitRelation[] productFamilyDriveUnitRelations,
            PmProductFamilyPeriodRelation[] productFamilyPeriodRelations,
            PmProductFamilyVolumeRelation[] productFamilyVolumeRelations)
        {
            ProductFamilies = productFamilies;
            DriveUnits = driveUnits;
            Periods = periods;
            Volumes = volumes;
            ProductFamilyDriveUnitRelations = productFamilyDriveUnitRelations;
            ProductFamilyPeriodRelations = productFamilyPeriodRelations;
            ProductFamilyVolumeRelations = productFamilyVolumeRelations;
        }

        public PmProductFamily[] ProductFamilies { get; }

        public PmDriveUnit[] DriveUnits { get; }

        public PmPeriod[] Periods { get; }

        public PmVolume[] Volumes { get; }

        public PmProductFamilyDriveUnitRelation[] ProductFamilyDriveUnitRelations { get; }

        public PmProductFamilyPeriodRelation[] ProductFamilyPeriodRelations { get; }

        public PmProductFamilyVolumeRelation[] ProductFamilyVolumeRelations { get; }

        /// <summary>
        /// The abas number of the product family that belongs to a drive type; null for a type
        /// without a product family (such as UNCONF).
        /// </summary>
        public static int? MapProductFamilyAbasNum(LubricatorType lubricatorType)
        {
            switch (lubricatorType)
            {
                case LubricatorType.STAR:
                    return 4001;
                case LubricatorType.STARC:
                    return 4002;
                case LubricatorType.ULTRA:
                    return 4003;
                default:
                    return null;
            }
        }
    }
}
