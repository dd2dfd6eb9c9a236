namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="LocationResponse", Namespace="http://schemas.datacontract.org/2004/07/Sytato.Readings.WcfService.Contracts")]
    public class LocationResponse : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [field: System.NonSerializedAttribute()]
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string City { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CountryCode { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string State { get; set; }
    }
}
