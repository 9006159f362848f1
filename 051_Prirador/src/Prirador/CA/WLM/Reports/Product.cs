/*
 * One product entry in the JSON report: name, version, install date and activation state, each a
 * DataMember.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.CA.WLM.Reports
{
    [DataContract]
    public class Product
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public DateTime InstalledDate { get; set; }
        
        [DataMember]
        public bool IsActivated { get; set; }
    }

}
