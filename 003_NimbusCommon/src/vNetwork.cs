using System.Collections.Generic;

namespace NimbusCommon
{
    public class vNetwork
    {
        public string uuid;
        public string name;
        public bool isDefault = false;
        public List<string> Tags = new List<string>();
    }
}
