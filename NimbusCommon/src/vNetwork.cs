/*
 * Plain [Serializable] holder of a network's uuid, name, default flag and tag list; Tags starts
 * empty.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    [Serializable]
    public class vNetwork
    {
        public string uuid;
        public string name;
        public bool isDefault = false;
        public List<string> Tags = new List<string>();
    }
}
