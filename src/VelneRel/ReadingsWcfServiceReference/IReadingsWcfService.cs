namespace VelneRel.ReadingsWcfServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ReadingsWcfServiceReference.IReadingsWcfService")]
    public interface IReadingsWcfService {
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ReadingsMetadataResponse GetReadingsMetadata(string strCultureName);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.UserProfileResponse GetUserProfile();
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.UserSettingsResponse GetUserSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateUserSettings(System.Xml.XmlElement elemSettings);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.AvailableSchedulesResponse GetAvailableSchedules(string strCultureName);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.AvailableVersionsResponse GetAvailableVersions(string strCultureName);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ReadingInfoResponse[] GetActiveReadings(string strCultureName, string strScheduleId);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ReadingInfoResponse[] GetNextSubscribedReadings(string strCultureName);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Xml.XmlElement GetReadingContent(string strScheduleId, int nVersionId, System.DateTime dtReadingStart, string strFormat);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ScheduleReadersResponse GetScheduleReaders(string strScheduleId);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ScheduleStateResponse GetScheduleState(string strScheduleId);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ScheduleStateResponse MarkReadingAsReadForUser(string strScheduleId, System.DateTime dtReadingStart);
        
        [System.ServiceModel.OperationContractAttribute()]
        byte[] GetImage(string strImageToken);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.JournalEntryResponse[] GetJournalEntries(string strScheduleId, System.DateTime dtSince, int nMaxEntries);
        
        [System.ServiceModel.OperationContractAttribute()]
        void AddJournalEntry(string strScheduleId, string strMessageText);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Xml.XmlElement GetActiveAdvertisement(string strCultureName, string strFormat);
        
        [System.ServiceModel.OperationContractAttribute()]
        VelneRel.ReadingsWcfServiceReference.ClientVersionResponse GetLatestClientVersion();
        
        [System.ServiceModel.OperationContractAttribute()]
        void SetClientInfo(VelneRel.ReadingsWcfServiceReference.ClientInfoRequest info);
    }
}
