// Stands in for the maker's licence types in RennoLix.RTX64, which can't be had: only the editions
// that the welcome screen names.
namespace RennoLix.RTX64
{
    public class LicenseInfo
    {
        /// <summary>
        /// The product's editions, numbered like RTX64Version._PRODUCT_TYPE_*.
        /// </summary>
        public enum ProductEdition
        {
            Solo = 1,
            Entry = 2,
            Basic = 3,
            Professional = 4,
            Premium = 5,
            Ultimate = 6
        }
    }
}
