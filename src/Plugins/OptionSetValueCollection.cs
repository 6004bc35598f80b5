/*
 * Serializes a plain list of OptionSetValue items under the data contract name and namespace set
 * below.
 */
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CydaRix.Dynamics.MimeTro.Plugins
{
    [DataContract(
        Name = "OptionSetValueCollection",
        Namespace = "http://schemas.microsoft.com/xrm/9.0/Contracts")]
    public sealed class OptionSetValueCollection : List<OptionSetValue> { }
}
