/*
 * Sets up a remote process for an executable already at remoteFilePath. The full path serves as
 * both the executable path and the share path, and Path splits out its file name and folder.
 */
using System;
using System.IO;
using Tamir.SharpSsh;

namespace NimbusCommon.Physical
{
    public class ExecuteRemoteProcess : RemoteProcess
    {
        public ExecuteRemoteProcess(Computer computer, String commandLineArguments, TimeSpan maxWaitTime, String remoteFilePath)
            : base(computer, commandLineArguments, maxWaitTime)
        {
            RemoteExecutablePath = remoteFilePath;
            RemoteExecutableSharePath = remoteFilePath;
            RemoteExecutableName = Path.GetFileName(remoteFilePath);
            RemoteStorageFolder = Path.GetDirectoryName(remoteFilePath);
        }
    }
}
