namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="JournalEntryResponse", Namespace="http://schemas.datacontract.org/2004/07/Sytato.Readings.WcfService.Contracts")]
    public class JournalEntryResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageTextField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime TimePostedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private VelneRel.ReadingsWcfServiceReference.LocationResponse UserDisplayLocationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UserDisplayNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UserImageTokenField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private VelneRel.ReadingsWcfServiceReference.Rdr UserScheduleReaderField;
        
        private System.ComponentModel.PropertyChangedEventHandler PropertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageText {
            get {
                return this.MessageTextField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageTextField, value) != true)) {
                    this.MessageTextField = value;
                    this.RaisePropertyChanged("MessageText");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimePosted {
            get {
                return this.TimePostedField;
            }
            set {
                if ((this.TimePostedField.Equals(value) != true)) {
                    this.TimePostedField = value;
                    this.RaisePropertyChanged("TimePosted");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public VelneRel.ReadingsWcfServiceReference.LocationResponse UserDisplayLocation {
            get {
                return this.UserDisplayLocationField;
            }
            set {
                if ((object.ReferenceEquals(this.UserDisplayLocationField, value) != true)) {
                    this.UserDisplayLocationField = value;
                    this.RaisePropertyChanged("UserDisplayLocation");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserDisplayName {
            get {
                return this.UserDisplayNameField;
            }
            set {
                if ((object.ReferenceEquals(this.UserDisplayNameField, value) != true)) {
                    this.UserDisplayNameField = value;
                    this.RaisePropertyChanged("UserDisplayName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserImageToken {
            get {
                return this.UserImageTokenField;
            }
            set {
                if ((object.ReferenceEquals(this.UserImageTokenField, value) != true)) {
                    this.UserImageTokenField = value;
                    this.RaisePropertyChanged("UserImageToken");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public VelneRel.ReadingsWcfServiceReference.Rdr UserScheduleReader {
            get {
                return this.UserScheduleReaderField;
            }
            set {
                if ((object.ReferenceEquals(this.UserScheduleReaderField, value) != true)) {
                    this.UserScheduleReaderField = value;
                    this.RaisePropertyChanged("UserScheduleReader");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                this.PropertyChangedField = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Combine(this.PropertyChangedField, value)));
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                this.PropertyChangedField = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Remove(this.PropertyChangedField, value)));
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
