namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReadingsMetadataResponse", Namespace="http://schemas.datacontract.org/2004/07/Sytato.Readings.WcfService.Contracts")]
    public class ReadingsMetadataResponse : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [field: System.NonSerializedAttribute()]
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime AvailableSchedulesVersion { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime AvailableVersionsVersion { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Version LatestClientVersion { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UserProfileVersion { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UserSettingsVersion { get; set; }
    }
}
