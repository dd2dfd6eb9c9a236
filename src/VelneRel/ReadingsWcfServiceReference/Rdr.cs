namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Rdr", Namespace="http://schemas.datacontract.org/2004/07/Sytato.Readings.WcfService.Contracts")]
    public class Rdr : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [field: System.NonSerializedAttribute()]
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float Lat { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float Lon { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int S { get; set; }
    }
}
