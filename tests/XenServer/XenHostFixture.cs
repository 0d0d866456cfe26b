namespace Tests.XenServer
{
    /// <summary>
    /// Runs stubs/XenServerHost (python3) on a free 127.0.0.1 port for the tests of a class.
    /// </summary>
    public class XenHostFixture : StandIn
    {
        public XenHostFixture() : base("stubs/XenServerHost/xenhost.py", "")
        {
        }
    }
}
