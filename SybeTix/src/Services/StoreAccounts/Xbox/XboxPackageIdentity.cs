namespace SybeTix.Services.StoreAccounts.Xbox
{
    /// <summary>
    /// Helpers for the names a package install carries.
    /// </summary>
    /// <remarks>
    /// A package family name has the form <c>Name_PublisherHash</c>; the
    /// package name is everything before the last underscore.
    /// </remarks>
    public static class XboxPackageIdentity
    {
        /// <summary>
        /// Cuts at the last underscore, so "A_B_C" gives "A_B". Null, empty, no underscore or only
        /// a leading one come back unchanged.
        /// </summary>
        public static string PackageNameOf(string packageFamilyName)
        {
            if (string.IsNullOrEmpty(packageFamilyName)) return packageFamilyName;
            var u = packageFamilyName.LastIndexOf('_');
            return u > 0 ? packageFamilyName[..u] : packageFamilyName;
        }
    }
}
