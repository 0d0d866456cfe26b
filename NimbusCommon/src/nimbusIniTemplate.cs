/*
 * Supplies the default settings text that SettingsManager parses to fill keys its stored settings
 * lack. The single static string is built once, during static initialization of the class, and all
 * of its parts are evaluated at that moment: three path entries call SettingsManager.getBasePath,
 * and the last entry calls makeInstallID, which gets a new identifier from native code. Most
 * entries end with \r\n and the path entries with \n; the parser reads with ReadLine and trims, so
 * both forms split the same way, and the final installID line needs no trailing separator.
 */
using System;
using System.Windows.Forms;
using System.Text;

namespace NimbusCommon {
    /// <summary>
    /// Default settings in key=value lines, read by SettingsManager.parse to fill keys missing from
    /// stored settings.
    /// </summary>
    class NimbusIniTemplate {
        /// <summary>
        /// Gets the identifier from native code through a buffer that the native call fills, not
        /// through a return value.
        /// </summary>
        private static String makeInstallID() {
            // Capacity 1024 is the room the native side gets to write the identifier into.
            StringBuilder returnValue = new StringBuilder(1024);
            int err = Interop.generateInstallID(returnValue);
            // ToString returns the buffer's current contents, which is an empty string if the
            // native call wrote nothing.
            return returnValue.ToString();

        }

        /// <summary>
        /// Built once when the class is first used: base paths are taken from getBasePath at that
        /// moment, and a fresh installID is generated, which is kept only if no stored installID
        /// exists.
        /// </summary>
        internal static string template =
            "blockCompression=1\r\n" +
            "blockEncryption=0\r\n" +
            "mungeCacheMemory=50\r\n" +
            "useManualProxy=none\r\n" +
            "archivalUseBDBs=true\r\n" +
            "BDBFileMaxSize=8000\r\n" +
            "BDBAutoGrow=true\r\n" +
            "blockSize=512\r\n" +
            "compressionStr=6\r\n" +
            "debugLevel=6\r\n" +
            "localArchival=true\r\n" +
            "checkForUpdates=true\r\n" +
            "maxLogFileSize=5\r\n" +
            "numVersions=2\r\n" +
            "processPriority=3\r\n" +
            "useS3=false\r\n" +
            "offsiteIP=0.0.0.0\r\n" +
            "offsitePort=2811\r\n" +
            "offsitePassword=__ALIKE_INITIAL_PASS\r\n" +
            "enableOffsite=false\r\n" +
            "enableOnsiteVaulter=false\r\n" +
            "offsiteCheckpointPeriodSecs=5\r\n" +
            "blockAgeHours=120\r\n" +
            "maxFragPercent=10\r\n" +
            "dataStoreShare=\"\r\n" +
            "dataStoreUser=\"\r\n" +
            "dataStorePass=\"\r\n" +
            "processUser=\"\r\n" +
            "processPassword=\r\n" +
            "dataStorePass=\"\r\n" +
            "completedInitialSetup=true\r\n" +
            "setupFirstTimeJob=false\r\n" +
            "InitialSetupStage=0\r\n" +
            "numConcurrentJobs=10\r\n" +
            "stopValidateDuringMunge=true\r\n" +
            "grovelThreadCount=4\r\n" +
            "pinABDonSourceHost=false\r\n" +
            "validateInJob=false\r\n" +
            "disableUXP=false\r\n" +
            "disableABDoffloading=false\r\n" +
            "ABDMTU=1500\r\n" +
            "offsiteBandwidthUploadMax=0\r\n" +
            "offsiteBandwidthDownloadMax=0\r\n" +
            "mungerThreadCount=10\r\n" +
            "QHBThrottle=false\r\n" +
            "simultOpenBdbs=10\r\n" +
            "simultOpenIndex=10\r\n" +
            "readOnlyMode=false\r\n" + //server side
            "enableSummaryEmail=true\r\n" +
            "enableWarningEmails=true\r\n" +
            "blockPath="+SettingsManager.getBasePath()+"\\data\n" +
            "basePath=" + SettingsManager.getBasePath() + "\n" +
            "dbPath="+SettingsManager.getBasePath()+"\\DBs\n" +
            "installID=" + makeInstallID();
        
    }
}
