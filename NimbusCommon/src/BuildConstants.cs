/*
 * Holds compile-time version constants for this assembly's own use: two release label strings and
 * integer versions, one per named component, such as the index and header cache.
 */
using System;

namespace NimbusCommon
{
    internal static class BuildConstants
    {
        public const String KURGAN_RELEASE_VERSION = "Alike 3.5.1 build 5996";
        public const String KURGAN_ABD_RELEASE_VERSION = "ABD 8.0 build 5074";
        public const int KURGAN_NIMBUSDB_VERSION = 24;
        public const int KURGAN_INDEX_VERSION = 6;
        public const int KURGAN_HEADERCACHE_VERSION = 1;
        public const int KURGAN_NIMBUSJOBS_VERSION = 2;
        public const int KURGAN_ODS_VERSION = 1;
        public const int KURGAN_GFS_VERSION = 1;
    }
}
