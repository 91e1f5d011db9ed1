namespace ReaderUtils.FlowRemotePreferences {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="FlowRemotePreferences.IRemotePreferences")]
    public interface IRemotePreferences {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRemotePreferences/GetPreferenceKeys", ReplyAction="http://tempuri.org/IRemotePreferences/GetPreferenceKeysResponse")]
        ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys();
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemotePreferencesClient : System.ServiceModel.ClientBase<ReaderUtils.FlowRemotePreferences.IRemotePreferences>, ReaderUtils.FlowRemotePreferences.IRemotePreferences {
        
        public RemotePreferencesClient() {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemotePreferencesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys() {
            return base.Channel.GetPreferenceKeys();
        }
    }
}
