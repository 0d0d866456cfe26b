using System;

namespace NimbusCommon
{
    /// <summary>
    /// The release strings, in the form "Product major.minor.patch build N" that ReleaseVersionUtil
    /// splits on spaces.
    /// </summary>
    public static class AssemblyInfoResource
    {
        public const String CoreVersion = BuildConstants.KURGAN_RELEASE_VERSION;
        public const String ABDVersion = BuildConstants.KURGAN_ABD_RELEASE_VERSION;
    }
}
