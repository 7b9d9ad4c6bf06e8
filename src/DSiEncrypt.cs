/*
 * Holds registry value names as internal string constants, in a class that has no other members.
 */
namespace Cyvitix.Installer
{
    class DSiEncrypt
    {
        #region Registry value names

        // Registry values read through Defs
        internal const string STRING_STORE_TOT_INVOCATIONS = "TotInvocations";
        internal const string STRING_STORE_TOT_ABNORMAL_TERMINATIONS = "TotAbnormalTerminations";
        internal const string STRING_STORE_FEATURE_BLOCK = "FeatureBlock";

        #endregion
    }
}
