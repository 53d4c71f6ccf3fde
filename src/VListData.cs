using System;
using System.Collections.Generic;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// Serializable list of strings, one dependency list of the manifest.
    /// </summary>
    [Serializable]
    public class VListData
    {
        public List<string> Data = new List<string>();
    }
}
