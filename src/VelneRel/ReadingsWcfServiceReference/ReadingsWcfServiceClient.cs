namespace VelneRel.ReadingsWcfServiceReference {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ReadingsWcfServiceClient : System.ServiceModel.ClientBase<IReadingsWcfService>, IReadingsWcfService {
        public ReadingsWcfServiceClient() {
        }
        
#if NETFRAMEWORK // .NET's WCF client (the tests) has no configuration file endpoints.
        public ReadingsWcfServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ReadingsWcfServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ReadingsWcfServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
#endif
        
        public ReadingsWcfServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public VelneRel.ReadingsWcfServiceReference.ReadingsMetadataResponse GetReadingsMetadata(string strCultureName) {
            return base.Channel.GetReadingsMetadata(strCultureName);
        }
        
        public VelneRel.ReadingsWcfServiceReference.UserProfileResponse GetUserProfile() {
            return base.Channel.GetUserProfile();
        }
        
        public VelneRel.ReadingsWcfServiceReference.UserSettingsResponse GetUserSettings() {
            return base.Channel.GetUserSettings();
        }
        
        public void UpdateUserSettings(System.Xml.XmlElement elemSettings) {
            base.Channel.UpdateUserSettings(elemSettings);
        }
        
        public VelneRel.ReadingsWcfServiceReference.AvailableSchedulesResponse GetAvailableSchedules(string strCultureName) {
            return base.Channel.GetAvailableSchedules(strCultureName);
        }
        
        public VelneRel.ReadingsWcfServiceReference.AvailableVersionsResponse GetAvailableVersions(string strCultureName) {
            return base.Channel.GetAvailableVersions(strCultureName);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ReadingInfoResponse[] GetActiveReadings(string strCultureName, string strScheduleId) {
            return base.Channel.GetActiveReadings(strCultureName, strScheduleId);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ReadingInfoResponse[] GetNextSubscribedReadings(string strCultureName) {
            return base.Channel.GetNextSubscribedReadings(strCultureName);
        }
        
        public System.Xml.XmlElement GetReadingContent(string strScheduleId, int nVersionId, System.DateTime dtReadingStart, string strFormat) {
            return base.Channel.GetReadingContent(strScheduleId, nVersionId, dtReadingStart, strFormat);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ScheduleReadersResponse GetScheduleReaders(string strScheduleId) {
            return base.Channel.GetScheduleReaders(strScheduleId);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ScheduleStateResponse GetScheduleState(string strScheduleId) {
            return base.Channel.GetScheduleState(strScheduleId);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ScheduleStateResponse MarkReadingAsReadForUser(string strScheduleId, System.DateTime dtReadingStart) {
            return base.Channel.MarkReadingAsReadForUser(strScheduleId, dtReadingStart);
        }
        
        public byte[] GetImage(string strImageToken) {
            return base.Channel.GetImage(strImageToken);
        }
        
        public VelneRel.ReadingsWcfServiceReference.JournalEntryResponse[] GetJournalEntries(string strScheduleId, System.DateTime dtSince, int nMaxEntries) {
            return base.Channel.GetJournalEntries(strScheduleId, dtSince, nMaxEntries);
        }
        
        public void AddJournalEntry(string strScheduleId, string strMessageText) {
            base.Channel.AddJournalEntry(strScheduleId, strMessageText);
        }
        
        public System.Xml.XmlElement GetActiveAdvertisement(string strCultureName, string strFormat) {
            return base.Channel.GetActiveAdvertisement(strCultureName, strFormat);
        }
        
        public VelneRel.ReadingsWcfServiceReference.ClientVersionResponse GetLatestClientVersion() {
            return base.Channel.GetLatestClientVersion();
        }
        
        public void SetClientInfo(VelneRel.ReadingsWcfServiceReference.ClientInfoRequest info) {
            base.Channel.SetClientInfo(info);
        }
    }
}
