/*
 * Copies one WMI licensing-product object into plain properties, all read once in the constructor.
 * Every property except ApplicationId is kept as text.
 */
using System;
using System.Management;

namespace Obrotro.MachineCreation.ImagePreparation
{
    public class SoftwareLicensingProduct
    {
        public SoftwareLicensingProduct(ManagementObject application)
        {
            Id = GetProperty(application, "ID");
            Name = GetProperty(application, "Name");
            // A missing or non-GUID ApplicationId reaches Guid.Parse as an empty string or bad
            // text, so the constructor throws a FormatException.
            ApplicationId = Guid.Parse(GetProperty(application, "ApplicationId"));
            Description = GetProperty(application, "Description");
            LicenseStatus = GetProperty(application, "LicenseStatus");
            ProductKeyChannel = GetProperty(application, "ProductKeyChannel");
            RemainingAppReArmCount = GetProperty(application, "RemainingAppReArmCount");
            RemainingSkuReArmCount = GetProperty(application, "RemainingSkuReArmCount");
        }

        /// <summary>
        /// Any failure to read a property gives an empty string, including an absent property or a
        /// null value whose ToString call throws.
        /// </summary>
        private static string GetProperty(ManagementObject application, string propertyName)
        {
            try
            {
                return application[propertyName].ToString();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public Guid ApplicationId { get; set; }

        public string Description { get; set; }

        public string LicenseStatus { get; set; }

        public string ProductKeyChannel { get; set; }

        public string RemainingAppReArmCount { get; set; }

        public string RemainingSkuReArmCount { get; set; }
    }
}
