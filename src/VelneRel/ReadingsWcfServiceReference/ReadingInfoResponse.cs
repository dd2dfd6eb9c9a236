namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReadingInfoResponse", Namespace="http://schemas.datacontract.org/2004/07/Sytato.Readings.WcfService.Contracts")]
    public class ReadingInfoResponse : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [field: System.NonSerializedAttribute()]
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ReadingId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Reference { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ScheduleId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime StartTime { get; set; }
    }
}
